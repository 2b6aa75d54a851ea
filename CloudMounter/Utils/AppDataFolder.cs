using System;
using System.IO;

namespace CloudMounter.Utils
{
    /// <summary>
    /// The program's folders: its data in the user's local application data, and its temporary
    /// files.
    /// </summary>
    public static class AppDataFolder
    {
        public static string Local
            => System.IO.Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudMounter")).FullName;

        public static void DeleteUploadCache() => Delete(Path.Combine(Local, "upload"));

        public static void DeleteTempFolders() => Delete(Path.Combine(Path.GetTempPath(), "CloudMounter"));

        private static void Delete(string folder)
        {
            if (System.IO.Directory.Exists(folder))
                System.IO.Directory.Delete(folder, true);
        }
    }
}
