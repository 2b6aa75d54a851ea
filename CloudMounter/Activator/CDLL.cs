/*
 * Loads a native library chosen by process bitness when the object is built on Windows NT, and
 * frees that module on Dispose. A subclass passes only the base name, so "activator" in a 64-bit
 * process loads x64/activator.dll; on other platforms the handle stays zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Activator
{
    public class CDLL : System.IDisposable
    {
        readonly nint dll;

        [DllImport("kernel32.dll")]
        static extern nint LoadLibrary(string dllToLoad);

        protected CDLL(string dllName)
        {
            string arch = Environment.Is64BitProcess ? "x64" : "x32";
            if(Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                dll = LoadLibrary(arch + '/' + dllName + ".dll");
            }
        }

        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(nint hModule);

        public virtual void Dispose()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                FreeLibrary(dll);
            }
        }
    }

}
