/*
 * Hands out the per-handle context objects for opened, created, truncated and deleted files and
 * for opened or created directories. Every context gets its id from one shared counter, so ids
 * from a single factory never repeat, whatever the context kind.
 */
using System.Threading;
using CloudMounter.Cloud;

namespace CloudMounter.Mounter.Dokan.Context;

internal class ContextFactory
{
    private long _nextId;
    /// <summary>
    /// Interlocked.Increment keeps ids distinct when several threads open handles at once. The
    /// counter starts at 0, so the first id issued is 1.
    /// </summary>
    private long NextId => Interlocked.Increment(ref _nextId);
    public OpenFileContext OpenFile(IFile file) => new OpenFileContext(NextId, file);

    public CreateFileContext CreateFile(IFile file) => new CreateFileContext(NextId, file);

    public TruncateFileContext TruncateFile(IFile file) => new TruncateFileContext(NextId, file);

    public DeleteFileContext DeleteFile(File cloudFile) => new DeleteFileContext(NextId, cloudFile);

    public OpenDirectoryContext OpenDirectory(Directory directory) => new OpenDirectoryContext(NextId, directory);

    public CreateDirectoryContext CreateDirectory(Directory directory) => new CreateDirectoryContext(NextId, directory);
}
