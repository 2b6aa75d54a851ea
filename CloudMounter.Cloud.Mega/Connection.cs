/*
 * A Mega account as a cloud connection through the Mega client. An entry's Id is the client's
 * node id, the root's is "". A missing node becomes Error.NotFound, a refused session Error.Auth.
 * Mega has no copy on the server: a copy downloads the file and uploads it again.
 */
using Mega;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Mega
{
    /// <summary>
    /// Implements the drive operations over the Mega client. Calls go through CallAsync for error
    /// mapping, and the synchronous members block on the asynchronous ones.
    /// </summary>
    internal sealed class Connection : ICloudConnection
    {
        private readonly MegaClient mega;

        public MegaOptions Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(MegaClient mega, MegaOptions options)
        {
            this.mega = mega;
            Options = options;
        }

        /// <summary>
        /// MegaExceptions that are neither not-found nor auth errors, and all other exceptions,
        /// pass through unchanged.
        /// </summary>
        private async Task<T> CallAsync<T>(Func<Task<T>> call)
        {
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (MegaException e) when (e.IsNotFound)
            {
                throw new Error.NotFound(e);
            }
            catch (MegaException e) when (e.IsAuthError)
            {
                throw new Error.Auth { options = Options };
            }
        }

        private T Call<T>(Func<Task<T>> call) => CallAsync(call).GetAwaiter().GetResult();

        /// <summary>
        /// Only file nodes become Files; every other node type becomes a Directory, without a date.
        /// </summary>
        private static Entry ToEntry(Node node) => node.Type == NodeType.File
            ? new File(node.Id, node.Name, node.Size) { Modified = node.Modified }
            : new Directory(node.Id, node.Name);

        public DriveInfo GetDrive()
        {
            var account = Call(() => mega.GetAccountAsync());
            // Refreshing the drive also refreshes the stored account e-mail.
            Options.Account = account.Email;
            // Free is total minus used, so 20 GB total and 5 GB used give 15 GB free.
            return Options.UpdateDriveSpace(new DriveInfo(account.Used, account.Total - account.Used, account.Total));
        }

        public Directory GetRootDirectory() => new("", "");

        /// <summary>
        /// The root is answered locally with the empty id.
        /// </summary>
        public Entry Get(string id) => id == "" ? GetRootDirectory() : ToEntry(Call(() => mega.GetNodeAsync(id)));

        public IEnumerable<Entry> GetChildren(Directory parent)
            => Call(() => mega.GetNodesAsync(parent.Id)).Select(ToEntry).ToList();

        public Entry Copy(Entry source, Directory destination, string name)
        {
            // The file passes through memory: it is downloaded whole, rewound, and uploaded as a
            // new file with the new name in the destination.
            using var content = new MemoryStream();
            GetFileContentAsync((File)source, content).GetAwaiter().GetResult();
            content.Position = 0;
            return NewFileAsync(destination, name, content).GetAwaiter().GetResult();
        }

        /// <summary>
        /// One call moves and renames the node, and the returned node gives the new entry.
        /// </summary>
        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
            => ToEntry(Call(() => mega.MoveAsync(source.Id, destination.Id, name)));

        /// <summary>
        /// Wraps the delete so it runs through the same error mapping.
        /// </summary>
        public void Remove(Entry source) => Call(async () => { await mega.DeleteAsync(source.Id).ConfigureAwait(false); return true; });

        public Directory MakeDir(Directory parent, string name)
            => (Directory)ToEntry(Call(() => mega.CreateFolderAsync(name, parent.Id)));

        public File NewFile(Directory parent, string name)
            => NewFileAsync(parent, name, new MemoryStream()).GetAwaiter().GetResult();

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
            => (File)ToEntry(await CallAsync(() => mega.UploadAsync(content, name, parent.Id)).ConfigureAwait(false));

        public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
        {
            await using var stream = await CallAsync(() => mega.DownloadAsync(file.Id)).ConfigureAwait(false);
            await stream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
        }

        public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
        {
            // The node is looked up for its name and parent, since the new content is uploaded as
            // a file with the same name in the same folder.
            var node = await CallAsync(() => mega.GetNodeAsync(file.Id)).ConfigureAwait(false);
            // The size on the entry comes from the uploaded node.
            file.SetFileSize((await CallAsync(() => mega.UploadAsync(content, node.Name, node.ParentId)).ConfigureAwait(false)).Size);
        }

        /// <summary>
        /// No links are offered for Mega; both link methods give null.
        /// </summary>
        public Task<string> GetPublicLinkAsync(Entry entry) => Task.FromResult<string>(null);

        public Task<string> GetWebViewLink(Entry source) => Task.FromResult<string>(null);

        public void Dispose() { }
    }
}
