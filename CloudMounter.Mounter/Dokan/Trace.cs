/*
 * Lets Dokan callbacks open an NtStatus trace from raw file info, wrapped as FileInfo and tagged
 * with the calling member's name.
 */
using DokanNet;
using System.Runtime.CompilerServices;

namespace CloudMounter.Mounter.Dokan {
    class Trace : Trace<NtStatus> {
        public Trace(IDokanFileInfo info, [CallerMemberName] string method = "") : base(new FileInfo(info), method) { }

        public Trace(IDokanFileInfo info, NtStatus status, [CallerMemberName] string method = "") : base(new FileInfo(info), status, method) { }
    }
}
