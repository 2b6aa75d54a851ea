using System;
using System.IO;
using DokanNet;
using CloudMounter.Cloud;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;

namespace CloudMounter.Mounter.Dokan2041
{
    internal static class Entry_ToFileInformation
    {
        public static FileInformation ToFileInformation(this Entry info, long size)
        {
            // Missing timestamps fall back to midnight today, not the current time.
            var now = DateTime.Today;
            var attributes = FileAttributes.None;
            // Shared directories are shown read-only even when the entry itself is not marked
            // read-only.
            if (info.IsReadOnly() || info is SharedDirectory) attributes |= FileAttributes.ReadOnly;
            attributes |= info switch {
                Directory _ => FileAttributes.Directory,
                File _      => FileAttributes.NotContentIndexed,
                _           => FileAttributes.None
            };
            return new FileInformation {
                FileName = info.GetName(),
                Length = size != 0 ? size : info.GetFileSize(),
                Attributes = attributes,
                CreationTime = info.Created ?? now,
                LastWriteTime = info.Modified ?? now,
                LastAccessTime = info.Modified ?? now
            };
        }
    }
}
