/*
 * A OneDrive drive as a cloud connection through the Graph client. An entry's Id is the drive
 * item's id, which stays the same across moves and renames; the root's is "root". Graph errors
 * with status 404 become Error.NotFound, 401 Error.Auth, a failed request Error.Network.
 */
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item;
using Microsoft.Graph.Drives.Item.Items.Item.Copy;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.OneDrive
{
    internal sealed class Connection : ICloudConnection, IConstIdCloud
    {
        private readonly GraphServiceClient graph;
        /// <summary>
        /// The drive that Item addresses. Options.ConnectAsync passes in the id of the signed-in
        /// user's drive.
        /// </summary>
        private readonly string driveId;

        public Options Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(GraphServiceClient graph, string driveId, Options options)
        {
            this.graph = graph;
            this.driveId = driveId;
            Options = options;
        }

        /// <summary>
        /// This is static and internal so that Options.ConnectAsync can use the same error mapping
        /// before a Connection exists. Only 404 and 401 OData errors and failed HTTP requests are
        /// translated. Any other exception, including other Graph statuses, passes through
        /// unchanged.
        /// </summary>
        internal static async Task<T> CallAsync<T>(Options options, Func<Task<T>> call)
        {
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (ODataError e) when (e.ResponseStatusCode == 404)
            {
                throw new Error.NotFound(e);
            }
            catch (ODataError e) when (e.ResponseStatusCode == 401)
            {
                // The error carries these options, the ones whose sign-in failed.
                throw new Error.Auth { options = options };
            }
            catch (HttpRequestException e)
            {
                throw new Error.Network(e);
            }
        }

        private Task<T> CallAsync<T>(Func<Task<T>> call) => CallAsync(Options, call);

        /// <summary>
        /// Blocks on the async call for the interface's synchronous members. GetResult rethrows the
        /// Error itself rather than an AggregateException.
        /// </summary>
        private T Call<T>(Func<Task<T>> call) => CallAsync(call).GetAwaiter().GetResult();

        /// <summary>
        /// Builds the request path for one item of this drive. "root" also works here, as Graph's
        /// alias for the drive's top folder.
        /// </summary>
        private DriveItemItemRequestBuilder Item(string id) => graph.Drives[driveId].Items[id];

        /// <summary>
        /// A Folder facet marks a directory; anything else becomes a file. The size is 0 when Graph
        /// omits it, and the modification time is converted to UTC.
        /// </summary>
        private static Entry ToEntry(DriveItem item) => item.Folder != null
            ? new Directory(item.Id, item.Name)
            : new File(item.Id, item.Name, item.Size ?? 0) { Modified = item.LastModifiedDateTime?.UtcDateTime };

        public DriveInfo GetDrive()
        {
            // Reads the quota of the signed-in user's default drive through graph.Me.Drive, not
            // through driveId.
            var quota = Call(() => graph.Me.Drive.GetAsync()).Quota;
            // Missing quota figures count as 0. The result is also stored on the options as their
            // DriveSpace, and is returned.
            return Options.UpdateDriveSpace(new DriveInfo(quota.Used ?? 0, quota.Remaining ?? 0, quota.Total ?? 0));
        }

        public Directory GetRootDirectory() => new("root", "");

        /// <summary>
        /// The root is answered locally without a request. Any other id costs one GET.
        /// </summary>
        public Entry Get(string id) => id == "root" ? GetRootDirectory() : ToEntry(Call(() => Item(id).GetAsync()));

        /// <summary>
        /// Takes the Value of a single children response. ToList runs the mapping at once, inside
        /// this call.
        /// </summary>
        public IEnumerable<Entry> GetChildren(Directory parent)
            => Call(() => Item(parent.Id).Children.GetAsync()).Value.Select(ToEntry).ToList();

        /// <summary>
        /// Graph copies in the background and gives no item: the copy is looked up by its path.
        /// </summary>
        public Entry Copy(Entry source, Directory destination, string name)
        {
            // The copy goes into destination under name. The response of this request is not used.
            Call(() => Item(source.Id).Copy.PostAsync(new CopyPostRequestBody { ParentReference = new ItemReference { Id = destination.Id }, Name = name }));
            // The path is relative to the destination folder, so name must be the copy's name
            // there. If Graph has not created the copy yet, the lookup fails with Error.NotFound
            // through Call.
            return ToEntry(Call(() => Item(destination.Id).ItemWithPath(name).GetAsync()));
        }

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            // Graph refuses to move onto an existing name, so a replaced file goes first.
            if (replace && source is File)
            {
                // Deletes whatever sits at destination/name, and a NotFound means there is nothing
                // to replace. The lambda returns true only to fit Call's Func<Task<T>>.
                try { Call(async () => { await Item(destination.Id).ItemWithPath(name).DeleteAsync().ConfigureAwait(false); return true; }); }
                catch (Error.NotFound) { }
            }
            // One PATCH sets the new name and parent together, so a rename, a move or both take
            // one request, and the item keeps its id.
            return ToEntry(Call(() => Item(source.Id).PatchAsync(new DriveItem { Name = name, ParentReference = new ItemReference { Id = destination.Id } })));
        }

        /// <summary>
        /// The lambda returns true only to fit Call's signature.
        /// </summary>
        public void Remove(Entry source) => Call(async () => { await Item(source.Id).DeleteAsync().ConfigureAwait(false); return true; });

        /// <summary>
        /// Posts a new child carrying an empty Folder facet. The cast relies on ToEntry seeing that
        /// facet again in the response.
        /// </summary>
        public Directory MakeDir(Directory parent, string name)
            => (Directory)ToEntry(Call(() => Item(parent.Id).Children.PostAsync(new DriveItem { Name = name, Folder = new Folder() })));

        /// <summary>
        /// Uploading an empty MemoryStream through the async path creates a zero-byte file.
        /// </summary>
        public File NewFile(Directory parent, string name)
            => NewFileAsync(parent, name, new MemoryStream()).GetAwaiter().GetResult();

        /// <summary>
        /// A PUT to the path under the parent creates the file and uploads its content in one
        /// request. The item Graph returns gives the entry its id and size.
        /// </summary>
        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
            => (File)ToEntry(await CallAsync(() => Item(parent.Id).ItemWithPath(name).Content.PutAsync(content, cancellationToken: cancellationToken)).ConfigureAwait(false));

        public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
        {
            // await using disposes the download stream after the copy into content finishes.
            await using var stream = await CallAsync(() => Item(file.Id).Content.GetAsync(cancellationToken: cancellationToken)).ConfigureAwait(false);
            await stream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The size recorded on the entry is the one Graph reports after the upload, or 0 if it
        /// reports none.
        /// </summary>
        public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => file.SetFileSize((await CallAsync(() => Item(file.Id).Content.PutAsync(content, cancellationToken: cancellationToken)).ConfigureAwait(false)).Size ?? 0);

        /// <summary>
        /// Returns null, so callers get no link from this connection.
        /// </summary>
        public Task<string> GetPublicLinkAsync(Entry entry) => Task.FromResult<string>(null);

        public Task<string> GetWebViewLink(Entry source) => Task.FromResult<string>(null);

        public void Dispose() { }
    }
}
