// The tool's end of the shell extension's channel, for the ExplorerHost example: the desktop
// program is WPF and can't run here, so this holds its mutex and drive table and answers on
// its pipe through the mounter's PipeServer, with the model's two calls played by fixed answers:
//   dotnet PipeEnd.dll <mounted letter> [overlay verb ...]
// The menu offers copy link and make public; "showmenu" and the overlay verbs named on the
// command line answer 1, every other verb 0. It runs until its input closes.
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using CloudMounter.Mounter;
using SharedMemory;

static class Program
{
    static void Main(string[] args)
    {
        const string letters = "CDEFGHIJKLMNOPQRSTUVWXYZ";
        string sid;
        try { sid = WindowsIdentity.GetCurrent().User?.Value ?? ""; } catch (Exception) { sid = ""; }
        using var mutex = new Mutex(false, @"Local\CloudMounterMutex");
        using var drives = new SharedArray<bool>(@"Local\CloudMounterDrives", letters.Length);
        drives[letters.IndexOf(char.ToUpper(args[0][0]))] = true;
        var menu = string.Join(";", Verbs.CMenu.Link.GetStringValue() + ":Copy link", Verbs.CMenu.Public.GetStringValue() + ":Make public");
        using var server = new PipeServer("clm_" + sid, path => Task.FromResult(menu), (verb, path) =>
        {
            var kind = Verbs.Get(verb);
            Console.WriteLine($"tool: {verb} {path}");
            return Task.FromResult((byte)(kind.Equals(Verbs.CMenu.LinkToClipboard) || args.Skip(1).Contains(verb) ? 1 : 0));
        });
        server.Start();
        Console.WriteLine("tool: answering");
        Console.In.ReadToEnd();
        drives[letters.IndexOf(char.ToUpper(args[0][0]))] = false;
    }
}
