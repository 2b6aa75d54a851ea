/*
 * Maps the tool's storage-connection operations onto the local file system. Each entry's full path
 * is its Id, so every call can rebuild a FileInfo or DirectoryInfo from the Id alone. The Options
 * passed in supply the root folder. Results are converted back into File and Directory entries
 * through the FileSystemInfo_ToEntry extensions. Missing-path errors from reads and moves are
 * rewrapped as Error.NotFound, and sharing and link operations throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Local
{
    internal class Connection : ICloudConnection
    {
        public readonly Options Options;

        internal Connection(Options options)
        {
            Options = options;
        }

        public BasicOptions BasicOptions => Options;

        public string DirectorySeparator
            => Path.DirectorySeparatorChar.ToString();

        public DriveInfo GetDrive()
        {
            // Disk figures come from the volume that holds the root folder, found with
            // Path.GetPathRoot, e.g. C:\ for C:\Data\Photos.
            var info = new System.IO.DriveInfo(Path.GetPathRoot(Options.LocalPath));
            return new(default, info.AvailableFreeSpace, info.TotalSize);
        }

        /// <summary>
        /// The root uses the configured path as its Id and an empty name.
        /// </summary>
        public Directory GetRootDirectory()
            => new(Options.LocalPath, "");

        public Entry Get(string id)
        {
            // Any path that is not an existing directory is treated as a file; for a path that
            // does not exist at all, reading the length in ToFile fails with Error.NotFound.
            if (!System.IO.Directory.Exists(id))
            {
                try { return new FileInfo(id).ToFile(); }
                catch (FileNotFoundException e) { throw new Error.NotFound(e); }
            }

            return new DirectoryInfo(id).ToDirectory();
        }


        /// <summary>
        /// Lists only immediate children, files and folders together, converted lazily as the
        /// caller enumerates.
        /// </summary>
        public IEnumerable<Entry> GetChildren(Directory parent)
            => parent
                .ToInfo()
                .EnumerateFileSystemInfos()
                .Select(info => info.ToEntry());

        public Entry Copy(Entry source, Directory destination, string name)
        {
            // The destination path is the target folder plus the given name, so a copy can also
            // rename.
            var destPath = Path.Combine(destination.Id, name);
            switch (source)
            {
                case File sourceFile:
                    // CopyTo without overwrite throws IOException if the destination file already
                    // exists.
                    return sourceFile.ToInfo().CopyTo(destPath).ToFile();

                case Directory sourceDir:
                    // Folders are copied recursively by CopyDirs, then the new folder is read back
                    // to build the result.
                    CopyDirs(sourceDir.Id, destPath);
                    return new DirectoryInfo(destPath).ToDirectory();

                default:
                    throw new NotImplementedException();
            }
        }

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            var destPath = Path.Combine(destination.Id, name);
            // A local function lets the try below map not-found errors from both branches in one
            // place.
            Entry MoveImpl()
            {
                switch (source)
                {
                    case File sourceFile:
                        // File.Delete does not throw when the destination is absent, so replace
                        // also works for new names; without the delete, MoveTo fails on an
                        // existing file.
                        if (replace)
                        {
                            System.IO.File.Delete(destPath);
                        }
                        sourceFile.ToInfo().MoveTo(destPath);
                        return new FileInfo(destPath).ToFile();

                    case Directory sourceDir:
                        // Directory.Move throws IOException if the destination exists; replace is
                        // not consulted for folders.
                        System.IO.Directory.Move(sourceDir.Id, destPath);
                        return new DirectoryInfo(destPath).ToDirectory();

                    default:
                        throw new NotImplementedException();
                }
            }

            // Only file- and directory-not-found errors become Error.NotFound; other IO errors
            // pass through unchanged.
            try
            {
                return MoveImpl();
            }
            catch (Exception e)
                when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                throw new Error.NotFound(e);
            }

        }

        /// <summary>
        /// Rebuilds the whole tree of source under destination: every subfolder first, then every
        /// file, overwriting files that already exist there.
        /// </summary>
        static void CopyDirs(string source, string destination)
        {
            // Replaces each occurrence of the source string, e.g. C:\A\sub\x.txt with source C:\A
            // and destination D:\B becomes D:\B\sub\x.txt.
            string FixPath(string path)
                => path.Replace(source, destination);

            System.IO.Directory.CreateDirectory(destination);

            // Folders are created before files so each file's target folder exists; empty folders
            // are copied as well.
            foreach (var path in System.IO.Directory.GetDirectories(source, "*", System.IO.SearchOption.AllDirectories))
            {
                System.IO.Directory.CreateDirectory(FixPath(path));
            }

            foreach (string path in System.IO.Directory.GetFiles(source, "*.*", System.IO.SearchOption.AllDirectories))
            {
                System.IO.File.Copy(path, FixPath(path), true);
            }
        }

        /// <summary>
        /// Folders are deleted with all their contents; entries that are neither File nor Directory
        /// are ignored.
        /// </summary>
        public void Remove(Entry source)
        {
            switch (source)
            {
                case File sourceFile:
                    System.IO.File.Delete(sourceFile.Id);
                    break;

                case Directory sourceDir:
                    System.IO.Directory.Delete(sourceDir.Id, true);
                    break;

            }
        }

        public Directory MakeDir(Directory parent, string name)
        {
            var info = new DirectoryInfo(Path.Combine(parent.Id, name));
            // Create does nothing if the folder already exists, so an existing folder is returned
            // as is.
            info.Create();
            return info.ToDirectory();
        }

        public File NewFile(Directory parent, string name)
        {
            var info = new FileInfo(Path.Combine(parent.Id, name));
            // Disposing the stream at once keeps the new empty file from being held open; an
            // existing file of that name is truncated to zero length.
            info.Create().Dispose();
            return info.ToFile();
        }

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
        {
            var file = new FileInfo(Path.Combine(parent.Id, name));
            // The file is created or truncated, filled from content, and closed before its info is
            // returned.
            using (var s = file.Create()) await content.CopyToAsync(s, cancellationToken).ConfigureAwait(false);
            return file.ToFile();
        }

        public async Task GetFileContentAsync(File meta, Stream content, CancellationToken cancellationToken = default)
        {
            try
            {
                // The file is opened read-only and copied into the caller's stream, which is left
                // open for the caller.
                using var file = System.IO.File.OpenRead(meta.Id);
                await file.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
                when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                throw new Error.NotFound(e);
            }
        }

        public async Task SetFileContentAsync(File meta, Stream content, CancellationToken cancellationToken = default)
        {
            // OpenWrite keeps existing bytes, so SetLength first trims or extends the file to the
            // new size; this needs a content stream that reports Length.
            if (meta.ToInfo().IsReadOnly) throw new Error.Entry.IsReadonly(meta, nameof(SetFileContentAsync));
            using var file = System.IO.File.OpenWrite(meta.Id);
            file.SetLength(content.Length);
            await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Holds no handles or other resources, so there is nothing to release.
        /// </summary>
        public void Dispose() { }

        public Task<string> GetPublicLinkAsync(Entry entry)
        {
            throw new NotImplementedException();
        }

        public Task<string> GetWebViewLink(Entry source) => throw new NotImplementedException();
        public Task<string> MakePublic(Entry source) => throw new NotImplementedException();
        public Task<string> MakePrivate(Entry source) => throw new NotImplementedException();
    }
}
