/*
 * Trace shortcut that wraps raw Dokan file info and records the calling member's name
 * automatically.
 */
using System.Runtime.CompilerServices;
using DokanNet;

namespace CloudMounter.Mounter.Dokan2041;

internal class Trace(IDokanFileInfo info, NtStatus status, [CallerMemberName] string method = "")
    : Trace<NtStatus>(new FileInfo(info), status, method);
