/*
 * Defines the handle objects kept for each open file or directory. A base class carries the id, a
 * generic form carries one cloud object as Meta, and file-open contexts hold a cached file that
 * can be replaced. Create and truncate contexts reuse the open-file shape, so any code that
 * accepts OpenFileContext also accepts them.
 */
using System;
using CloudMounter.Cloud;

namespace CloudMounter.Mounter.Dokan.Context;

internal abstract class Context(long id) : IContextHandle
{
    public long Id { get; } = id;
}

internal class Context<T>(long id, T value) : Context(id)
{
    public T Meta { get; } = value;
}

internal class OpenFileContext(long id, IFile cachedFile) : Context(id), IFileOpenHandle
{
    public IFile CachedFile { get; set; } = cachedFile;

    public int CompareTo(object? obj)
    {
        // Handles are ordered by id alone. Comparing with anything that is not an IFileOpenHandle,
        // null included, throws ArgumentException.
        return obj is IFileOpenHandle handle ? Id.CompareTo(handle.Id) : throw new ArgumentException("Object is not a IFileOpenHandle");
    }
}

internal class CreateFileContext(long id, IFile cachedFile) : OpenFileContext(id, cachedFile);

internal class TruncateFileContext(long id, IFile cachedFile) : OpenFileContext(id, cachedFile);

internal class DeleteFileContext(long id, File file) : Context<File>(id, file);

internal class OpenDirectoryContext(long id, Directory directory) : Context<Directory>(id, directory);

internal class CreateDirectoryContext(long id, Directory directory) : Context<Directory>(id, directory);
