// Stand-in for the Box .NET SDK (Box.Sdk.Gen), which no registry here serves: only the members
// that CloudMounter.Cloud.Box calls. Each user keeps the files in a folder named after the user's id below
// CM_BOX_ROOT (or a "box" folder in the temp folder). The root folder's id is "0", the others'
// are their paths below it ("/folder/name"), so ids change on a move here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Box.Sdk.Gen
{
    public sealed class UserFull
    {
        public string Id { get; init; }
        public string Name { get; init; }
        public string Login { get; init; }
        public long? SpaceAmount { get; init; }
        public long? SpaceUsed { get; init; }
    }

    /// <summary>
    /// A file or a folder, as Type says.
    /// </summary>
    public sealed class Item
    {
        public string Type { get; init; }
        public string Id { get; init; }
        public string Name { get; init; }
        public long? Size { get; init; }
        public DateTimeOffset? ModifiedAt { get; init; }
    }

    public sealed class Items
    {
        public IReadOnlyList<Item> Entries { get; init; }
    }

    public sealed class BoxClient
    {
        private readonly BoxOAuth auth;

        public BoxClient(BoxOAuth auth)
        {
            this.auth = auth;
            Users = new UsersManager(this);
            Folders = new FoldersManager(this);
            Files = new FilesManager(this);
            Uploads = new UploadsManager(this);
            Downloads = new DownloadsManager(this);
        }

        public UsersManager Users { get; }
        public FoldersManager Folders { get; }
        public FilesManager Files { get; }
        public UploadsManager Uploads { get; }
        public DownloadsManager Downloads { get; }

        /// <summary>
        /// This check is the stub's own: a token without AccessPrefix gives a 401 here, and the
        /// user id is read from the token itself instead of being asked of a server.
        /// </summary>
        internal string UserId
            => auth.Token?.AccessTokenField is { } token && token.StartsWith(BoxOAuth.AccessPrefix, StringComparison.Ordinal)
                ? token.Substring(BoxOAuth.AccessPrefix.Length)
                : throw new BoxApiException(401, """{"type":"error","status":401,"code":"unauthorized","message":"Unauthorized"}""");

        internal string Root
            => System.IO.Directory.CreateDirectory(Path.Combine(
                Environment.GetEnvironmentVariable("CM_BOX_ROOT") ?? Path.Combine(Path.GetTempPath(), "box"), UserId)).FullName;

        internal static BoxApiException NotFound(string id)
            => new(404, $$"""{"type":"error","status":404,"code":"not_found","message":"Not Found: {{id}}"}""");

        internal static BoxApiException Conflict(string name)
            => new(409, $$"""{"type":"error","status":409,"code":"item_name_in_use","message":"Item with the same name already exists: {{name}}"}""");

        internal static string IdOf(string parentId, string name) => (parentId == "0" ? "" : parentId) + "/" + name;

        private string LocalPath(string id) => id == "0" ? Root : Root + id;

        internal FileInfo File(string id)
            => System.IO.File.Exists(LocalPath(id)) ? new FileInfo(LocalPath(id)) : throw NotFound(id);

        internal DirectoryInfo Folder(string id)
            => System.IO.Directory.Exists(LocalPath(id)) ? new DirectoryInfo(LocalPath(id)) : throw NotFound(id);

        /// <summary>
        /// The local path of a new item in the folder, which must not hold that name yet.
        /// </summary>
        internal string Free(string parentId, string name)
        {
            var path = Path.Combine(Folder(parentId).FullName, name);
            return System.IO.File.Exists(path) || System.IO.Directory.Exists(path) ? throw Conflict(name) : path;
        }

        internal Item ToItem(FileSystemInfo info)
        {
            var id = info.FullName == Root ? "0" : info.FullName.Substring(Root.Length);
            return info is FileInfo f
                ? new Item { Type = "file", Id = id, Name = f.Name, Size = f.Length, ModifiedAt = f.LastWriteTimeUtc }
                : new Item { Type = "folder", Id = id, Name = info.Name, ModifiedAt = info.LastWriteTimeUtc };
        }
    }

    public sealed class UsersManager
    {
        private readonly BoxClient client;
        internal UsersManager(BoxClient client) => this.client = client;

        /// <summary>
        /// The user's space is what the files take and the rest of the disk.
        /// </summary>
        public Task<UserFull> GetUserMeAsync()
        {
            var root = client.Root;
            var used = new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return Task.FromResult(new UserFull
            {
                Id = client.UserId, Name = client.UserId, Login = client.UserId + "@localhost",
                SpaceUsed = used, SpaceAmount = used + new System.IO.DriveInfo(root).AvailableFreeSpace,
            });
        }
    }

    public sealed class FoldersManager
    {
        private readonly BoxClient client;
        internal FoldersManager(BoxClient client) => this.client = client;

        public Task<Item> GetFolderByIdAsync(string folderId) => Task.FromResult(client.ToItem(client.Folder(folderId)));

        /// <summary>
        /// Every entry is returned in one answer, whereas the Box API returns folder items in pages
        /// and takes a limit and offset.
        /// </summary>
        public Task<Items> GetFolderItemsAsync(string folderId)
            => Task.FromResult(new Items { Entries = client.Folder(folderId).EnumerateFileSystemInfos().Select(client.ToItem).ToList() });

        public Task<Item> CreateFolderAsync(string name, string parentId)
            => Task.FromResult(client.ToItem(System.IO.Directory.CreateDirectory(client.Free(parentId, name))));

        public Task<Item> CopyFolderAsync(string folderId, string parentId, string name)
        {
            var source = client.Folder(folderId);
            var target = client.Free(parentId, name);
            foreach (var path in System.IO.Directory.GetFileSystemEntries(source.FullName, "*", SearchOption.AllDirectories).Prepend(source.FullName))
            {
                var copy = target + path.Substring(source.FullName.Length);
                if (System.IO.File.Exists(path)) System.IO.File.Copy(path, copy);
                else System.IO.Directory.CreateDirectory(copy);
            }
            return Task.FromResult(client.ToItem(new DirectoryInfo(target)));
        }

        /// <summary>
        /// Moves and renames the folder.
        /// </summary>
        public Task<Item> UpdateFolderByIdAsync(string folderId, string name, string parentId)
        {
            var folder = client.Folder(folderId);
            folder.MoveTo(client.Free(parentId, name));
            return Task.FromResult(client.ToItem(folder));
        }

        /// <summary>
        /// With recursive false, a folder that is not empty makes DirectoryInfo.Delete throw an
        /// IOException here, where Box answers with a 409 folder_not_empty error.
        /// </summary>
        public Task DeleteFolderByIdAsync(string folderId, bool recursive)
        {
            client.Folder(folderId).Delete(recursive);
            return Task.CompletedTask;
        }
    }

    public sealed class FilesManager
    {
        private readonly BoxClient client;
        internal FilesManager(BoxClient client) => this.client = client;

        public Task<Item> GetFileByIdAsync(string fileId) => Task.FromResult(client.ToItem(client.File(fileId)));

        public Task<Item> CopyFileAsync(string fileId, string parentId, string name)
            => Task.FromResult(client.ToItem(client.File(fileId).CopyTo(client.Free(parentId, name))));

        /// <summary>
        /// Moves and renames the file.
        /// </summary>
        public Task<Item> UpdateFileByIdAsync(string fileId, string name, string parentId)
        {
            var file = client.File(fileId);
            file.MoveTo(client.Free(parentId, name));
            return Task.FromResult(client.ToItem(file));
        }

        public Task DeleteFileByIdAsync(string fileId)
        {
            client.File(fileId).Delete();
            return Task.CompletedTask;
        }
    }

    public sealed class UploadsManager
    {
        private readonly BoxClient client;
        internal UploadsManager(BoxClient client) => this.client = client;

        private async Task<Item> WriteAsync(string path, Stream content)
        {
            using (var file = System.IO.File.Create(path)) await content.CopyToAsync(file).ConfigureAwait(false);
            return client.ToItem(new FileInfo(path));
        }

        /// <summary>
        /// A new file; the folder must not hold that name yet.
        /// </summary>
        public Task<Item> UploadFileAsync(string name, string parentId, Stream file) => WriteAsync(client.Free(parentId, name), file);

        /// <summary>
        /// New content of an existing file.
        /// </summary>
        public Task<Item> UploadFileVersionAsync(string fileId, Stream file) => WriteAsync(client.File(fileId).FullName, file);
    }

    public sealed class DownloadsManager
    {
        private readonly BoxClient client;
        internal DownloadsManager(BoxClient client) => this.client = client;

        public Task<Stream> DownloadFileAsync(string fileId) => Task.FromResult<Stream>(client.File(fileId).OpenRead());
    }
}
