// Stand-in for the SharpShell library (not served by any registry here): only the members that
// the shell extension calls. Explorer is the host and can't run here, so the COM interfaces
// it would call are stood in by public methods named after them, which a host program calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SharpShell.Attributes
{
    public enum AssociationType { AllFilesAndFolders, DirectoryBackground }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType) { AssociationType = associationType; }
        public AssociationType AssociationType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegistrationNameAttribute : Attribute
    {
        public RegistrationNameAttribute(string registrationName) { RegistrationName = registrationName; }
        public string RegistrationName { get; }
    }
}

namespace SharpShell.Interop
{
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
    }
}

namespace SharpShell
{
    public abstract class SharpShellServer
    {
        /// <summary>Errors of the extension go to standard error; Explorer would show none.</summary>
        protected void LogError(string message, Exception exception = null)
            => Console.Error.WriteLine($"{GetType().Name}: {message}");
    }
}

namespace SharpShell.SharpContextMenu
{
    public abstract class SharpContextMenu : SharpShellServer
    {
        protected IEnumerable<string> SelectedItemPaths { get; private set; } = Enumerable.Empty<string>();
        protected string FolderPath { get; private set; }

        protected abstract bool CanShowMenu();
        protected abstract ContextMenuStrip CreateMenu();

        /// <summary>As IShellExtInit.Initialize: a folder background click or the selected items.</summary>
        public void Initialize(string folderPath, IEnumerable<string> selectedItemPaths)
        {
            FolderPath = folderPath;
            SelectedItemPaths = selectedItemPaths?.ToList() ?? Enumerable.Empty<string>();
        }

        /// <summary>As IContextMenu.QueryContextMenu: the menu's items, none when it is not shown.</summary>
        public IList<ToolStripItem> QueryContextMenu()
            => (CanShowMenu() ? CreateMenu()?.Items.Cast<ToolStripItem>().ToList() : null) ?? new List<ToolStripItem>();
    }
}

namespace SharpShell.SharpIconOverlayHandler
{
    public abstract class SharpIconOverlayHandler : SharpShellServer
    {
        protected abstract bool CanShowOverlay(string path, SharpShell.Interop.FILE_ATTRIBUTE attributes);
        protected abstract Icon GetOverlayIcon();
        protected abstract int GetPriority();

        /// <summary>As IShellIconOverlayIdentifier.IsMemberOf: whether the overlay shows on the item.</summary>
        public bool IsMemberOf(string path, SharpShell.Interop.FILE_ATTRIBUTE attributes) => CanShowOverlay(path, attributes);
    }
}
