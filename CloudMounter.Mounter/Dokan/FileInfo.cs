/*
 * Wraps a Dokan file-info handle as IFileInfo, passing Context straight through and turning its
 * state into a short fixed-order log tag.
 */
using DokanNet;
using System.Runtime.CompilerServices;

namespace CloudMounter.Mounter.Dokan {
    public partial struct FileInfo : IFileInfo {
        private readonly IDokanFileInfo info;

        public FileInfo(IDokanFileInfo info) => this.info = info;

        public object Context { get => info.Context; set => info.Context = value;  }

        public string ToLogString() {
            string[] flags = [
                info.DeletePending ? "X" : ".",
                info.IsDirectory ? "D" : "F",
                info.NoCache ? "c" : ".",
                info.PagingIo ? "P" : ".",
                info.SynchronousIo ? "S" : ".",
                info.WriteToEndOfFile ? " W" : ".",
                RuntimeHelpers.GetHashCode(info.Context).ToString("x8"),
                info.ProcessId.ToString().PadLeft(5),
            ];
            // Pieces join with no separator; the context's identity hash tells open handles apart,
            // and a null context prints 00000000.
            return string.Join("", flags);
        }
    }
}
