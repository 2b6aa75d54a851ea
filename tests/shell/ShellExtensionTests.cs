/*
 * Tests the shell extension's Mounter client and its context menu against a fake tool in the same
 * process. Tool creates the named mutex and the shared drive table, marks one letter as mounted,
 * and serves a named pipe on a background task. For each connection it reads one Unicode request
 * and writes back whatever bytes the supplied reply function returns. Tests run one at a time,
 * because every Tool uses the same fixed names.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudMounter.ShellExtension;
using CloudMounter.ShellExtension.ContextMenu;
using SharedMemory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tool's side, in this process: under Mono a named mutex is seen only by the process that
/// made it. Each connection gets the reply that the request is mapped to.
/// </summary>
sealed class Tool : IDisposable
{
    private readonly Mutex mutex = new Mutex(false, @"Local\CloudMounterMutex");
    /// <summary>
    /// There are 24 slots, for C through Z. Slot 0 is C.
    /// </summary>
    private readonly SharedArray<bool> drives = new SharedArray<bool>(@"Local\CloudMounterDrives", 24);
    private readonly string pipeName;
    private readonly Task serving;
    private volatile bool stopped;
    public string LastRequest;

    public Tool(char mountedLetter, Func<string, byte[]> reply)
    {
        // For example, 'E' maps to index 2.
        drives["CDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(mountedLetter)] = true;
        string sid;
        // The pipe name ends in the current user's SID. If the SID can't be read, for any reason,
        // it ends in an empty string.
        try { sid = WindowsIdentity.GetCurrent().User?.Value ?? ""; } catch (Exception) { sid = ""; }
        pipeName = "clm_" + sid;
        serving = Task.Run(() =>
        {
            // The next pipe waits before the last one closes, so that a client never finds none.
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            while (true)
            {
                // The next instance is created only after a client connects, and before this one
                // is served and disposed.
                pipe.WaitForConnection();
                var next = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                using (pipe)
                {
                    // Dispose sets stopped and then connects once, which wakes this wait. The loop
                    // then drops the spare instance and ends.
                    if (stopped) { next.Dispose(); return; }
                    var buffer = new byte[4096];
                    // The request is one Read of at most 4096 bytes, decoded as UTF-16. It is kept
                    // for the test to inspect.
                    LastRequest = Encoding.Unicode.GetString(buffer, 0, pipe.Read(buffer, 0, buffer.Length));
                    var answer = reply(LastRequest);
                    pipe.Write(answer, 0, answer.Length);
                }
                pipe = next;
            }
        });
    }

    public void Dispose()
    {
        // The flag must be set before the wake-up connection, or the loop would serve that
        // connection like a normal request.
        stopped = true;
        using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            client.Connect(1000);
        serving.Wait();
        // Every slot is cleared before the table is released.
        for (var i = 0; i < 24; i++) drives[i] = false;
        drives.Dispose();
        mutex.Dispose();
    }
}

public class MounterTests
{
    [Fact]
    public void Without_the_tool_nothing_is_asked()
    {
        // With no tool, each call gives its empty answer: false, 0 or "".
        Assert.False(Mounter.IsRunning());
        Assert.Equal(0, Mounter.Request("showmenu", @"E:\a.txt"));
        Assert.Equal("", Mounter.RequestMessage("menu", @"E:\a.txt"));
    }

    [Fact]
    public void Drive_letters_index_the_shared_table_from_C()
    {
        using (new Tool('C', r => new byte[] { 1 }))
        {
            Assert.True(Mounter.IsDriveExists('C'));
            Assert.False(Mounter.IsDriveExists('D'));
            Assert.False(Mounter.IsDriveExists('A'));
            // The letter is not mounted, so the result is 0 even though the tool would answer 1.
            // The request is never sent.
            Assert.Equal(0, Mounter.Request("upload", @"d:\a.txt"));
        }
    }

    [Fact]
    public void Requests_send_verb_and_path_and_read_one_byte_or_a_message()
    {
        using (var tool = new Tool('E', r => r.StartsWith("menu ") ? Encoding.Unicode.GetBytes("copylink:Copy link") : new byte[] { 7 }))
        {
            // The request goes out as verb, space, path, and the single reply byte comes back as
            // 7.
            Assert.Equal(7, Mounter.Request("locked", @"e:\Docs"));
            Assert.Equal(@"locked e:\Docs", tool.LastRequest);
            Assert.Equal("copylink:Copy link", Mounter.RequestMessage("menu", @"E:\Docs"));
        }
    }
}

public class ContextMenuTests
{
    private static ContextMenuExtension Menu(string path)
    {
        var menu = new ContextMenuExtension();
        menu.Initialize(null, new[] { path });
        return menu;
    }

    [Fact]
    public void Menu_text_becomes_items_named_by_verb_and_a_click_sends_the_verb()
    {
        // Items are "verb:text" joined by ';'. "Copy link: a.txt" keeps its second colon, so only
        // the first colon splits off the verb.
        using (var tool = new Tool('E', r => r.StartsWith("menu ") ? Encoding.Unicode.GetBytes("copylink:Copy link: a.txt;public:Make public") : new byte[] { 1 }))
        {
            var items = Menu(@"E:\a.txt").QueryContextMenu();
            Assert.Equal(new[] { "copylink", "public" }, items.Select(i => i.Name));
            Assert.Equal(new[] { "Copy link: a.txt", "Make public" }, items.Select(i => i.Text));
            // A click sends that item's verb with the path that was given to Initialize.
            items[1].PerformClick();
            Assert.Equal(@"public E:\a.txt", tool.LastRequest);
        }
    }

    [Fact]
    public void No_menu_unless_showmenu_answers_1_or_when_an_item_has_no_verb()
    {
        // The first tool answers 2 to showmenu, so no menu is built. The second answers 1, but
        // "broken" has no verb, so the whole menu is empty.
        using (new Tool('E', r => r.StartsWith("menu ") ? Encoding.Unicode.GetBytes("copylink:Copy link;broken") : new byte[] { 2 }))
            Assert.Empty(Menu(@"E:\a.txt").QueryContextMenu());
        using (new Tool('E', r => r.StartsWith("menu ") ? Encoding.Unicode.GetBytes("copylink:Copy link;broken") : new byte[] { 1 }))
            Assert.Empty(Menu(@"E:\a.txt").QueryContextMenu());
    }
}
