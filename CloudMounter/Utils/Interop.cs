/*
 * Imports shlwapi's StrFormatByteSizeW, which writes the size text into the caller's buffer of
 * bufferSize characters and returns a pointer to it, or zero on failure.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CloudMounter.Utils
{
    /// <summary>
    /// The shell's size text ("1.5 KB"), as Explorer shows it.
    /// </summary>
    internal static class Interop
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "StrFormatByteSizeW")]
        public static extern nint StrFormatByteSize(long size, StringBuilder buffer, int bufferSize);

        /// <summary>
        /// Both overloads pass the same 64 bits to the native call.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "StrFormatByteSizeW")]
        public static extern nint StrFormatByteSize(ulong size, StringBuilder buffer, int bufferSize);
    }
}
