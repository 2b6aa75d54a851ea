/*
 * Renders a FileShare mask as three fixed positions R, W and D, with '-' for each flag that is
 * clear. For example, Read|Delete gives "R-D".
 */
using System.IO;

namespace CloudMounter.Mounter.Dokan2041
{
    internal static class FileShare_ToShortString
    {
        public static string ToShortString(this FileShare share)
        {
            return ToLetter(share, FileShare.Read, "R") + ToLetter(share, FileShare.Write, "W") + ToLetter(share, FileShare.Delete, "D");
        }

        private static string ToLetter(this FileShare share, FileShare flag, string letter) => share.HasFlag(flag) ? letter : "-";
    }
}
