// Plays Explorer's part for the shell extension, which Explorer loads and which can't run
// here: hands a path to the context menu and to each overlay handler and prints what came back.
//   mono ExplorerHost.exe <path> [folder] [tool-mutex]
// "folder" hands the path in as a folder. Mono sees a named mutex only in the process that made
// it, so "tool-mutex" holds the tool's mutex here for the tool that runs in another process.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CloudMounter.ShellExtension.ContextMenu;
using CloudMounter.ShellExtension.IconOverlayHandler;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

static class Program
{
    static void Main(string[] args)
    {
        var path = args[0];
        var attributes = args.Contains("folder") ? FILE_ATTRIBUTE.FILE_ATTRIBUTE_DIRECTORY : 0;
        using (args.Contains("tool-mutex") ? new Mutex(false, @"Local\CloudMounterMutex") : null)
        {
            var menu = new ContextMenuExtension();
            menu.Initialize(null, new[] { path });
            var items = menu.QueryContextMenu();
            Console.WriteLine($"menu on {path}: {items.Count} item(s)");
            foreach (var item in items)
                Console.WriteLine($"  {item.Name}: {item.Text}");
            if (items.FirstOrDefault() is ToolStripMenuItem first)
            {
                Console.WriteLine($"picked {first.Name}");
                first.PerformClick();
            }

            var handlers = new SharpIconOverlayHandler[]
            {
                new ErrorIconOverlayHandler(), new UploadIconOverlayHandler(), new DownloadIconOverlayHandler(),
                new LockedIconOverlayHandler(), new UnlockedIconOverlayHandler(),
            };
            foreach (var handler in handlers)
                Console.WriteLine($"{handler.GetType().Name}: {(handler.IsMemberOf(path, attributes) ? "shown" : "not shown")}");
        }
    }
}
