using System;
using DokanNet;
using CloudMounter.Mounter.Crypto;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// Asked by the mount for what only the user can give, and told when a drive is up and
    /// of its transfers.
    /// </summary>
    public interface IUserNotifier
    {
        void Mounted(DokanInstance instance);

        /// <summary>
        /// The overlay that a drive path ("\Docs\a.txt", or "\Docs\" for a folder) shows: upload
        /// or download while it runs, error after a failed upload; null for none.
        /// </summary>
        void SetEntryStatus(string path, Verbs.IconOverlay? status);

        /// <summary>
        /// One more upload runs (1), or one has ended (-1).
        /// </summary>
        void CountUploads(int change);
    }

    public interface IMountedDrive
    {
        void Unmount();
        IFolderAPI CryptoApi { get; }
        System.Threading.Tasks.Task Task { get; }
    }

    /// <summary>
    /// Status codes of <see cref="MountException"/>.
    /// </summary>
    public static class MountError
    {
        public const int MountFailedInvalidConfiguration = 1;
    }

    public enum FileCreateState { New, Retry }

    /// <summary>
    /// File-system errors that the drive raises and Operations turns into status codes.
    /// </summary>
    public class OpException : Exception
    {
        public OpException(string message) : base(message) { }

        public class IOTimeout(string path) : OpException(path);
        public class DirectoryNotEmpty(string path) : OpException(path);
        public class FileExists(string path) : OpException(path);
        [Obsolete("Use Error.NotFound")]
        public class FileNotFound(string path) : OpException(path);
        public class NotImplemented(string path) : OpException(path);
        public class PathNotFound(string path) : OpException(path);
        public class AccessDenied(string path) : OpException(path);
    }

    public static class Exception_ToFullString
    {
        /// <summary>
        /// Type, message and stack of the exception and of all its inner ones.
        /// </summary>
        public static string ToFullString(this Exception e) => e.ToString();
    }
}
