// Stand-in for a Mega client: no Mega client for .NET is served here and Mega's servers can't be
// had. Only the calls that CloudMounter.Cloud.Mega's connection makes, doing the work on a local
// folder: each account is a folder named after its e-mail below CM_MEGA_ROOT (default: the temp
// folder's "mega"), with its password in the file ".password" beside the files. A node's id is
// its path below the account's folder ("" for the root); a session token is "e-mail/random", and
// the last one given is kept in the file ".session", so that it outlives the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Mega
{
    public enum NodeType { File, Directory }

    public sealed record Node(string Id, string ParentId, string Name, NodeType Type, long Size, DateTime Modified);

    public sealed record Account(string Email, long Used, long Total);

    public sealed class MegaException(string message) : Exception(message)
    {
        public bool IsAuthError { get; init; }
        public bool IsNotFound { get; init; }
    }

    public sealed class MegaClient
    {
        private static readonly string[] accountFiles = [".password", ".session"];
        private static string Root => Environment.GetEnvironmentVariable("CM_MEGA_ROOT") ?? Path.Combine(Path.GetTempPath(), "mega");
        private string email;

        private string Home => Path.Combine(Root, email ?? throw new MegaException("not logged in") { IsAuthError = true });

        /// <summary>Signs in with e-mail and password and gives the session token.</summary>
        public Task<string> LoginAsync(string email, string password)
        {
            var passwordFile = Path.Combine(Root, email ?? "", ".password");
            if (email == null || !File.Exists(passwordFile) || File.ReadAllText(passwordFile).Trim() != password)
                throw new MegaException("wrong e-mail or password") { IsAuthError = true };
            this.email = email;
            var session = email + "/" + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(Root, email, ".session"), session);
            return Task.FromResult(session);
        }

        /// <summary>Resumes a session that this machine gave before.</summary>
        public Task LoginAsync(string session)
        {
            var owner = Path.GetDirectoryName(session ?? "") ?? "";
            var sessionFile = Path.Combine(Root, owner, ".session");
            email = owner != "" && File.Exists(sessionFile) && File.ReadAllText(sessionFile) == session ? owner
                : throw new MegaException("session expired") { IsAuthError = true };
            return Task.CompletedTask;
        }

        public Task<Account> GetAccountAsync()
        {
            var used = new DirectoryInfo(Home).EnumerateFiles("*", SearchOption.AllDirectories).Where(f => !accountFiles.Contains(f.Name)).Sum(f => f.Length);
            return Task.FromResult(new Account(email, used, used + new DriveInfo(Home).AvailableFreeSpace));
        }

        private string PathOf(string id) => id == "" ? Home : Path.Combine(Home, id);

        private Node ToNode(FileSystemInfo info)
        {
            var id = Path.GetRelativePath(Home, info.FullName);
            if (id == ".")
                id = "";
            var parentId = Path.GetDirectoryName(id) ?? "";
            return info is FileInfo file
                ? new Node(id, parentId, file.Name, NodeType.File, file.Length, file.LastWriteTimeUtc)
                : new Node(id, parentId, info.Name, NodeType.Directory, 0, info.LastWriteTimeUtc);
        }

        private Node Existing(string path)
            => File.Exists(path) ? ToNode(new FileInfo(path))
             : System.IO.Directory.Exists(path) ? ToNode(new DirectoryInfo(path))
             : throw new MegaException("no such node") { IsNotFound = true };

        public Task<Node> GetNodeAsync(string id) => Task.FromResult(Existing(PathOf(id)));

        public Task<IEnumerable<Node>> GetNodesAsync(string parentId)
        {
            var folder = new DirectoryInfo(PathOf(parentId));
            if (!folder.Exists)
                throw new MegaException("no such folder") { IsNotFound = true };
            return Task.FromResult<IEnumerable<Node>>(folder.EnumerateFileSystemInfos().Where(i => !accountFiles.Contains(i.Name)).Select(ToNode).ToList());
        }

        public Task<Node> CreateFolderAsync(string name, string parentId)
        {
            Existing(PathOf(parentId));
            return Task.FromResult(ToNode(System.IO.Directory.CreateDirectory(Path.Combine(PathOf(parentId), name))));
        }

        public async Task<Node> UploadAsync(Stream content, string name, string parentId)
        {
            var path = Path.Combine(PathOf(parentId), name);
            Existing(PathOf(parentId));
            await using (var file = File.Create(path))
                await content.CopyToAsync(file).ConfigureAwait(false);
            return Existing(path);
        }

        public Task<Stream> DownloadAsync(string id)
        {
            var path = PathOf(id);
            return Task.FromResult<Stream>(File.Exists(path) ? File.OpenRead(path) : throw new MegaException("no such file") { IsNotFound = true });
        }

        /// <summary>Moves a node into another folder under a new name, replacing a file of that name.</summary>
        public Task<Node> MoveAsync(string id, string parentId, string name)
        {
            var source = Existing(PathOf(id));
            var target = Path.Combine(PathOf(parentId), name);
            if (source.Type == NodeType.File)
                File.Move(PathOf(id), target, true);
            else
                System.IO.Directory.Move(PathOf(id), target);
            return Task.FromResult(Existing(target));
        }

        public Task DeleteAsync(string id)
        {
            var node = Existing(PathOf(id));
            if (node.Type == NodeType.File)
                File.Delete(PathOf(id));
            else
                System.IO.Directory.Delete(PathOf(id), true);
            return Task.CompletedTask;
        }
    }
}
