/*
 * Wraps Dokan's IDokanFileInfo as the IFileInfo used by shared code. The per-handle Context passes
 * straight through to the wrapped info, and ToLogString packs its flags into one short line.
 */
using System;
using System.Runtime.CompilerServices;
using DokanNet;

namespace CloudMounter.Mounter.Dokan2041;

public readonly struct FileInfo(IDokanFileInfo info) : IFileInfo
{
    public object Context
    {
        get => info.Context;
        set => info.Context = value;
    }

    public string ToLogString()
    {
        string separator = "";
        // With the empty separator, the parts run together: one letter or dot per flag, then the
        // context's identity hash as 8 hex digits, then the process id right-aligned to 5
        // characters.
        Span<string> parts = [
            info.DeleteOnClose ? "X" : ".",
            info.IsDirectory ? "D" : "F",
            info.NoCache ? "c" : ".",
            info.PagingIo ? "P" : ".",
            info.SynchronousIo ? "S" : ".",
            info.WriteToEndOfFile ? " W" : ".",
            RuntimeHelpers.GetHashCode(info.Context).ToString("x8"),
            info.ProcessId.ToString().PadLeft(5)
        ];
        return string.Join(separator, parts);
    }
}
