/*
 * Wraps a native activation library through P/Invoke. The constructor loads the library via the
 * base class, creates a native activator object and initializes it. The typed properties forward
 * each read to an exported function with that handle, and Dispose destroys the object before the
 * base class frees the module. Status and activation results are plain strings that callers
 * compare with the APE_ constants. The string-valued properties and the activation methods are
 * left to a subclass. A value under a per-user registry key holds the reminder opt-out flag.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace CloudMounter.Utils
{
    public abstract class Activator : global::Activator.CDLL
    {
        /// <summary>
        /// These exact strings are matched by value against what the native library returns, in
        /// ProcessActivationResult's switch and in LicenseUpdater's status checks. Their text has
        /// to stay identical to the library's codes.
        /// </summary>
        public const string APE_OK = "0";
        public const string APE_ALREADY = "ALREADY_ACTIVATED";
        public const string APE_DEMO_IS_OVER = "DEMO_IS_OVER";
        public const string APE_MAX_HIDS = "NO_AVAILABLE_ACTIVATIONS";
        public const string APE_KEY_BANNED = "KEY_BANNED";
        public const string APE_BAD_KEY = "CANT_FIND_KEY_CODE";
        public const string APE_BAD_REQ_NOHID = "NO_REQUEST_HID";
        public const string APE_BAD_REQ_NOKEY = "NO_REQUEST_KEY_CODE";
        public const string APE_BAD_REQ_NOPID = "NO_REQUEST_PRODUCT_ID";
        public const string APE_BAD_REQ_NOVER = "NO_REQUEST_PRODUCT_VERSION";
        public const string APE_UNK_PRODUCT = "UNKNOWN_PRODUCT";
        public const string APE_UNK_VERSION = "KEY_NOT_FOR_THIS_VERSION";
        public const string APE_UNK_LICENSE = "UNKNOWN_LICENSE";
        public const string APE_SRV_ERR_SAVE = "CANT_SAVE_ACTIVATION_RECORD";
        public const string APE_SRV_ERR_UPD = "CANT_UPDATE_ACTIVATION_RECORD";
        public const string APE_STARTING = "+STARTING";
        public const string APE_WRONG_HID = "+WRONG_HID";
        public const string APE_WRONG_PRODUCT_VERSION = "+WRONG_PRODUCT_VERSION";
        public const string APE_WRONG_OEM = "+WRONG_OEM";
        public const string APE_REACTIVATE = "+REACTIVATE";
        public const string APE_GRACE = "+GRACE";
        public const string APE_GRACE_EXPIRED = "+GRACE_EXPIRED";
        public const string APE_OFFLINE = "+OFFLINE";
        public const string APE_BAD_LOCALTIME = "+BADTIME";
        public const string APE_TIME_BACKWARD = "+BACKWARDTIME";
        public const string APE_CORRUPTED_DATA = "+CORRUPTED";
        public const string APE_OUTDATED = "+OUTDATED";
        public const string APE_CANNOT_SAVE_FILE = "+CANNOT_SAVE_DATA";
        /// <summary>
        /// LicenseUpdater passes these to ActivateOnline in place of a user's code, for demo
        /// activation and for reactivation.
        /// </summary>
        public const string AKEY_demo = "demo";
        public const string AKEY_reactivate = "reactivate";

        /// <summary>
        /// Used both as the DllImport name and as the name CDLL loads from its x64 or x32
        /// subfolder.
        /// </summary>
        protected const string DLL = "activator";
        private const string REGISTRY_ENTRY_NAME = "DontShowAgainReminder";
        /// <summary>
        /// Created once in the constructor and passed to every native call on this object.
        /// </summary>
        protected readonly nuint handle;

        public abstract string NextReactivation { get; }
        public abstract string FirstActivation { get; }
        public abstract string ActivationDate { get; }
        public abstract string LicenseDescription { get; }
        public abstract string RegisteredUserName { get; }
        public abstract string HID { get; }
        public abstract string LicenseStatus { get; }

        public abstract string ActivateOnline(string key);
        public abstract string ActivateOffline();
        public abstract string OfflineRequest(string key);

        [DllImport(DLL)]
        static extern nuint Activator_Create([MarshalAs(UnmanagedType.Bool)] bool oem);
        /// <summary>
        /// The base constructor runs first, so the library is loaded before Activator_Create is
        /// called. A zero handle throws, so no instance is left with an unusable handle.
        /// Activator_Init runs once, and only after creation has succeeded.
        /// </summary>
        protected Activator() : base(DLL)
        {
            handle = Activator_Create(false);
            if (handle == UIntPtr.Zero)
            {
                throw new NullReferenceException();
            }

            Activator_Init(handle);
        }

        [DllImport(DLL)]
        static extern void Activator_Destroy(nuint a);
        /// <summary>
        /// The native object is destroyed before base.Dispose frees the module loaded by CDLL.
        /// </summary>
        public override void Dispose()
        {
            Activator_Destroy(handle);
            base.Dispose();
        }

        /// <summary>
        /// A field initializer, so the key is created or opened during construction of each
        /// instance.
        /// </summary>
        private readonly RegistryKey reminderKey = Registry.CurrentUser.CreateSubKey(@"Software\CloudMounter");
        /// <summary>
        /// Stored as an integer 1 or 0. A missing value reads as 0, meaning false.
        /// </summary>
        public bool DontShowAgainReminder
        {
            set
            {
                reminderKey.SetValue(REGISTRY_ENTRY_NAME, Convert.ToInt32(value));
            }
            get
            {
                return Convert.ToBoolean(reminderKey.GetValue(REGISTRY_ENTRY_NAME, 0));
            }
        }

        /// <summary>
        /// True only when the license is not expired and the library reports it good to work.
        /// </summary>
        public bool IsPro => !IsExpired && IsGoodToWork;

        public int LicenseType => Activator_GetLicenseType(handle);
        [DllImport(DLL)]
        static extern int Activator_GetLicenseType(nuint a);
        public long NumberLimit => Activator_NumberLimit(handle);
        [DllImport(DLL)]
        static extern long Activator_NumberLimit(nuint a);
        /// <summary>
        /// The native function returns an int, which is widened to long here.
        /// </summary>
        public long DaysLimit => Activator_DaysLimit(handle);
        [DllImport(DLL)]
        static extern int Activator_DaysLimit(nuint a);
        public bool IsExpired => Activator_IsExpired(handle);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Activator_IsExpired(nuint a);
        public bool IsGoodToWork => Activator_IsGoodToWork(handle);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Activator_IsGoodToWork(nuint a);
        public bool IsTimeBackward => Activator_IsTimeBackward(handle);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Activator_IsTimeBackward(nuint a);
        public bool IsDemoKey => Activator_IsDemoKey(handle);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Activator_IsDemoKey(nuint a);
        public bool IsBadLocaltime => Activator_IsBadLocaltime(handle);
        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Activator_IsBadLocaltime(nuint a);

        [DllImport(DLL)]
        [return: MarshalAs(UnmanagedType.BStr)]
        static extern string Activator_NextReactivation(nuint a);

        [DllImport(DLL)]
        static extern void Activator_Init(nuint a);

        public void UpdateStatus()
        {
            Activator_UpdateStatus(handle);
        }

        [DllImport(DLL)]
        static extern void Activator_UpdateStatus(nuint a);

        /// <summary>
        /// The delegate is marshalled as a function pointer. The caller must keep it referenced
        /// until the native side calls it back, as LicenseUpdater does with its callback field.
        /// </summary>
        public void UpdateStatusAsync(Action callback)
        {
            Activator_UpdateStatusAsync(handle, callback);
        }

        [DllImport(DLL)]
        static extern void Activator_UpdateStatusAsync(nuint a, Action callback);

        [DllImport(DLL)]
        static extern int Activator_Install(nuint a);
    }

}
