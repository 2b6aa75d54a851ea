/*
 * Checks the installed Dokan setup before mounting. IsLegacy reads the kernel driver file's
 * version and reports whether it is below a fixed threshold. EnsureLibraryLoadable confirms the
 * user-mode library can be loaded and logs the path it was loaded from. Failures in either check
 * surface as MountException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CloudMounter.Mounter;
using log4net;
using Microsoft.Win32;

namespace CloudMounter.Mounter
{
    internal static class DokanDriver
    {
        private const string LibraryName = "dokan2.dll";
        private static readonly Version MinModern = new Version(2, 3, 0, 1000);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int GetModuleFileName(IntPtr hModule, System.Text.StringBuilder lpFilename, int nSize);

        public static bool IsLegacy()
        {
            var sysDir = Environment.SystemDirectory;
            // The driver file has the library's base name with a .sys extension, in the drivers
            // folder under the system directory. If the file is missing, this is reported as an
            // invalid configuration.
            var path = Path.Combine(sysDir, "drivers", LibraryName.Replace(".dll", ".sys"));
            if (!File.Exists(path))
            {
                throw new MountException(MountError.MountFailedInvalidConfiguration, "Dokan driver not found");
            }

            try
            {
                var fileInfo = FileVersionInfo.GetVersionInfo(path);
                var driverVersion = new Version(
                    fileInfo.FileMajorPart,
                    fileInfo.FileMinorPart,
                    fileInfo.FileBuildPart,
                    fileInfo.FilePrivatePart
                );
                return driverVersion < MinModern;
            }
            catch (Exception e)
            {
                // Any failure while reading the version is rethrown as MountException, with the
                // original error kept as the inner exception.
                throw new MountException(e.Message, e);
            }
        }

        public static void EnsureLibraryLoadable(Assembly assembly)
        {
            // The library is resolved using the given assembly's probing rules. The returned
            // handle is used only to find the loaded file's path for the log.
            if (!NativeLibrary.TryLoad(LibraryName, assembly, null, out var handle))
            {
                throw new MountException("Cannot load " + LibraryName);
            }

            LogManager.GetLogger("").InfoFormat("Using {0} from '{1}'", LibraryName, GetModulePath(handle));
        }

        private static string GetModulePath(IntPtr module)
        {
            const int capacity = 1024;

            var path = new System.Text.StringBuilder(capacity);
            var length = GetModuleFileName(module, path, path.Capacity);

            // GetModuleFileName returns 0 on failure, and in that case the log shows "<unknown>"
            // instead of a path.
            return length > 0 ? path.ToString() : "<unknown>";
        }
    }
}
