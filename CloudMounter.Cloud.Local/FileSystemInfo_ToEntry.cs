/*
 * Converts between System.IO info objects and the tool's File and Directory entries in both
 * directions, with the full path as the entry Id.
 */
using System;

namespace CloudMounter.Cloud.Local
{
    /// <summary>
    /// A file of the folder, read-only while its attribute says so.
    /// </summary>
    internal sealed class LocalFile(string id, string name, long size, bool readOnly) : File(id, name, size)
    {
        public override bool IsReadOnly() => readOnly;
    }

    internal static class FileSystemInfo_ToEntry
    {
        /// <summary>
        /// Any FileSystemInfo that is neither a FileInfo nor a DirectoryInfo throws
        /// ArgumentException.
        /// </summary>
        internal static Entry ToEntry(this System.IO.FileSystemInfo @this) => @this switch
        {
            System.IO.FileInfo file => file.ToFile(),
            System.IO.DirectoryInfo dir => dir.ToDirectory(),
            _ => throw new ArgumentException()
        };


        /// <summary>
        /// Reading Length throws FileNotFoundException if the file is missing; the timestamps are
        /// local time, not UTC.
        /// </summary>
        internal static File ToFile(this System.IO.FileInfo @this) => new LocalFile(
            id: @this.FullName,
            name: @this.Name,
            size: @this.Length,
            readOnly: @this.IsReadOnly
        )
        {
            Created = @this.CreationTime,
            Modified = @this.LastWriteTime
        };

        internal static Directory ToDirectory(this System.IO.DirectoryInfo @this) => new(
            id: @this.FullName,
            name: @this.Name
        )
        {
            Created = @this.CreationTime,
            Modified = @this.LastWriteTime
        };

        /// <summary>
        /// Dispatches to the typed overloads below; any other Entry subtype throws
        /// ArgumentException.
        /// </summary>
        internal static System.IO.FileSystemInfo ToInfo(this Entry @this) => @this switch
        {
            File file => file.ToInfo(),
            Directory dir => dir.ToInfo(),
            _ => throw new ArgumentException()
        };

        internal static System.IO.FileInfo ToInfo(this File file) => new System.IO.FileInfo(file.Id);
        internal static System.IO.DirectoryInfo ToInfo(this Directory dir) => new System.IO.DirectoryInfo(dir.Id);
    }
}
