// Stand-in for the Dropbox .NET SDK (Dropbox.Api), which no registry here serves: only the file
// routes that CloudMounter.Cloud.Dropbox calls, done on the account's local folder. Paths are "" for the root and
// "/folder/name" below it; errors are ApiExceptions with the route's error tag.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public abstract class Metadata
    {
        public string Name { get; init; }
        public string PathDisplay { get; init; }
    }

    public sealed class FileMetadata : Metadata
    {
        public ulong Size { get; init; }
        public DateTime ServerModified { get; init; }
    }

    public sealed class FolderMetadata : Metadata { }

    public sealed class ListFolderResult
    {
        public IList<Metadata> Entries { get; init; }
    }

    public sealed class CreateFolderResult
    {
        public FolderMetadata Metadata { get; init; }
    }

    public sealed class RelocationResult
    {
        public Metadata Metadata { get; init; }
    }

    public sealed class DeleteResult
    {
        public Metadata Metadata { get; init; }
    }

    /// <summary>
    /// Unlike the real download response, this one carries no file metadata, only the open file
    /// stream, which Dispose closes.
    /// </summary>
    public sealed class DownloadResponse : IDisposable
    {
        private readonly Stream content;
        internal DownloadResponse(Stream content) => this.content = content;

        public Task<Stream> GetContentAsStreamAsync() => Task.FromResult(content);

        public void Dispose() => content.Dispose();
    }

    public sealed class FilesRoutes
    {
        private readonly DropboxClient client;
        internal FilesRoutes(DropboxClient client) => this.client = client;

        /// <summary>
        /// Only the name, display path, size and modified time are filled in; this stub lacks the
        /// real metadata's id, lower-case path and revision, and ServerModified is the local file's
        /// last write time.
        /// </summary>
        private static Metadata ToMetadata(FileSystemInfo info, string path) => info switch
        {
            FileInfo f => new FileMetadata { Name = f.Name, PathDisplay = path, Size = (ulong)f.Length, ServerModified = f.LastWriteTimeUtc },
            _ => new FolderMetadata { Name = info.Name, PathDisplay = path },
        };

        /// <summary>
        /// The local file or folder at path, which must exist; the root has no metadata.
        /// </summary>
        private FileSystemInfo Find(string path, string tag = "path")
        {
            var local = client.LocalPath(path);
            if (path != "" && File.Exists(local)) return new FileInfo(local);
            if (path != "" && System.IO.Directory.Exists(local)) return new DirectoryInfo(local);
            throw new ApiException($"{tag}/not_found/");
        }

        private string Free(string path)
        {
            var local = client.LocalPath(path);
            if (!System.IO.Directory.Exists(Path.GetDirectoryName(local))) throw new ApiException("to/not_found/");
            if (File.Exists(local) || System.IO.Directory.Exists(local)) throw new ApiException("to/conflict/");
            return local;
        }

        public Task<Metadata> GetMetadataAsync(string path) => Task.FromResult(ToMetadata(Find(path), path));

        public Task<ListFolderResult> ListFolderAsync(string path)
        {
            if (path != "" && Find(path) is not DirectoryInfo) throw new ApiException("path/not_folder/");
            // Every entry comes in one result, with no cursor or further pages as the real route
            // can give.
            var entries = new DirectoryInfo(client.LocalPath(path)).EnumerateFileSystemInfos()
                .Select(info => ToMetadata(info, path + "/" + info.Name)).ToList();
            return Task.FromResult(new ListFolderResult { Entries = entries });
        }

        public Task<DownloadResponse> DownloadAsync(string path)
            => Find(path) is FileInfo file
                ? Task.FromResult(new DownloadResponse(file.OpenRead()))
                : throw new ApiException("path/not_file/");

        /// <summary>
        /// Writes the file, replacing one of the same name.
        /// </summary>
        public async Task<FileMetadata> UploadAsync(string path, Stream body)
        {
            var local = client.LocalPath(path);
            if (!System.IO.Directory.Exists(Path.GetDirectoryName(local))) throw new ApiException("path/not_found/");
            // An existing file is overwritten, whereas the real route's default write mode, add,
            // reports a conflict instead.
            using (var file = File.Create(local)) await body.CopyToAsync(file).ConfigureAwait(false);
            return (FileMetadata)ToMetadata(new FileInfo(local), path);
        }

        public Task<CreateFolderResult> CreateFolderV2Async(string path)
        {
            var local = Free(path);
            return Task.FromResult(new CreateFolderResult { Metadata = (FolderMetadata)ToMetadata(System.IO.Directory.CreateDirectory(local), path) });
        }

        public Task<RelocationResult> CopyV2Async(string fromPath, string toPath)
        {
            var source = Find(fromPath, "from_lookup");
            var local = Free(toPath);
            if (source is FileInfo file) file.CopyTo(local);
            else
                foreach (var path in System.IO.Directory.GetFileSystemEntries(source.FullName, "*", SearchOption.AllDirectories).Prepend(source.FullName))
                {
                    var target = local + path.Substring(source.FullName.Length);
                    if (File.Exists(path)) File.Copy(path, target);
                    else System.IO.Directory.CreateDirectory(target);
                }
            return Task.FromResult(new RelocationResult { Metadata = ToMetadata(Find(toPath), toPath) });
        }

        public Task<RelocationResult> MoveV2Async(string fromPath, string toPath)
        {
            var source = Find(fromPath, "from_lookup");
            var local = Free(toPath);
            if (source is FileInfo file) file.MoveTo(local);
            else ((DirectoryInfo)source).MoveTo(local);
            return Task.FromResult(new RelocationResult { Metadata = ToMetadata(Find(toPath), toPath) });
        }

        public Task<DeleteResult> DeleteV2Async(string path)
        {
            var info = Find(path, "path_lookup");
            var metadata = ToMetadata(info, path);
            if (info is DirectoryInfo dir) dir.Delete(true);
            else info.Delete();
            return Task.FromResult(new DeleteResult { Metadata = metadata });
        }
    }
}
