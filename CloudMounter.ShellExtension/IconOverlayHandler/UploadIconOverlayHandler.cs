using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using System;
using System.Runtime.InteropServices;

namespace CloudMounter.ShellExtension.IconOverlayHandler
{
    /// <summary>
    /// Upload badge: files and folders, asked with verb "upload".
    /// </summary>
    [ComVisible(true)]
    [Guid("ACD52339-084F-4D7E-A92F-707005923B4F")]
    //Blank names so we get priority
    //Object with the lowest number in case should have a priority.
    //1- Red Exclamation
    //2- Upload
    //3- Page refresh(Sync)
    //4- Lock
    //5- Unlock
    [RegistrationName("  CloudMounter2Upload")]
    public class UploadIconOverlayHandler : SharpIconOverlayHandler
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
                // Folders get a trailing backslash, as in the error handler.
                return Mounter.Request("upload", isFolder ? path + @"\" : path) != 0;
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
            return Properties.Resources.UploadIcon;
        }

        protected override int GetPriority()
        {
            return 85; 
        }
    }
}
