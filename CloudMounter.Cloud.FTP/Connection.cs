/*
 * An FTP server as a cloud connection. An entry's Id is its full path on the server ("/a/b.txt").
 * One control connection serves all calls, one at a time. FTP has no copy, so a file is copied by
 * reading it and writing it again; the server gives no drive sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;

namespace CloudMounter.Cloud.FTP
{
    /// <summary>
    /// Implements the drive operations over one FluentFTP client. Each server call goes through
    /// Call, which holds a lock on that client and maps missing-object errors, while the Task
    /// methods run the blocking calls on the thread pool.
    /// </summary>
    internal sealed class Connection : ICloudConnection
    {
        private readonly FtpClient client;

        public FtpOptions Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(FtpClient client, FtpOptions options)
        {
            this.client = client;
            Options = options;
        }

        /// <summary>
        /// Trimming the slash keeps the root from doubling it: "/" and "a" give "/a", and "/docs"
        /// with "a" gives "/docs/a".
        /// </summary>
        private static string PathOf(Directory parent, string name) => parent.Id.TrimEnd('/') + "/" + name;

        /// <summary>
        /// Runs a call on the shared control connection; the server's "550" (no such file or
        /// folder) and FluentFTP's missing-object error become Error.NotFound.
        /// </summary>
        private T Call<T>(string id, Func<FtpClient, T> call)
        {
            // The lock keeps two threads from sending commands over the single control connection
            // at once.
            lock (client)
            {
                try
                {
                    return call(client);
                }
                catch (FtpCommandException e) when (e.CompletionCode == "550")
                {
                    // Only 550 is taken as not found; other command errors pass through unchanged.
                    throw new Error.NotFound(e);
                }
                catch (FtpMissingObjectException e)
                {
                    throw new Error.NotFound(e);
                }
            }
        }

        /// <summary>
        /// Anything that is not a directory, links included, is listed as a File with the size the
        /// listing gives.
        /// </summary>
        private Entry ToEntry(FtpListItem item) => item.Type == FtpObjectType.Directory
            ? new Directory(item.FullName, item.Name) { Modified = item.Modified }
            : new File(item.FullName, item.Name, item.Size) { Modified = item.Modified };

        /// <summary>
        /// No used space is known, so free and total are both set to long.MaxValue.
        /// </summary>
        public DriveInfo GetDrive() => new DriveInfo(null, long.MaxValue, long.MaxValue);

        public Directory GetRootDirectory() => new Directory("/", "");

        public Entry Get(string id)
        {
            if (id == "/") return GetRootDirectory();
            // A directory is checked first; its entry has no size or dates.
            if (Call(id, c => c.DirectoryExists(id))) return new Directory(id, Path.GetFileName(id));
            // -1 is the value asked for when no size can be had, so a negative answer means the
            // path is not a readable file: a missing path gives -1 and then Error.NotFound.
            var size = Call(id, c => c.GetFileSize(id, -1));
            return size < 0 ? throw new Error.NotFound(id) : new File(id, Path.GetFileName(id), size);
        }

        public IEnumerable<Entry> GetChildren(Directory parent)
            => Call(parent.Id, c => c.GetListing(parent.Id)).Select(ToEntry).ToList();

        public Entry Copy(Entry source, Directory destination, string name)
        {
            var target = PathOf(destination, name);
            if (source is Directory dir)
            {
                // A folder is copied by creating it and then copying each child into it, level by
                // level, over the same client.
                var copy = MakeDir(destination, name);
                foreach (var child in GetChildren(dir)) Copy(child, copy, child.GetName());
                return copy;
            }
            // The whole file is held in memory between the download and the upload.
            var content = new MemoryStream();
            GetFileContentAsync((File)source, content).GetAwaiter().GetResult();
            content.Position = 0;
            // The final true lets the upload create missing folders on the way to the target; an
            // existing file at the target is overwritten.
            Call(target, c => c.UploadStream(content, target, FtpRemoteExists.Overwrite, true));
            return new File(target, name, content.Length);
        }

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            var target = PathOf(destination, name);
            // With replace set, an existing file at the target is deleted first; a folder there is
            // not.
            if (replace && Call(target, c => c.FileExists(target))) Call(target, c => { c.DeleteFile(target); return true; });
            Call(source.Id, c => { c.Rename(source.Id, target); return true; });
            // The entry is rebuilt from the new path. A file keeps the size it had, and dates are
            // not carried over.
            return source is Directory ? new Directory(target, name) : new File(target, name, source.GetFileSize());
        }

        public void Remove(Entry source)
            => Call(source.Id, c =>
            {
                // Folders are removed with DeleteDirectory and files with DeleteFile.
                if (source is Directory) c.DeleteDirectory(source.Id);
                else c.DeleteFile(source.Id);
                return true;
            });

        public Directory MakeDir(Directory parent, string name)
        {
            var path = PathOf(parent, name);
            Call(path, c => c.CreateDirectory(path));
            return new Directory(path, name);
        }

        public File NewFile(Directory parent, string name)
        {
            var path = PathOf(parent, name);
            // Uploads zero bytes to create the file.
            Call(path, c => c.UploadBytes([], path));
            return new File(path, name, 0);
        }

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
        {
            // The entry starts at size 0; SetFileContentAsync sets the real size after the upload.
            var file = new File(PathOf(parent, name), name, 0);
            await SetFileContentAsync(file, content, cancellationToken).ConfigureAwait(false);
            return file;
        }

        /// <summary>
        /// The download runs under the lock on a pool thread; the token can only stop it before it
        /// starts.
        /// </summary>
        public Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => Task.Run(() => Call(file.Id, c => c.DownloadStream(content, file.Id)), cancellationToken);

        public Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => Task.Run(() =>
            {
                Call(file.Id, c => c.UploadStream(content, file.Id, FtpRemoteExists.Overwrite));
                // The size is the stream's full Length, so the stream must be able to report its
                // length.
                file.SetFileSize(content.Length);
            }, cancellationToken);

        public Task<string> GetPublicLinkAsync(Entry entry) => throw new NotImplementedException();

        public Task<string> GetWebViewLink(Entry source) => throw new NotImplementedException();

        /// <summary>
        /// Disposing the connection disposes the shared client, so no further calls can be made
        /// through it.
        /// </summary>
        public void Dispose() => client.Dispose();
    }
}
