/*
 * Shows a native online document as a read-only Internet shortcut file whose text opens the
 * document by id. Its reported size is the length of that text, and reading its content writes the
 * same text again.
 */
using System.IO;
namespace CloudMounter.Cloud.GDrive
{
    internal sealed class GoogleDocFile : File
	{
        /// <summary>
        /// The display name gets a ".{kind}.url" suffix, e.g. kind "document" turns "Plan" into
        /// "Plan.document.url".
        /// </summary>
        public GoogleDocFile(string id, string name, string kind) : base(id, new Entry.Name(name, $".{kind}.url"), WriteUrlFile(new MemoryStream(), id))
        {
        }

        public override void SetFileSize(long newSize)
        {
            throw new System.InvalidOperationException();
        }

        public override bool IsReadOnly()
        {
            return true;
        }

        public void WriteUrlFile(Stream urlFileStream)
        {
            WriteUrlFile(urlFileStream, Id);
        }

        static private long WriteUrlFile(Stream urlFileStream, string docId)
        {            
            var urlFile = new StreamWriter(urlFileStream);
            urlFile.WriteLine("[InternetShortcut]");
            urlFile.WriteLine($"URL=https://docs.google.com/open?id={docId}");
            urlFile.WriteLine("IconIndex=0");
            urlFile.WriteLine($"IconFile={typeof(Connection).Assembly.Location}");
            urlFile.Flush();
            return urlFileStream.Length;
        }
	}
}
