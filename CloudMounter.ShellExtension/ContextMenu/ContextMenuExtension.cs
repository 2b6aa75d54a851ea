/*
 * Adds an Explorer context menu whose entries come from the running mounter process. CanShowMenu
 * asks it whether the folder background or a single selected item gets a menu, CreateMenu fetches
 * the entry list for that same path, and a click sends the entry's name back as a verb. Every
 * exchange goes through Mounter, and any exception is logged and treated as no menu.
 */
using CloudMounter.ShellExtension.Interop;
using SharpShell.Attributes;
using SharpShell.SharpContextMenu;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CloudMounter.ShellExtension.ContextMenu
{
	[ComVisible(true)]
	[Guid("9D42FB2E-3A91-4DF5-A3D1-CAC95D11457A")]
	[RegistrationName("CloudMounter.ShellExtension.ContextMenu")]
	[COMServerAssociation(AssociationType.DirectoryBackground)]
	[COMServerAssociation(AssociationType.AllFilesAndFolders)]
	public class ContextMenuExtension : SharpContextMenu
	{
		protected override bool CanShowMenu()
		{
			try
			{
				if (!Mounter.IsRunning())
				{
					return false;
				}

				if (!string.IsNullOrEmpty(FolderPath))
				{
					// Only a reply byte of 1 shows the menu, so the 0 that Mounter returns for an
					// unlisted drive hides it.
					return Mounter.Request("showmenu", FolderPath) == 1;
				}
				else if (SelectedItemPaths.Count() == 1)
				{
					return Mounter.Request("showmenu", SelectedItemPaths.First()) == 1;
				}
			}
			catch (Exception exception)
			{
				LogError(exception.Message, exception);
			}

			return false;
		}

		protected override ContextMenuStrip CreateMenu()
		{
			var path = !string.IsNullOrEmpty(FolderPath) ? FolderPath : SelectedItemPaths.First();

			try
			{
				var response = Mounter.RequestMessage("menu", path);

				if (response != string.Empty)
				{
					var menu = new ContextMenuStrip();
					// Entries are separated by ';' and each is "name:text". Splitting on the first
					// ':' only lets the text hold colons, so "sync:Sync now: all" gives Name
					// "sync" and Text "Sync now: all".
					var items = response.Split(';');

					// The icon is scaled to the system check-mark size, and one bitmap is shared
					// by all entries.
					var width = User32.GetSystemMetrics(User32.SystemMetric.SM_CXMENUCHECK);
					var height = User32.GetSystemMetrics(User32.SystemMetric.SM_CYMENUCHECK);
					Bitmap bitmap;
					using (var icon = Properties.Resources.CloudMounterIcon)
					using (var source = icon.ToBitmap())
						bitmap = new Bitmap(source, new Size(width, height));

					foreach (var item in items)
					{
						var args = item.Split(new[] { ':' }, 2);

						var menuItem = new ToolStripMenuItem
						{
							Name = args[0],
							Text = args[1],
							Image = bitmap,
							ImageAlign = ContentAlignment.MiddleLeft,
						};

						menuItem.Click += new EventHandler(MenuItemClick);
						menu.Items.Add(menuItem);
					}

					return menu;
				}

				return null;
			}
			catch (Exception exception)
			{
				LogError(exception.Message, exception);
			}

			return null;
		}

		private void MenuItemClick(object sender, EventArgs e)
		{
			var menuItem = (ToolStripMenuItem)sender;

			var path = !string.IsNullOrEmpty(FolderPath) ? FolderPath : SelectedItemPaths.First();

			try
			{
				// The entry's Name, taken from the menu reply, becomes the verb, and the reply
				// byte is ignored.
				Mounter.Request(menuItem.Name, path);
			}
			catch (Exception exception)
			{
				LogError(exception.Message, exception);
			}
		}
	}
}
