using System.Diagnostics;

namespace CloudMounter.Utils
{
    public static class Url
    {
        public const string Purchase = "https://purchase.example";
        public const string ChangeHid = "https://activate.example";

        /// <summary>
        /// Opens the address in the user's default browser.
        /// </summary>
        public static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
