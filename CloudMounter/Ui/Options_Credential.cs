/*
 * Keeps a drive's secrets as files, one for each secret, in a folder whose name is a hash of the
 * drive's ConnectionId. Each file holds the user and password joined by a newline, encrypted with
 * DPAPI for the current Windows user. The account uses the fixed name "account", and each
 * encrypted folder uses a hash of its path, so no file name shows a path or id. A missing file
 * reads as null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CloudMounter.Mounter;
using CloudMounter.Utils;

namespace CloudMounter.Ui
{
    /// <summary>
    /// The secrets of a drive, kept out of drives.json: its account's user and password, and the
    /// saved passwords of its encrypted folders. Each is a file of the drive's folder under
    /// credentials, protected for the current Windows user.
    /// </summary>
    public static class Options_Credential
    {
        private const string ACCOUNT = "account";

        /// <summary>
        /// SHA-256 of the UTF-8 text, in hex, always gives 64 characters that are valid in a file
        /// name, whatever the text held.
        /// </summary>
        private static string Name(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        private static string FolderOf(Options options)
            => Path.Combine(AppDataFolder.Local, "credentials", Name(options.CloudOptions.ConnectionId));

        private static void Write(Options options, string name, string user, string password)
        {
            var folder = System.IO.Directory.CreateDirectory(FolderOf(options)).FullName;
            // A null user becomes an empty string here. Read splits at the first newline only, so
            // user "bob" with password "a\nb" reads back as "bob" and "a\nb", but a user holding a
            // newline would not.
            var data = Encoding.UTF8.GetBytes(user + "\n" + password);
            File.WriteAllBytes(Path.Combine(folder, name), ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        private static string[] Read(Options options, string name)
        {
            var file = Path.Combine(FolderOf(options), name);
            if (!File.Exists(file))
                return null;
            // Unprotect throws a CryptographicException when the file was protected for another
            // Windows user.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data).Split('\n', 2);
        }

        private static void Delete(Options options, string name) => File.Delete(Path.Combine(FolderOf(options), name));

        /// <summary>
        /// A password that is not there (cleared, or never given) leaves no saved one behind.
        /// </summary>
        public static void SaveCredential(this Options options)
        {
            var cloud = options.CloudOptions;
            // Only null removes the file; an empty password is written like any other.
            if (cloud.CredentialPassword == null)
                RemoveCredential(options);
            else
                Write(options, ACCOUNT, cloud.CredentialUser, cloud.CredentialPassword);
        }

        public static void LoadCredential(this Options options)
        {
            // Without a file, the options keep the user and password they already had.
            if (Read(options, ACCOUNT) is { } credential)
            {
                options.CloudOptions.CredentialUser = credential[0];
                options.CloudOptions.CredentialPassword = credential[1];
            }
        }

        public static void RemoveCredential(this Options options)
        {
            // File.Delete throws when the folder is missing (though not when only the file is),
            // hence the folder check.
            if (System.IO.Directory.Exists(FolderOf(options)))
                Delete(options, ACCOUNT);
        }

        public static void SaveEncryptCredential(this Options options, string path, string user, string password)
            => Write(options, Name(path), user, password);

        /// <summary>
        /// Only the password part is returned; the user written with it is ignored.
        /// </summary>
        public static string GetEncryptPassword(this Options options, string path) => Read(options, Name(path))?[1];

        public static void RemoveEncryptCredential(this Options options, string path)
        {
            if (System.IO.Directory.Exists(FolderOf(options)))
                Delete(options, Name(path));
        }

        public static void RemoveEncryptCredentials(this Options options)
        {
            // The whole folder is deleted, so the account's credential goes with the folder
            // passwords.
            if (System.IO.Directory.Exists(FolderOf(options)))
                System.IO.Directory.Delete(FolderOf(options), true);
        }
    }
}
