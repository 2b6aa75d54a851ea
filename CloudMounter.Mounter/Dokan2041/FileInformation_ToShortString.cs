/*
 * Formats directory-listing entries for logs. A single entry prints as name, size and attributes,
 * and a sequence prints as a prefixed, bracketed, space-separated list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DokanNet;

namespace CloudMounter.Mounter.Dokan2041;

internal static class FileInformation_ToShortString
{
    extension(FileInformation info)
    {
        public string ToShortString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(info.FileName);
            sb.Append(':');
            // NotContentIndexed is masked out of the printed attributes, so files print without
            // that flag.
            var attributes = info.Attributes & ~FileAttributes.NotContentIndexed;
            // Directories print no size. For example, a directory gives "docs:Directory", while a
            // 42-byte read-only file gives "a.txt:42:ReadOnly".
            if (!attributes.HasFlag(FileAttributes.Directory))
            {
                sb.Append(info.Length);
                sb.Append(':');
            }
            sb.Append(attributes);
            return sb.ToString();
        }
    }

    extension(IEnumerable<FileInformation> files)
    {
        public string ToShortString(string prefix)
        {
            return $@"{prefix}[{string.Join(" ", files.Select(c => c.ToShortString()))}]";
        }
    }
}
