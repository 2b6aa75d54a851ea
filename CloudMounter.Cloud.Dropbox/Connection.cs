/*
 * A Dropbox account as a cloud connection through the Dropbox client. An entry's Id is its path
 * ("/folder/name"), the root's is "". Errors whose tag says not_found become Error.NotFound, a
 * refused token Error.Auth, a failed request Error.Network.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Dropbox
{
    /// <summary>
    /// Implements the drive operations over the Dropbox client, with paths as ids. Calls go through
    /// CallAsync for error mapping, and the synchronous members block on them.
    /// </summary>
    internal sealed class Connection : ICloudConnection
    {
        private readonly DropboxClient dropbox;

        public Options Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(DropboxClient dropbox, Options options)
        {
            this.dropbox = dropbox;
            Options = options;
        }

        /// <summary>
        /// Other exceptions, including ApiExceptions whose message does not mention not_found,
        /// reach the caller unchanged.
        /// </summary>
        private async Task<T> CallAsync<T>(Func<Task<T>> call)
        {
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (ApiException e) when (e.Message.Contains("not_found"))
            {
                // Matching is on the message text, so any error that names not_found counts,
                // whether for a file, a folder or a parent path.
                throw new Error.NotFound(e);
            }
            catch (AuthException e)
            {
                throw new Error.Auth { options = Options };
            }
            catch (HttpRequestException e)
            {
                throw new Error.Network(e);
            }
        }

        private T Call<T>(Func<Task<T>> call) => CallAsync(call).GetAwaiter().GetResult();

        /// <summary>
        /// Only FileMetadata gives a File; every other metadata becomes a Directory. The Id is the
        /// display path, so it carries the case Dropbox shows.
        /// </summary>
        private static Entry ToEntry(Metadata metadata) => metadata switch
        {
            FileMetadata file => new File(file.PathDisplay, file.Name, (long)file.Size) { Modified = file.ServerModified },
            _ => new Directory(metadata.PathDisplay, metadata.Name),
        };

        /// <summary>
        /// Joins with a slash: the root "" and "a.txt" give "/a.txt", and "/docs" with "a.txt"
        /// gives "/docs/a.txt".
        /// </summary>
        private static string PathOf(Directory parent, string name) => parent.Id + "/" + name;

        public DriveInfo GetDrive()
        {
            var usage = Call(() => dropbox.Users.GetSpaceUsageAsync());
            // Dropbox reports unsigned counts. Free is allocated minus used, so 2 GB allocated and
            // 0.5 GB used give 1.5 GB free.
            return Options.UpdateDriveSpace(new DriveInfo((long)usage.Used, (long)(usage.Allocated - usage.Used), (long)usage.Allocated));
        }

        public Directory GetRootDirectory() => new("", "");

        /// <summary>
        /// The root has the empty path and is answered here without a server call.
        /// </summary>
        public Entry Get(string id)
            => id == "" ? GetRootDirectory() : ToEntry(Call(() => dropbox.Files.GetMetadataAsync(id)));

        public IEnumerable<Entry> GetChildren(Directory parent)
            => Call(() => dropbox.Files.ListFolderAsync(parent.Id)).Entries.Select(ToEntry).ToList();

        public Entry Copy(Entry source, Directory destination, string name)
            => ToEntry(Call(() => dropbox.Files.CopyV2Async(source.Id, PathOf(destination, name))).Metadata);

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            var target = PathOf(destination, name);
            // Dropbox refuses to move onto an existing path, so a replaced file goes first.
            if (replace && source is File)
            {
                // A File built from the target path is all Remove needs, since it uses only the
                // Id; a missing target is ignored.
                try { Remove(new File(target, name, 0)); }
                catch (Error.NotFound) { }
            }
            // Dropbox moves and renames in one call; the returned metadata carries the new path,
            // which becomes the entry's new Id.
            return ToEntry(Call(() => dropbox.Files.MoveV2Async(source.Id, target)).Metadata);
        }

        /// <summary>
        /// One delete call serves files and folders alike; a folder is deleted together with its
        /// contents.
        /// </summary>
        public void Remove(Entry source) => Call(() => dropbox.Files.DeleteV2Async(source.Id));

        public Directory MakeDir(Directory parent, string name)
            => (Directory)ToEntry(Call(() => dropbox.Files.CreateFolderV2Async(PathOf(parent, name))).Metadata);

        public File NewFile(Directory parent, string name)
            => NewFileAsync(parent, name, new MemoryStream()).GetAwaiter().GetResult();

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
            => (File)ToEntry(await CallAsync(() => dropbox.Files.UploadAsync(PathOf(parent, name), content)).ConfigureAwait(false));

        public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
        {
            using var response = await CallAsync(() => dropbox.Files.DownloadAsync(file.Id)).ConfigureAwait(false);
            // The download response is disposed after its body has been copied into the caller's
            // stream.
            await (await response.GetContentAsStreamAsync().ConfigureAwait(false)).CopyToAsync(content, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads to the file's own path and sets the size Dropbox reports for the stored file.
        /// </summary>
        public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => file.SetFileSize((long)(await CallAsync(() => dropbox.Files.UploadAsync(file.Id, content)).ConfigureAwait(false)).Size);

        public async Task<string> GetPublicLinkAsync(Entry entry)
            => (await CallAsync(() => dropbox.Sharing.CreateSharedLinkWithSettingsAsync(entry.Id)).ConfigureAwait(false)).Url;

        /// <summary>
        /// The web view uses the same shared link as GetPublicLinkAsync.
        /// </summary>
        public Task<string> GetWebViewLink(Entry source) => GetPublicLinkAsync(source);

        /// <summary>
        /// Disposing the connection disposes the Dropbox client it was given.
        /// </summary>
        public void Dispose() => dropbox.Dispose();
    }
}
