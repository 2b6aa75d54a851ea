/*
 * Tells whether an OperatingSystem value reports Windows NT version 6.1, the version number
 * Windows 7 reports.
 */
using System;

namespace CloudMounter.Utils
{
    public static class OperatingSystem_Extension
    {
        public static bool IsWindows7(this OperatingSystem os)
        {
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1;
        }
    }
}
