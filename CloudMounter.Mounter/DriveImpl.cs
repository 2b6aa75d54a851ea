/*
 * Serves the mounted drive's file operations over one cloud connection, turning backslash paths
 * into cloud entries by walking from the root folder on each lookup. An opened file is cached by
 * normalized path. Its content is downloaded whole on first read or write, changed in memory and
 * marked in the changed map, then uploaded whole by Flush when CloseFile finds it marked. A folder
 * holding the key file is encrypted; once its key is in the unlocked map, listings, reads and
 * uploads below it pass through Cipher. Transfer states go to the user notifier for each file and
 * the folders above it.
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using CloudMounter.Mounter.Crypto;
using log4net;
using Directory = CloudMounter.Cloud.Directory;
using DriveInfo = CloudMounter.Cloud.DriveInfo;
using File = CloudMounter.Cloud.File;
using FileAccess = DokanNet.FileAccess;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// A file opened through the drive: its content is read whole on first use and, once changed,
    /// written back whole when a handle of it closes.
    /// </summary>
    public interface IFile
    {
        string Path { get; }
        File Meta { get; }
        /// <summary>
        /// Handles keep a file in the cache: TryRemoveCachedFile drops it only when none are left
        /// and no change is waiting.
        /// </summary>
        void AddHandle(IFileOpenHandle handle);
        void RemoveHandle(IFileOpenHandle handle);
        bool IsEmpty();
        void NotifyFileNotEmpty(FileCreateState state);
    }

    /// <summary>
    /// The drive's file system over one cloud connection, with paths such as "\Docs\a.txt".
    /// Folders that hold the key file are encrypted: their files are stored with the extension
    /// ".cmenc3" and, once unlocked, shown and read in plain.
    /// </summary>
    public sealed class DriveImpl : IFolderAPI, IDisposable
    {
        /// <summary>
        /// A folder holding a file of this name counts as encrypted. The file's content is the
        /// PasswordVerifier as JSON, and listings hide it.
        /// </summary>
        public const string KEY_FILE = ".cmfolder";
        /// <summary>
        /// Appended after the plain name, or after the Base64Url encrypted name, so Entry.Name
        /// splits it off as the extension.
        /// </summary>
        public const string ENCRYPTED_EXT = ".cmenc3";

        private static readonly ILog log = LogManager.GetLogger("drive");
        private readonly ICloudConnection cloud;
        private readonly IUserNotifier userNotifier;
        /// <summary>
        /// Holds open files by normalized path. Every lock, unlock, encrypt or decrypt clears it
        /// whole, so files reopen with their folder's new key state.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedFile> files = new();
        /// <summary>
        /// Holds keys of unlocked folders by normalized path, such as \Docs, or a single backslash
        /// for the root. This is the same form Resolve builds for CryptoRoot.
        /// </summary>
        private readonly ConcurrentDictionary<string, (byte[] Key, bool Names)> unlocked = new();
        // Files changed since their last write-back, by the entry their handles close with.
        private readonly ConcurrentDictionary<File, CachedFile> changed = new(ReferenceEqualityComparer.Instance);
        // Transfers and failed uploads by file path; each folder above shows the first of its files'.
        private readonly Dictionary<string, Verbs.IconOverlay> statuses = new();
        private volatile bool stopped;

        public DriveImpl(ICloudConnection cloud, IUserNotifier userNotifier)
        {
            this.cloud = cloud;
            this.userNotifier = userNotifier;
        }

        /// <summary>
        /// The key state is taken when the cache entry is made and never changes. Content stays
        /// null until Load, CreateFile or TruncateFile fills it.
        /// </summary>
        private sealed class CachedFile(string path, File meta, (byte[] Key, bool Names)? crypto) : IFile
        {
            public string Path { get; set; } = path;
            public File Meta { get; } = meta;
            public readonly (byte[] Key, bool Names)? crypto = crypto;
            public MemoryStream? content;
            public bool readOnly;
            public FileCreateState? state;
            private readonly HashSet<IFileOpenHandle> handles = new();

            public void AddHandle(IFileOpenHandle handle) { lock (handles) handles.Add(handle); }
            public void RemoveHandle(IFileOpenHandle handle) { lock (handles) handles.Remove(handle); }
            public bool HasHandles { get { lock (handles) return handles.Count > 0; } }
            public bool IsEmpty() => content == null;
            public void NotifyFileNotEmpty(FileCreateState state) => this.state = state;
        }

        /// <summary>
        /// What a path leads to: the entry (null if missing), its folder (null if that is missing
        /// too), and the nearest encrypted folder above it.
        /// </summary>
        private sealed record Node(Entry? Entry, Directory? Parent, string Name, string? CryptoRoot);

        private static string[] Split(string path) => path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

        private static string Normalize(string path) => "\\" + string.Join("\\", Split(path));

        /// <summary>
        /// Walks from the root with one GetChildren call per path part, matching against shown,
        /// decrypted names. For \Docs\new.txt with new.txt missing, it gives a null entry with Docs
        /// as parent. For \Gone\a.txt with Gone missing, both are null and the name is "Gone".
        /// </summary>
        private Node Resolve(string path)
        {
            Entry? entry = cloud.GetRootDirectory();
            Directory? parent = null;
            string? root = null;
            var current = "";
            var parts = Split(path);
            for (int i = 0; i < parts.Length; i++)
            {
                if (entry is not Directory dir)
                    return new Node(null, null, parts[i], root);
                var children = cloud.GetChildren(dir).ToList();
                // The key file is found among the children of the folder being walked through. So
                // CryptoRoot names that folder only for paths below it, and a path ending at the
                // folder itself gets the root above.
                if (children.Any(c => c.GetName() == KEY_FILE))
                    root = current == "" ? "\\" : current;
                parent = dir;
                // Names match exactly, case included, after Show has turned an unlocked folder's
                // stored names into plain ones.
                entry = Show(children, root).FirstOrDefault(c => c.GetName() == parts[i]);
                current += "\\" + parts[i];
                if (entry == null)
                    return new Node(null, i == parts.Length - 1 ? parent : null, parts[i], root);
            }
            return new Node(entry, parent, parts.LastOrDefault() ?? "", root);
        }

        /// <summary>
        /// Null both outside encrypted folders and inside locked ones, so callers then handle
        /// stored names and bytes as they are.
        /// </summary>
        private (byte[] Key, bool Names)? CryptoOf(string? root)
            => root != null && unlocked.TryGetValue(root, out var crypto) ? crypto : null;

        /// <summary>
        /// The children as the drive shows them: without the key file and, in an unlocked folder,
        /// with plain names and sizes.
        /// </summary>
        private IEnumerable<Entry> Show(IEnumerable<Entry> children, string? root)
        {
            var crypto = CryptoOf(root);
            foreach (var child in children)
            {
                if (child.GetName() == KEY_FILE) continue;
                // In a locked folder crypto is null, so encrypted files are listed under their
                // stored names and sizes.
                if (crypto is { } c && child is File file && file.name.IsEncrypted() == true)
                {
                    // With encrypted names, the base name before .cmenc3 is Base64Url text to
                    // decode and decrypt; otherwise that base name is already the plain name.
                    var name = c.Names
                        ? Encoding.UTF8.GetString(Cipher.Decrypt(c.Key, Base64Url.DecodeFromChars(file.name.name)))
                        : file.name.name;
                    // Shown size drops the 16-byte IV, floored at zero: a stored 116 bytes shows
                    // as 100. The copy keeps the stored Id, so it still names the same cloud item.
                    yield return new File(file.Id, name, Math.Max(0, file.Size - Cipher.IV_SIZE))
                    {
                        Created = file.Created,
                        Modified = file.Modified
                    };
                }
                else yield return child;
            }
        }

        /// <summary>
        /// Without encrypted names, "a.txt" is stored as "a.txt.cmenc3", and Show gives back
        /// "a.txt" as the base name before the last extension.
        /// </summary>
        private static string StoredName(string name, (byte[] Key, bool Names)? crypto) => crypto switch
        {
            null => name,
            { Names: true } c => Base64Url.EncodeToString(Cipher.Encrypt(c.Key, Encoding.UTF8.GetBytes(name))) + ENCRYPTED_EXT,
            _ => name + ENCRYPTED_EXT
        };

        private T Get<T>(string path) where T : Entry
            => Resolve(path).Entry as T ?? throw new Error.NotFound(path);

        /// <summary>
        /// Only the last path part may be missing; a missing folder higher up leaves Parent null
        /// and gives PathNotFound.
        /// </summary>
        private Node ResolveNew(string path)
        {
            var node = Resolve(path);
            if (node.Parent == null) throw new OpException.PathNotFound(path);
            // A locked folder takes no new plain files.
            if (node.CryptoRoot != null && CryptoOf(node.CryptoRoot) == null)
                throw new Error.Entry.IsReadonly(node.Parent, nameof(ResolveNew));
            return node;
        }

        // Called by Operations

        public Entry? ResolveMeta(string path, bool refresh) => Resolve(path).Entry;

        /// <summary>
        /// Size and free space of the local disk that holds the folder.
        /// </summary>
        public static void DriveFreeBytes(string folder, out ulong total, out ulong free)
        {
            var disk = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(folder))!);
            total = (ulong)disk.TotalSize;
            free = (ulong)disk.AvailableFreeSpace;
        }

        /// <summary>
        /// The connection the drive runs over, for what the drive does not do itself, as links.
        /// </summary>
        public ICloudConnection Cloud => cloud;

        public Directory OpenDirectory(string path) => Get<Directory>(path);

        public Directory CreateDirectory(string path)
        {
            var node = ResolveNew(path);
            // Folders are made under their plain name even inside an encrypted folder; only file
            // names are stored encrypted.
            return cloud.MakeDir(node.Parent!, node.Name);
        }

        public IFile CreateFile(string path)
        {
            var node = ResolveNew(path);
            if (node.Entry != null) throw new OpException.FileExists(path);
            var crypto = CryptoOf(node.CryptoRoot);
            var meta = cloud.NewFile(node.Parent!, StoredName(node.Name, crypto));
            var file = new CachedFile(Normalize(path), meta, crypto) { content = new MemoryStream() };
            // The empty file is uploaded at once, so it exists on the cloud before the first
            // write. In an encrypted folder this stores just the 16-byte IV.
            Flush(file);
            // Replaces any cached entry for the same path.
            return files[file.Path] = file;
        }

        /// <summary>
        /// GetOrAdd resolves only an uncached path. A missing or non-file path throws NotFound and
        /// nothing is cached.
        /// </summary>
        public IFile OpenFile(string path)
            => files.GetOrAdd(Normalize(path), p =>
            {
                var node = Resolve(p);
                return new CachedFile(p, node.Entry as File ?? throw new Error.NotFound(p), CryptoOf(node.CryptoRoot));
            });

        public IFile TruncateFile(string path)
        {
            var file = (CachedFile)OpenFile(path);
            CheckWritable(file);
            // The old content is not downloaded; the emptied file is marked changed so the next
            // close uploads it.
            file.content = new MemoryStream();
            changed[file.Meta] = file;
            return file;
        }

        /// <summary>
        /// Downloads the content now, so later writes change a full copy.
        /// </summary>
        public void OpenWriteableFileIfExists(IFile file, FileAccess access) => Load((CachedFile)file);

        public void CreateNewWriteableFileFromOriginalFile(IFile file) => Load((CachedFile)file);

        public void ProceedWithReadonlyFile(IFile file) => ((CachedFile)file).readOnly = true;

        public void TryRemoveCachedFile(IFile file)
        {
            // A file with open handles or a waiting upload stays cached, so its unsaved content is
            // not lost.
            if (file is CachedFile cached && !cached.HasHandles && !changed.ContainsKey(cached.Meta))
                files.TryRemove(cached.Path, out _);
        }

        public void CloseFile(string path, File meta, bool deletePending = false)
        {
            // A pending delete drops any waiting change without uploading it, then removes the
            // item from the cloud and from the cache.
            if (deletePending)
            {
                changed.TryRemove(meta, out _);
                cloud.Remove(meta);
                files.TryRemove(Normalize(path), out _);
            }
            else if (changed.TryRemove(meta, out var file))
            {
                // If Flush throws, the exception leaves CloseFile before the cache removal.
                Flush(file);
                TryRemoveCachedFile(file);
            }
        }

        /// <summary>
        /// Only checks that the file may go; it is removed when its last handle closes.
        /// </summary>
        public void DeleteFile(string path)
        {
            var file = Get<File>(path);
            if (file.IsReadOnly()) throw new Error.Entry.IsReadonly(file, nameof(DeleteFile));
        }

        public void DeleteDirectory(string path)
        {
            var dir = Get<Directory>(path);
            // Counts raw children, key file included, so an encrypted folder never counts as empty
            // here.
            if (cloud.GetChildren(dir).Any()) throw new OpException.DirectoryNotEmpty(path);
            cloud.Remove(dir);
        }

        public IList<(Entry, long)> GetDirectoryContent(string path)
        {
            var node = Resolve(path);
            if (node.Entry is not Directory dir) throw new Error.NotFound(path);
            var children = cloud.GetChildren(dir).ToList();
            // A listed folder that holds the key file is its own encryption root, so its children
            // are shown decrypted once it is unlocked.
            var root = children.Any(c => c.GetName() == KEY_FILE) ? Normalize(path) : node.CryptoRoot;
            return Show(children, root).Select(e => (e, e.GetFileSize())).ToList();
        }

        public IList<(Entry, long)> FindEntry(string path, string name)
            => GetDirectoryContent(path).Where(p => p.Item1.GetName() == name).ToList();

        public (Entry, long) GetFileInformation(string path)
        {
            var entry = Get<Entry>(path);
            return (entry, entry.GetFileSize());
        }

        public DriveInfo GetDriveInfo() => cloud.GetDrive();

        public void MoveFile(string oldName, string newName, bool replace)
        {
            var source = Resolve(oldName);
            if (source.Entry == null) throw new Error.NotFound(oldName);
            // ResolveNew refuses a target under a locked folder, so the key used below is either
            // an unlocked one or none.
            var target = ResolveNew(newName);
            if (target.Entry != null && !replace) throw new OpException.FileExists(newName);
            // Content is not re-encrypted on the way, so files stay within their encryption.
            if (source.Entry is File && source.CryptoRoot != target.CryptoRoot)
                throw new Error.MoveNotSupported(newName);
            // Files get their stored name for the target folder. For example, renaming to b.txt in
            // an unlocked folder without encrypted names sends "b.txt.cmenc3"; folders keep the
            // plain name.
            var name = source.Entry is File ? StoredName(target.Name, CryptoOf(target.CryptoRoot)) : target.Name;
            cloud.Move(source.Parent!, source.Entry, target.Parent!, name, replace);
            // Only the old path's cache entry is dropped; the new path resolves afresh when
            // opened.
            files.TryRemove(Normalize(oldName), out _);
        }

        public int ReadFile(string path, byte[] buffer, long offset, IFile file)
        {
            var content = Load((CachedFile)file);
            // Locking the stream keeps this call's Position and Read from mixing with a concurrent
            // write.
            lock (content)
            {
                // Past the end this reads 0 bytes; near the end Read returns fewer bytes than the
                // buffer holds.
                if (offset >= content.Length) return 0;
                content.Position = offset;
                return content.Read(buffer, 0, buffer.Length);
            }
        }

        public int WriteFile(string path, byte[] buffer, long offset, IFile file)
        {
            var cached = (CachedFile)file;
            CheckWritable(cached);
            var content = Load(cached);
            lock (content)
            {
                // Writing past the end makes MemoryStream fill the gap with zeros, so a write at
                // any offset grows the file.
                content.Position = offset;
                content.Write(buffer, 0, buffer.Length);
            }
            // Marked after the write so that CloseFile uploads the new content.
            changed[cached.Meta] = cached;
            return buffer.Length;
        }

        public void SetFileSize(string path, long length, IFile file)
        {
            var cached = (CachedFile)file;
            CheckWritable(cached);
            var content = Load(cached);
            // Shrinks or zero-extends the in-memory copy; the cloud sees the new size only at the
            // next close.
            lock (content) content.SetLength(length);
            changed[cached.Meta] = cached;
        }

        /// <summary>
        /// Refuses a change that the file's write-back would not take.
        /// </summary>
        private static void CheckWritable(CachedFile file)
        {
            if (file.readOnly || file.Meta.IsReadOnly()) throw new Error.Entry.IsReadonly(file.Meta, nameof(CheckWritable));
        }

        private MemoryStream Load(CachedFile file)
        {
            // Loads once per cache entry. CreateFile and TruncateFile set content first, so they
            // skip the download.
            if (file.content == null)
            {
                var stored = new MemoryStream();
                Report(file.Path, Verbs.IconOverlay.Overlay3);
                try { cloud.GetFileContentAsync(file.Meta, stored).GetAwaiter().GetResult(); }
                finally { Report(file.Path, null); }
                // Decryption takes the IV from the first 16 bytes; stored data shorter than that
                // gives an empty file.
                file.content = file.crypto is { } c
                    ? new MemoryStream(Cipher.Decrypt(c.Key, stored.ToArray()))
                    : stored;
            }
            return file.content;
        }

        private void Flush(CachedFile file)
        {
            byte[] data;
            // Takes a snapshot under the content lock, so writes after this line go to the next
            // upload.
            lock (file.content!) data = file.content.ToArray();
            if (file.crypto is { } c) data = Cipher.Encrypt(c.Key, data);
            Report(file.Path, Verbs.IconOverlay.Overlay1);
            // Counted up before the transfer and back down in finally, whatever the result.
            userNotifier.CountUploads(1);
            try
            {
                cloud.SetFileContentAsync(file.Meta, new MemoryStream(data)).GetAwaiter().GetResult();
                Report(file.Path, null);
            }
            catch
            {
                // Kept changed, so the cache holds the content and the next close tries again.
                changed.TryAdd(file.Meta, file);
                Report(file.Path, Verbs.IconOverlay.Overlay2);
                throw;
            }
            finally { userNotifier.CountUploads(-1); }
            // The cached meta then holds the stored size, IV included: 100 plain bytes give 116.
            file.Meta.SetFileSize(data.Length);
        }

        /// <summary>
        /// Hands the file's status (null: none) to the user notifier, and to each folder above it,
        /// as "\Docs\", the first status of the files below it: upload, error, then download.
        /// </summary>
        private void Report(string path, Verbs.IconOverlay? status)
        {
            lock (statuses)
            {
                // A null status removes the path, so the file stops counting for its folders.
                if (status is { } s) statuses[path] = s;
                else statuses.Remove(path);
                userNotifier.SetEntryStatus(path, status);
                var folder = "\\";
                // Covers ancestors only, root excluded: \Docs\Sub\a.txt reports \Docs\ and
                // \Docs\Sub\. The trailing backslash keeps \Docs2\b.txt out of \Docs\, and with no
                // status left below, Min gives null.
                foreach (var part in Split(path).SkipLast(1))
                {
                    folder += part + "\\";
                    userNotifier.SetEntryStatus(folder, statuses.Where(p => p.Key.StartsWith(folder)).Min(p => (Verbs.IconOverlay?)p.Value));
                }
            }
        }

        public void Mounted() => log.Info("Mounted");

        public void Unmounted() => log.Info("Unmounted");

        public void Stop() => stopped = true;

        /// <summary>
        /// Disposing the drive disposes the connection it was given.
        /// </summary>
        public void Dispose() => cloud.Dispose();

        // Folder encryption

        private PasswordVerifier? ReadVerifier(Directory dir)
        {
            // Looks in the raw children, so the key file is found whether the folder is locked or
            // not; null means the folder is not encrypted.
            if (cloud.GetChildren(dir).FirstOrDefault(c => c.GetName() == KEY_FILE) is not File key) return null;
            var content = new MemoryStream();
            cloud.GetFileContentAsync(key, content).GetAwaiter().GetResult();
            // The key file holds the verifier as System.Text.Json wrote it in EncryptAsync.
            return JsonSerializer.Deserialize<PasswordVerifier>(content.ToArray());
        }

        private (Directory Dir, PasswordVerifier Verifier) EncryptedFolder(string path)
        {
            var dir = Resolve(path).Entry as Directory ?? throw new InvalidFolderException(path);
            return (dir, ReadVerifier(dir) ?? throw new InvalidFolderException(path));
        }

        /// <summary>
        /// A wrong password ends the call with UnauthorizedAccessException before callers change
        /// any state.
        /// </summary>
        private static byte[] KeyOf(PasswordVerifier verifier, string password)
            => verifier.Key(password) ?? throw new UnauthorizedAccessException("Wrong password");

        public byte GetState(string path)
        {
            // Each call downloads the key file to tell an encrypted folder from a plain one.
            if (Resolve(path).Entry is not Directory dir || ReadVerifier(dir) == null)
                return (byte)FolderState.Decrypted;
            return (byte)(unlocked.ContainsKey(Normalize(path)) ? FolderState.Unlocked : FolderState.Locked);
        }

        public Task<PasswordVerifier> GetPasswordVerifierAsync(string path)
            => Task.Run(() => EncryptedFolder(path).Verifier);

        public void Lock(string path)
        {
            unlocked.TryRemove(Normalize(path), out _);
            // Clears every cached file, not only those below this folder.
            files.Clear();
        }

        public void Unlock(string path, string password)
        {
            var verifier = EncryptedFolder(path).Verifier;
            // A wrong password throws in KeyOf, leaving the folder locked.
            unlocked[Normalize(path)] = (KeyOf(verifier, password), verifier.Names);
            files.Clear();
        }

        public Task EncryptAsync(string path, string password, string hint, bool encryptFiles, bool encryptNames, CancellationToken ct, IProgress<Progress> progress)
            => Task.Run(async () =>
            {
                var dir = Resolve(path).Entry as Directory ?? throw new InvalidFolderException(path);
                // A folder that already holds a key file is refused.
                if (ReadVerifier(dir) != null) throw new InvalidFolderException(path);
                var verifier = PasswordVerifier.Create(password, hint, encryptNames);
                var crypto = (KeyOf(verifier, password), encryptNames);
                // Only files directly in the folder are converted; subfolders and their files stay
                // as they are. With encryptFiles false, the folder still becomes encrypted and
                // only later files are stored encrypted.
                var plain = encryptFiles ? cloud.GetChildren(dir).OfType<File>().ToList() : [];
                for (int i = 0; i < plain.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var content = new MemoryStream();
                    await cloud.GetFileContentAsync(plain[i], content, ct).ConfigureAwait(false);
                    var stored = new MemoryStream(Cipher.Encrypt(crypto.Item1, content.ToArray()));
                    await cloud.NewFileAsync(dir, StoredName(plain[i].GetName(), crypto), stored, ct).ConfigureAwait(false);
                    // Each plain file is removed only after its encrypted copy is uploaded.
                    cloud.Remove(plain[i]);
                    progress?.Report(new Progress(i + 1, plain.Count));
                }
                // The key file comes last. A cancel or failure before it leaves no key file, so
                // the folder does not count as encrypted, while files already done keep their
                // encrypted names.
                await cloud.NewFileAsync(dir, KEY_FILE, new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(verifier)), ct).ConfigureAwait(false);
                unlocked[Normalize(path)] = crypto;
                files.Clear();
            }, ct);

        public Task DecryptAsync(string path, string password, CancellationToken ct, IProgress<Progress> progress)
            => Task.Run(async () =>
            {
                var (dir, verifier) = EncryptedFolder(path);
                var folder = Normalize(path);
                var key = KeyOf(verifier, password);
                // The key is stored first so Show can give the plain names used for the copies.
                unlocked[folder] = (key, verifier.Names);
                var children = cloud.GetChildren(dir).ToList();
                var shown = Show(children, folder).ToList();
                // Only files whose names count as encrypted, the ones Show decrypts, are
                // converted.
                var stored = children.OfType<File>().Where(f => f.name.IsEncrypted() == true).ToList();
                for (int i = 0; i < stored.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var content = new MemoryStream();
                    await cloud.GetFileContentAsync(stored[i], content, ct).ConfigureAwait(false);
                    // The plain name is found by matching the stored file's Id against the shown
                    // list.
                    var name = shown.First(e => e.Id == stored[i].Id).GetName();
                    var plain = new MemoryStream(Cipher.Decrypt(key, content.ToArray()));
                    await cloud.NewFileAsync(dir, name, plain, ct).ConfigureAwait(false);
                    cloud.Remove(stored[i]);
                    progress?.Report(new Progress(i + 1, stored.Count));
                }
                // The key file and unlocked entry are removed last. A cancel or failure before
                // here leaves the folder encrypted and unlocked, with some files already plain.
                cloud.Remove(children.First(c => c.GetName() == KEY_FILE));
                unlocked.TryRemove(folder, out _);
                files.Clear();
            }, ct);
    }
}
