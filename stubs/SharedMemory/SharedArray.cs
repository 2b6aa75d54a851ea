// Stand-in for the SharedMemory library's SharedArray<T> (not served by any registry here): only
// the members that the model and the shell extension call. The array is shared between
// processes of this machine through a memory-mapped file named after the array in the temp folder;
// its first four bytes hold the length.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace SharedMemory
{
    public sealed class SharedArray<T> : IDisposable where T : struct
    {
        private static readonly int elementSize = Marshal.SizeOf(typeof(T));
        private readonly MemoryMappedFile file;
        private readonly MemoryMappedViewAccessor view;

        /// <summary>Creates the array, or takes over the one of that name.</summary>
        public SharedArray(string name, int length)
        {
            var stream = Open(name, FileMode.OpenOrCreate);
            // Mono maps no more than the file holds, so the file is grown first.
            stream.SetLength(Math.Max(stream.Length, 4 + (long)length * elementSize));
            file = Map(stream, stream.Length);
            view = file.CreateViewAccessor();
            view.Write(0, length);
        }

        /// <summary>Opens an array that another process created; FileNotFoundException when there is none.</summary>
        public SharedArray(string name)
        {
            file = Map(Open(name, FileMode.Open), 0);
            view = file.CreateViewAccessor();
        }

        private int Length => view.ReadInt32(0);

        public T this[int index]
        {
            get { view.Read(Offset(index), out T value); return value; }
            set { var item = value; view.Write(Offset(index), ref item); }
        }

        private long Offset(int index)
            => index >= 0 && index < Length ? 4 + (long)index * elementSize : throw new ArgumentOutOfRangeException(nameof(index));

        private static FileStream Open(string name, FileMode mode)
            => new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_')), mode, FileAccess.ReadWrite, FileShare.ReadWrite);

        private static MemoryMappedFile Map(FileStream stream, long capacity) =>
#if NETFRAMEWORK
            MemoryMappedFile.CreateFromFile(stream, null, capacity, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
#else
            MemoryMappedFile.CreateFromFile(stream, null, capacity, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
#endif

        public void Close() => Dispose();

        public void Dispose()
        {
            view.Dispose();
            file.Dispose();
        }
    }
}
