using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using System;
using System.Runtime.InteropServices;

namespace CloudMounter.ShellExtension.IconOverlayHandler
{
    /// <summary>
    /// Unlocked badge: folders only, asked with verb "unlocked".
    /// </summary>
    [ComVisible(true)]
    [Guid("D1AD517E-3522-466C-9021-685E7B86800E")]
    //Blank names so we get priority
    //Object with the lowest number in case should have a priority.
    //1- Red Exclamation
    //2- Upload
    //3- Page refresh(Sync)
    //4- Lock
    //5- Unlock
    [RegistrationName("  CloudMounter5Unlocked")]
    public class UnlockedIconOverlayHandler : SharpIconOverlayHandler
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
                // Files are never asked about; any nonzero reply shows the badge.
                return isFolder && Mounter.Request("unlocked", path) != 0;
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
            return Properties.Resources.UnlockedIcon;
        }

        protected override int GetPriority()
        {
            // Same value as the locked handler.
            return 90; 
        }
    }
}
