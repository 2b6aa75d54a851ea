using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using System;
using System.Runtime.InteropServices;

namespace CloudMounter.ShellExtension.IconOverlayHandler
{
    /// <summary>
    /// Error badge: files and folders, asked with verb "error".
    /// </summary>
    [ComVisible(true)]
    [Guid("C628C0C1-C6C5-4E0A-BDE1-6AAD299BC527")]
    [RegistrationName("  CloudMounter1Error")]
    public class ErrorIconOverlayHandler: SharpIconOverlayHandler
	{
        /// <summary>
        /// Can show the overlay for the specified selected item.
        /// </summary>
        /// <param name="path">The full path to the selected item.</param>
        /// <param name="attributes">The shell attributes for the selected item.</param>
        /// <returns>
        ///   <c>True</c> if the overlay should be displayed, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
        {
            // Drive roots such as "X:\" never get this badge.
            if (path.EndsWith(":\\"))
            {
                return false;
            }

            try
            {
                var isFolder = Convert.ToBoolean(attributes & FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY);
                // Folders are sent with a trailing backslash, so the tool can tell them from files
                // of the same name.
                return Mounter.Request("error", isFolder ? path + @"\" : path) != 0;
            }
            catch (Exception exception)
            {
                LogError(exception.Message, exception);
                return false;
            }
        }

        /// <summary>
        /// Gets the overlay icon.
        /// </summary>
        /// <returns>The overlay icon.</returns>
        protected override System.Drawing.Icon GetOverlayIcon()
        {
            return Properties.Resources.ErrorIcon;
        }

        protected override int GetPriority()
        {
            // Lowest value of the five handlers.
            return 80; 
        }
    }
}
