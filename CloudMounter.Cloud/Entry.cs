using System;
using System.IO;

namespace CloudMounter.Cloud;

/// <summary>
/// A file or folder of a cloud, known by the cloud's own id; the name is kept split into its base
/// name and its last extension.
/// </summary>
public abstract class Entry
{
    public sealed class Name
    {
        public readonly string name;
        public readonly string ext;

        public Name(string name, string ext)
        {
            this.name = name;
            this.ext = ext;
        }

        public Name(string fullName) : this(Path.GetFileNameWithoutExtension(fullName), Path.GetExtension(fullName)) { }

        public override string ToString() => name + ext;
    }

    public string Id { get; }
    public readonly Name name;
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }

    protected Entry(string id, Name name)
    {
        Id = id;
        this.name = name;
    }

    public string GetName() => name.ToString();

    public virtual long GetFileSize() => 0;

    public virtual bool IsReadOnly() => false;

    /// <summary>
    /// Entries of the same kind with the same Id stand for the same item, as the delta of
    /// changes counts them.
    /// </summary>
    public override bool Equals(object? obj) => obj is Entry e && e.GetType() == GetType() && e.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();
}

public class File : Entry
{
    public long Size { get; private set; }

    public File(string id, Name name, long size) : base(id, name) => Size = size;

    public File(string id, string name, long size) : this(id, new Name(name), size) { }

    public override long GetFileSize() => Size;

    public virtual void SetFileSize(long newSize) => Size = newSize;
}

public class Directory : Entry
{
    public Directory(string id, string name) : base(id, new Name(name, "")) { }
}

/// <summary>
/// A folder that others shared with the user; it is shown read-only.
/// </summary>
public class SharedDirectory : Directory
{
    public SharedDirectory(string id, string name) : base(id, name) { }
}

public sealed class DriveInfo
{
    public long? UsedBytes { get; set; }
    public long FreeBytes { get; set; }
    public long TotalBytes { get; set; }

    public DriveInfo() { }

    public DriveInfo(long? usedBytes, long freeBytes, long totalBytes)
    {
        UsedBytes = usedBytes;
        FreeBytes = freeBytes;
        TotalBytes = totalBytes;
    }
}
