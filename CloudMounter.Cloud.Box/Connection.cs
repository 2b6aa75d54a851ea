/*
 * A Box account as a cloud connection through the Box client. Entries keep Box's ids; the root
 * folder's id is "0". A 404 answer becomes Error.NotFound, a 401 Error.Auth, and the other error
 * answers go through BoxException's mapping.
 */
using Box.Sdk.Gen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Box
{
    /// <summary>
    /// Implements the drive operations by calling the Box client. Every call goes through CallAsync
    /// so Box errors reach callers as the app's Error types, and the synchronous members block on
    /// the asynchronous calls.
    /// </summary>
    internal sealed class Connection : ICloudConnection
    {
        private readonly BoxClient box;

        public BoxOptions Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(BoxClient box, BoxOptions options)
        {
            this.box = box;
            Options = options;
        }

        /// <summary>
        /// The id is used only to name the entry in Error.NotFound.
        /// </summary>
        private async Task<T> CallAsync<T>(Func<Task<T>> call, string id)
        {
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (BoxApiException e)
            {
                // 404 and 401 are recognised by status code alone; any other Box error goes
                // through BoxException.TryGetException, as in BoxOptions.
                throw e.StatusCode switch
                {
                    404 => new Error.NotFound(id),
                    401 => new Error.Auth { options = Options },
                    _ => BoxException.TryGetException(e),
                };
            }
        }

        /// <summary>
        /// Blocks the calling thread until the call ends; ConfigureAwait(false) inside keeps the
        /// continuation off the caller's context.
        /// </summary>
        private T Call<T>(Func<Task<T>> call, string id) => CallAsync(call, id).GetAwaiter().GetResult();

        /// <summary>
        /// Wraps a call that has no result as one returning 0, so the same error mapping serves it.
        /// </summary>
        private void Call(Func<Task> call, string id) => Call(async () => { await call().ConfigureAwait(false); return 0; }, id);

        private static Entry ToEntry(Item item)
        {
            // Only the type "file" gives a File; folders and any other type become a Directory. A
            // file with no size reported gets 0.
            Entry entry = item.Type == "file" ? new File(item.Id, item.Name, item.Size ?? 0) : new Directory(item.Id, item.Name);
            entry.Modified = item.ModifiedAt?.UtcDateTime;
            return entry;
        }

        public DriveInfo GetDrive()
        {
            var me = Call(() => box.Users.GetUserMeAsync(), "me");
            var total = me.SpaceAmount ?? 0;
            // Free space is total minus used: with an allowance of 10 GB and 3 GB used, DriveInfo
            // gets 3, 7 and 10 GB. With no allowance reported, total is 0 and free comes out as
            // minus the used space.
            return Options.UpdateDriveSpace(new DriveInfo(me.SpaceUsed, total - (me.SpaceUsed ?? 0), total));
        }

        /// <summary>
        /// The root folder has id "0"; its name is left empty.
        /// </summary>
        public Directory GetRootDirectory() => new("0", "");

        /// <summary>
        /// A Box id does not tell a file from a folder, so a file is asked for first.
        /// </summary>
        public Entry Get(string id)
        {
            try
            {
                return ToEntry(Call(() => box.Files.GetFileByIdAsync(id), id));
            }
            catch (Error.NotFound)
            {
                // Reached only on a 404 for the file; a 404 here as well leaves Error.NotFound
                // with the same id.
                return ToEntry(Call(() => box.Folders.GetFolderByIdAsync(id), id));
            }
        }

        public IEnumerable<Entry> GetChildren(Directory parent)
            => Call(() => box.Folders.GetFolderItemsAsync(parent.Id), parent.Id).Entries.Select(ToEntry).ToList();

        public Entry Copy(Entry source, Directory destination, string name)
            => ToEntry(source is File
                ? Call(() => box.Files.CopyFileAsync(source.Id, destination.Id, name), source.Id)
                : Call(() => box.Folders.CopyFolderAsync(source.Id, destination.Id, name), source.Id));

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            // Box refuses a name that is in use, so a replaced file goes first.
            if (replace && source is File)
            {
                // Lists the whole destination folder to find a file with the target name; a folder
                // with that name is not removed.
                var existing = GetChildren(destination).FirstOrDefault(e => e is File && e.GetName() == name);
                if (existing != null) Remove(existing);
            }
            // Box renames and moves in a single update, and the entry keeps its id.
            return ToEntry(source is File
                ? Call(() => box.Files.UpdateFileByIdAsync(source.Id, name, destination.Id), source.Id)
                : Call(() => box.Folders.UpdateFolderByIdAsync(source.Id, name, destination.Id), source.Id));
        }

        public void Remove(Entry source)
        {
            // Folders are deleted with the recursive flag set, so their contents go with them.
            if (source is File) Call(() => box.Files.DeleteFileByIdAsync(source.Id), source.Id);
            else Call(() => box.Folders.DeleteFolderByIdAsync(source.Id, true), source.Id);
        }

        public Directory MakeDir(Directory parent, string name)
            => (Directory)ToEntry(Call(() => box.Folders.CreateFolderAsync(name, parent.Id), parent.Id));

        /// <summary>
        /// An empty file is made by uploading an empty stream.
        /// </summary>
        public File NewFile(Directory parent, string name)
            => NewFileAsync(parent, name, new MemoryStream()).GetAwaiter().GetResult();

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
            => (File)ToEntry(await CallAsync(() => box.Uploads.UploadFileAsync(name, parent.Id, content), parent.Id).ConfigureAwait(false));

        public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
        {
            using var stream = await CallAsync(() => box.Downloads.DownloadFileAsync(file.Id), file.Id).ConfigureAwait(false);
            await stream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads a new version under the same file id and takes the size Box reports, or 0 when
        /// none is reported.
        /// </summary>
        public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => file.SetFileSize((await CallAsync(() => box.Uploads.UploadFileVersionAsync(file.Id, content), file.Id).ConfigureAwait(false)).Size ?? 0);

        public Task<string> GetPublicLinkAsync(Entry entry) => throw new NotImplementedException();

        public Task<string> GetWebViewLink(Entry source) => throw new NotImplementedException();

        public void Dispose() { }
    }
}
