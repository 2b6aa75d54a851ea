/*
 * Wraps Dokan's per-call file info so that its context can be read and set, and its flags can be
 * logged. It also binds the generic trace to NtStatus, with the calling method's name filled in.
 */
using DokanNet;
using System.Runtime.CompilerServices;

namespace CloudMounter.Mounter.Dokan
{
    /* Special types for specifying Dokan add-ons */

    public struct FileInfo : IFileInfo
    {
        public readonly IDokanFileInfo info;

        public FileInfo(IDokanFileInfo info)
        {
            this.info = info;
        }

		public object Context {
            get => info.Context;
            set => info.Context = value;
        }

        /// <summary>
        /// Each flag adds one character, except a set WriteToEndOfFile, which adds " W". After the
        /// flags come the context's identity hash as eight hex digits and the process id padded to
        /// five characters.
        /// </summary>
        public string ToLogString() => string.Join("",
            info.DeleteOnClose ? "X" : ".",
            info.IsDirectory ? "D" : "F",
            info.NoCache ? "c" : ".",
            info.PagingIo ? "P" : ".",
            info.SynchronousIo ? "S" : ".",
            info.WriteToEndOfFile ? " W" : ".",
            RuntimeHelpers.GetHashCode(info.Context).ToString("x8"),
            info.ProcessId.ToString().PadLeft(5)
        );
    }

    internal class Trace : Mounter.Trace<NtStatus>
    {
        public Trace(IDokanFileInfo info, NtStatus status, [CallerMemberName] string method = "") : base(new FileInfo(info), status, method)
        {
        }
    }
}
