/*
 * Converts a cloud entry into the FileInformation record that Dokan returns for a file or
 * directory. It maps read-only state, entry kind, size and timestamps.
 */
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
        public static FileInformation ToFileInformation(this Entry entry, long size)
        {
            // DateTime.Today is midnight of the current day, so any missing timestamp shows as the
            // start of today rather than the current time.
            var now = DateTime.Today;
            var attributes = FileAttributes.None;
            // Shared directories are reported as read-only even when IsReadOnly returns false.
            if (entry.IsReadOnly() || entry is SharedDirectory) attributes |= FileAttributes.ReadOnly;
            attributes |= entry switch {
                Directory _ => FileAttributes.Directory,
                File _      => FileAttributes.NotContentIndexed,
                _           => FileAttributes.None
            };
            return new FileInformation {
                FileName = entry.GetName(),
                Length = size != 0 ? size : entry.GetFileSize(),
                Attributes = attributes,
                CreationTime = entry.Created ?? now,
                LastWriteTime = entry.Modified ?? now,
                LastAccessTime = entry.Modified ?? now
            };
        }
    }
}
