/*
 * Creates the per-operation handle objects that the Dokan layer stores as file contexts, and
 * stamps each one with an id from a shared counter. A single ContextFactory holds that counter, so
 * every handle it makes gets a distinct id, and ids rise from 1. The context types differ only in
 * what they carry. Open, create and truncate contexts hold an IFile. A delete context holds a
 * cloud file. Directory contexts hold a cloud directory through Context<T>.Meta.
 */
using System.Threading;

using Cloud = CloudMounter.Cloud;

namespace CloudMounter.Mounter.Dokan
{
    internal class ContextFactory
    {
        private long _nextId;

        /// <summary>
        /// Interlocked.Increment gives concurrent callers distinct values, and because _nextId
        /// starts at 0 the first id handed out is 1.
        /// </summary>
        private long NextId => Interlocked.Increment(ref _nextId);

        public OpenFileContext OpenFile(IFile file) => new OpenFileContext(NextId, file);

        public CreateFileContext CreateFile(IFile file) => new CreateFileContext(NextId, file);

        public TruncateFileContext TruncateFile(IFile file) => new TruncateFileContext(NextId, file);

        public DeleteFileContext DeleteFile(Cloud.File cloudFile) => new DeleteFileContext(NextId, cloudFile);

        public OpenDirectoryContext OpenDirectory(Cloud.Directory directory) => new OpenDirectoryContext(NextId, directory);

        public CreateDirectoryContext CreateDirectory(Cloud.Directory directory) => new CreateDirectoryContext(NextId, directory);
    }

    internal abstract class Context : IContextHandle
    {
        protected Context(long id)
        {
            Id = id;
        }

        public long Id { get; }
    }

    /// <summary>
    /// Adds a typed payload to the id-only base, so the delete and directory contexts need no
    /// fields of their own.
    /// </summary>
    internal class Context<T> : Context
    {
        public Context(long id, T value) : base(id)
        {
            Meta = value;
        }

        public T Meta { get; }
    }

    internal class OpenFileContext : Context, IFileOpenHandle
    {
        public OpenFileContext(long id, IFile cachedFile) : base(id)
        {
            CachedFile = cachedFile;
        }

        public IFile CachedFile { get; }

        /// <summary>
        /// Orders handles by id alone, so two handles to the same file still compare as different.
        /// Null or any other non-handle object throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj) =>
            obj is IFileOpenHandle handle
                ? Id.CompareTo(handle.Id)
                : throw new System.ArgumentException("Object is not a IFileOpenHandle");
    }

    internal class CreateFileContext : OpenFileContext
    {
        public CreateFileContext(long id, IFile cachedFile) : base(id, cachedFile) { }
    }

    internal class TruncateFileContext : OpenFileContext
    {
        public TruncateFileContext(long id, IFile cachedFile) : base(id, cachedFile) { }
    }

    internal class DeleteFileContext : Context<Cloud.File>
    {
        public DeleteFileContext(long id, Cloud.File file) : base(id, file) { }
    }

    internal class OpenDirectoryContext : Context<Cloud.Directory>
    {
        public OpenDirectoryContext(long id, Cloud.Directory directory) : base(id, directory) { }
    }

    internal class CreateDirectoryContext : Context<Cloud.Directory>
    {
        public CreateDirectoryContext(long id, Cloud.Directory directory) : base(id, directory) { }
    }
}
