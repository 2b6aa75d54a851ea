using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using System;
using System.Runtime.InteropServices;

namespace CloudMounter.ShellExtension.IconOverlayHandler
{
    /// <summary>
    /// Locked badge: folders only, asked with verb "locked".
    /// </summary>
    [ComVisible(true)]
    [Guid("8A199994-4C32-4808-976C-DB8C7ADE5D4D")]
    //Blank names so we get priority
    //Object with the lowest number in case should have a priority.
    //1- Red Exclamation
    //2- Upload
    //3- Page refresh(Sync)
    //4- Lock
    //5- Unlock
    [RegistrationName("  CloudMounter4Locked")]
    public class LockedIconOverlayHandler : SharpIconOverlayHandler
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
                return isFolder && Mounter.Request("locked", path) != 0;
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
            return Properties.Resources.LockedIcon;
        }

        protected override int GetPriority()
        {
            // Same value as the unlocked handler.
            return 90; 
        }
    }
}
