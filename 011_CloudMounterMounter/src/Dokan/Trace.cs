using DokanNet;
using System.Runtime.CompilerServices;

namespace CloudMounter.Mounter.Dokan {
    class Trace : Trace<NtStatus> {
        /// <summary>
        /// When no method is passed, the compiler fills in the calling member's name.
        /// </summary>
        public Trace(IDokanFileInfo info, NtStatus status, [CallerMemberName] string method = "") : base(new FileInfo(info), status, method) { }
    }
}
