using System;
using System.Runtime.InteropServices;

namespace CloudMounter.Ui.Activator
{
    /// <summary>
    /// The program's licence, over the native activator library; one instance for the process.
    /// </summary>
    public sealed class Activator : CloudMounter.Utils.Activator
    {
        private static readonly Lazy<Activator> instance = new Lazy<Activator>(() => new Activator());
        public static Activator Instance => instance.Value;

        public override string NextReactivation => Activator_NextReactivation(handle);
        public override string FirstActivation => Activator_FirstActivation(handle);
        public override string ActivationDate => Activator_ActivationDate(handle);
        public override string LicenseDescription => Activator_LicenseDescription(handle);
        public override string RegisteredUserName => Activator_RegisteredUserName(handle);
        public override string HID => Activator_HID(handle);
        public override string LicenseStatus => Activator_LicenseStatus(handle);

        public override string ActivateOnline(string key) => Activator_ActivateOnline(handle, key);
        public override string ActivateOffline() => Activator_ActivateOffline(handle);
        public override string OfflineRequest(string key) => Activator_OfflineRequest(handle, key);

        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_NextReactivation(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_FirstActivation(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_ActivationDate(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_LicenseDescription(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_RegisteredUserName(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_HID(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_LicenseStatus(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_ActivateOnline(nuint a, [MarshalAs(UnmanagedType.BStr)] string key);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_ActivateOffline(nuint a);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_OfflineRequest(nuint a, [MarshalAs(UnmanagedType.BStr)] string key);
    }
}
