/*
 * Drives the Dokan Operations layer directly over a local-folder connection, playing the driver's
 * part with DokanFileInfo handles. Notifier records the status overlays and upload counts that
 * DriveImpl reports. The tests cover create, read, write, move and delete by status code, and
 * write-back that happens once at Cleanup. They also cover encrypted folders through IFolderAPI, a
 * lost connection that sets the unmount event, drive letter lending, and PipeServer's menu and
 * verb replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudMounter.Mounter;
using CloudMounter.Mounter.Crypto;
using CloudMounter.Mounter.Dokan;
using DokanNet;
using log4net;
using Xunit;
using LocalOptions = CloudMounter.Cloud.Local.Options;
using MountOptions = CloudMounter.Mounter.Options;

namespace CloudMounter.Tests;

/// <summary>
/// Plays the dokan driver's part: the state it keeps for one open handle.
/// </summary>
sealed class DokanFileInfo : IDokanFileInfo
{
    /// <summary>
    /// Operations keeps its per-handle state here between CreateFile and Cleanup, so each helper
    /// passes one instance through a whole open-write-close sequence.
    /// </summary>
    public object? Context { get; set; }
    /// <summary>
    /// This property is settable so a test can mark delete-on-close before Cleanup, as the driver
    /// does.
    /// </summary>
    public bool DeletePending { get; set; }
    public bool IsDirectory { get; set; }
    /// <summary>
    /// These flags have fixed values that describe a plain, cached, asynchronous open from process
    /// 1.
    /// </summary>
    public bool NoCache => false;
    public bool PagingIo => false;
    public int ProcessId => 1;
    public bool SynchronousIo => false;
    public bool WriteToEndOfFile => false;
    /// <summary>
    /// Any call to this method fails the test, so the tested paths must not ask for the requestor's
    /// identity.
    /// </summary>
    public WindowsIdentity GetRequestor() => throw new NotSupportedException();
    public bool TryResetTimeout(int milliseconds) => true;
}

/// <summary>
/// Records what DriveImpl reports to the user. Statuses holds the current overlay per path, Uploads
/// is the running count, and AtUploadStart takes a snapshot of all statuses at each upload start.
/// </summary>
sealed class Notifier : IUserNotifier
{
    public readonly Dictionary<string, Verbs.IconOverlay> Statuses = new();
    public readonly List<string> AtUploadStart = new();
    public int Uploads;

    public void Mounted(DokanInstance instance) { }

    public void SetEntryStatus(string path, Verbs.IconOverlay? status)
    {
        // A null status clears the path, so Statuses shows only paths that currently carry an
        // overlay.
        if (status is { } s) Statuses[path] = s;
        else Statuses.Remove(path);
    }

    public void CountUploads(int change)
    {
        Uploads += change;
        // The snapshot is sorted by path and joined with spaces. For example, a file upload in
        // \docs gives "\docs\=upload \docs\a.txt=upload". Decrements take no snapshot.
        if (change > 0) AtUploadStart.Add(string.Join(" ", Statuses.OrderBy(p => p.Key).Select(p => $"{p.Key}={p.Value.GetStringValue()}")));
    }
}

/// <summary>
/// Each test gets its own temp folder, connection, DriveImpl and Operations, and Dispose tears them
/// down.
/// </summary>
public class MounterTests : IDisposable
{
    private readonly TempFolder temp = new();
    private readonly MountOptions options;
    private readonly DriveImpl impl;
    private readonly Notifier notifier = new();
    private readonly Operations ops;

    public MounterTests()
    {
        // The label set here is the one GetVolumeInformation returns.
        options = new MountOptions(new LocalOptions(temp.Path)) { Label = "Local" };
        // Joined as Options_Mount.MountAsync joins them.
        impl = new DriveImpl(options.CloudOptions.ConnectAsync(false).Result, notifier);
        // The ManualResetEvent starts unset. Operations sets it to ask for an unmount, as the
        // lost-connection test shows.
        ops = new Operations(options, impl, new(), new(), new ManualResetEvent(false), LogManager.GetLogger("dokan"));
    }

    public void Dispose() { impl.Dispose(); temp.Dispose(); }

    /// <summary>
    /// Opens with the given mode, writes at offset 0, then runs Cleanup and CloseFile. A failed
    /// open returns its status without writing. Otherwise the WriteFile status is returned. The
    /// content reaches the folder at Cleanup.
    /// </summary>
    private NtStatus Write(string path, string text, FileMode mode = FileMode.CreateNew)
    {
        var info = new DokanFileInfo();
        var status = ops.CreateFile(path, DokanNet.FileAccess.GenericWrite, FileShare.None, mode, FileOptions.None, FileAttributes.Normal, info);
        if (status != NtStatus.Success) return status;
        status = ops.WriteFile(path, Encoding.UTF8.GetBytes(text), out _, 0, info);
        ops.Cleanup(path, info);
        ops.CloseFile(path, info);
        return status;
    }

    /// <summary>
    /// Only the first 100 bytes are read, so longer files come back cut short. The handle is
    /// cleaned up but not closed.
    /// </summary>
    private string Read(string path)
    {
        var info = new DokanFileInfo();
        Assert.Equal(NtStatus.Success, ops.CreateFile(path, DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        var buffer = new byte[100];
        Assert.Equal(NtStatus.Success, ops.ReadFile(path, buffer, out var read, 0, info));
        ops.Cleanup(path, info);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>
    /// The directory flag is given both in the attributes and on the handle's IsDirectory.
    /// </summary>
    private NtStatus Dir(string path, FileMode mode)
        => ops.CreateFile(path, DokanNet.FileAccess.GenericRead, FileShare.Read, mode, FileOptions.None, FileAttributes.Directory, new DokanFileInfo { IsDirectory = true });

    /// <summary>
    /// Maps each listed name to its length; ToDictionary would throw on a repeated name.
    /// </summary>
    private Dictionary<string, long> List(string path)
    {
        Assert.Equal(NtStatus.Success, ops.FindFiles(path, out var files, new DokanFileInfo()));
        return files.ToDictionary(f => f.FileName, f => f.Length);
    }

    [Fact]
    public void Operations_do_the_file_jobs_on_a_local_folder()
    {
        Assert.Equal(NtStatus.Success, Dir(@"\docs", FileMode.CreateNew));
        Assert.Equal(NtStatus.Success, Write(@"\docs\a.txt", "hello"));
        Assert.Equal("hello", Read(@"\docs\a.txt"));
        Assert.Equal(new Dictionary<string, long> { ["a.txt"] = 5 }, List(@"\docs"));

        // With replace false the move succeeds only because no b.txt exists in root yet.
        Assert.Equal(NtStatus.Success, ops.MoveFile(@"\docs\a.txt", @"\b.txt", false, new DokanFileInfo()));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(temp.Path, "b.txt")));

        // Delete-on-close: the file goes when its handle is cleaned up with DeletePending.
        var info = new DokanFileInfo();
        Assert.Equal(NtStatus.Success, ops.CreateFile(@"\b.txt", DokanNet.FileAccess.Delete, FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        // DeleteFile only approves the delete; the file is still on disk until Cleanup sees
        // DeletePending.
        Assert.Equal(NtStatus.Success, ops.DeleteFile(@"\b.txt", info));
        Assert.True(File.Exists(Path.Combine(temp.Path, "b.txt")));
        info.DeletePending = true;
        ops.Cleanup(@"\b.txt", info);
        Assert.False(File.Exists(Path.Combine(temp.Path, "b.txt")));

        // \docs is empty once a.txt has moved out, so DeleteDirectory succeeds.
        Assert.Equal(NtStatus.Success, ops.DeleteDirectory(@"\docs", new DokanFileInfo()));
        Assert.Empty(List(@"\"));

        Assert.Equal(NtStatus.Success, ops.GetVolumeInformation(out var label, out _, out var fs, out _, new DokanFileInfo()));
        // The file system name combines the program's name with the cloud kind, which is "local"
        // here.
        Assert.Equal(("Local", "CloudMounter/local"), (label, fs));
        Assert.Equal(NtStatus.Success, ops.GetDiskFreeSpace(out var free, out var total, out _, new DokanFileInfo()));
        Assert.True(free > 0 && total >= free);
    }

    [Fact]
    public void Operations_answer_missing_existing_and_read_only_paths_with_their_status()
    {
        Assert.Equal(NtStatus.ObjectNameNotFound, ops.CreateFile(@"\none.txt", DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, new DokanFileInfo()));
        Assert.Equal(NtStatus.ObjectNameNotFound, ops.GetFileInformation(@"\none.txt", out _, new DokanFileInfo()));
        // A missing parent folder gives ObjectPathNotFound, while a missing file gives
        // ObjectNameNotFound.
        Assert.Equal(NtStatus.ObjectPathNotFound, Write(@"\no\a.txt", "x"));

        Assert.Equal(NtStatus.Success, Write(@"\a.txt", "x"));
        // CreateNew on an existing name is a collision, for a file here and for a folder just
        // below.
        Assert.Equal(NtStatus.ObjectNameCollision, Write(@"\a.txt", "y"));
        Assert.Equal(NtStatus.Success, Dir(@"\d", FileMode.CreateNew));
        Assert.Equal(NtStatus.ObjectNameCollision, Dir(@"\d", FileMode.CreateNew));
        // OpenOrCreate opens an existing folder, the root included.
        Assert.Equal(NtStatus.Success, Dir(@"\d", FileMode.OpenOrCreate));
        Assert.Equal(NtStatus.Success, Dir(@"\", FileMode.OpenOrCreate));
        // The move fails because \d already exists and replace is false.
        Assert.Equal(NtStatus.ObjectNameCollision, ops.MoveFile(@"\a.txt", @"\d", false, new DokanFileInfo()));
        Assert.Equal(NtStatus.Success, Write(@"\d\c.txt", "z"));
        Assert.Equal(NtStatus.DirectoryNotEmpty, ops.DeleteDirectory(@"\d", new DokanFileInfo()));

        // A write to a write-protected file is refused.
        new System.IO.FileInfo(Path.Combine(temp.Path, "a.txt")).IsReadOnly = true;
        // Opening for write succeeds, but the write to the read-only file is refused, and the old
        // content stays.
        Assert.Equal(NtStatus.PrivilegeNotHeld, Write(@"\a.txt", "y", FileMode.Open));
        Assert.Equal("x", Read(@"\a.txt"));
    }

    /// <summary>
    /// Writes the text 64 times at consecutive offsets (i × length) and returns the open handle
    /// without Cleanup. The caller therefore decides when write-back happens. With "0123456789"
    /// this makes 640 bytes at offsets 0 to 630.
    /// </summary>
    private DokanFileInfo OpenAndWrite(string path, string text)
    {
        var info = new DokanFileInfo();
        Assert.Equal(NtStatus.Success, ops.CreateFile(path, DokanNet.FileAccess.GenericWrite, FileShare.None, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
        var chunk = Encoding.UTF8.GetBytes(text);
        for (int i = 0; i < 64; i++)
            Assert.Equal(NtStatus.Success, ops.WriteFile(path, chunk, out _, i * chunk.Length, info));
        return info;
    }

    [Fact]
    public void A_file_written_on_one_handle_is_uploaded_once_when_it_closes_and_shows_upload_meanwhile()
    {
        System.IO.Directory.CreateDirectory(Path.Combine(temp.Path, "docs"));
        var stored = Path.Combine(temp.Path, "docs", "a.txt");
        File.WriteAllText(stored, "old");
        var info = OpenAndWrite(@"\docs\a.txt", "0123456789");
        // Until Cleanup the 64 writes are held, and the stored file still has its old content.
        Assert.Equal("old", File.ReadAllText(stored));
        Assert.Empty(notifier.AtUploadStart);

        ops.Cleanup(@"\docs\a.txt", info);
        // After Cleanup the whole 640-byte content is written back in one upload.
        Assert.Equal(string.Concat(Enumerable.Repeat("0123456789", 64)), File.ReadAllText(stored));
        // The one snapshot taken at upload start shows the file and its parent folder, whose key
        // ends in a backslash, both marked as uploading.
        Assert.Equal([@"\docs\=upload \docs\a.txt=upload"], notifier.AtUploadStart);
        // After a successful upload the statuses are cleared and the count is back to 0.
        Assert.Empty(notifier.Statuses);
        Assert.Equal(0, notifier.Uploads);

        // Opened and closed without a write, the file is not uploaded again.
        Assert.StartsWith("0123456789", Read(@"\docs\a.txt"));
        // A read-only open starts no upload, so the snapshot list still has one entry.
        Assert.Single(notifier.AtUploadStart);
    }

    [Fact]
    public void A_failed_write_back_leaves_error_on_the_file_and_its_folder()
    {
        System.IO.Directory.CreateDirectory(Path.Combine(temp.Path, "d"));
        File.WriteAllText(Path.Combine(temp.Path, "d", "a.txt"), "old");
        var info = OpenAndWrite(@"\d\a.txt", "new");
        // Deleting the folder under the open handle makes the write-back at Cleanup fail.
        System.IO.Directory.Delete(Path.Combine(temp.Path, "d"), true);
        ops.Cleanup(@"\d\a.txt", info);
        // The test names Overlay2 as the error status, set on both the file and its folder key.
        Assert.Equal(new Dictionary<string, Verbs.IconOverlay> { [@"\d\"] = Verbs.IconOverlay.Overlay2, [@"\d\a.txt"] = Verbs.IconOverlay.Overlay2 }, notifier.Statuses);
        // The upload count returns to 0 on failure as well.
        Assert.Equal(0, notifier.Uploads);
    }

    [Fact]
    public async Task Encrypted_folder_is_added_locked_unlocked_and_decrypted()
    {
        Assert.Equal(NtStatus.Success, Dir(@"\safe", FileMode.CreateNew));
        Assert.Equal(NtStatus.Success, Write(@"\safe\old.txt", "before"));
        IFolderAPI api = impl;
        await api.EncryptAsync(@"\safe", "pw", "hint", true, true, CancellationToken.None, null!);
        // After EncryptAsync the folder is at once Unlocked, so new writes go in encrypted.
        Assert.Equal((byte)FolderState.Unlocked, api.GetState(@"\safe"));
        Assert.Equal(NtStatus.Success, Write(@"\safe\new.txt", "secret text"));

        // These are the names as stored in the folder on disk, not as the mount shows them.
        var stored = System.IO.Directory.GetFiles(Path.Combine(temp.Path, "safe")).Select(Path.GetFileName).ToList();
        // The key file sits in the folder, and every other stored name ends in ENCRYPTED_EXT.
        Assert.Contains(DriveImpl.KEY_FILE, stored);
        Assert.All(stored.Where(n => n != DriveImpl.KEY_FILE), n => Assert.EndsWith(DriveImpl.ENCRYPTED_EXT, n));
        // The oldest extension marks encrypted files too.
        Assert.True(CloudMounter.Cloud.Entry_Name_IsEncrypted.IsEncrypted(new("a", ".mountencr")));
        // Neither the stored names nor their content reveal the plaintext name "new" or the text
        // "secret".
        Assert.DoesNotContain(stored, n => n!.Contains("new"));
        Assert.All(stored, n => Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(temp.Path, "safe", n!))));
        // Through the mount, names and sizes are plain: 6 bytes for "before" and 11 for "secret
        // text".
        Assert.Equal(new Dictionary<string, long> { ["old.txt"] = 6, ["new.txt"] = 11 }, List(@"\safe"));
        Assert.Equal("secret text", Read(@"\safe\new.txt"));

        // Locking hides the encrypted file from listings and refuses new writes.
        api.Lock(@"\safe");
        Assert.Equal((byte)FolderState.Locked, api.GetState(@"\safe"));
        Assert.DoesNotContain("new.txt", List(@"\safe").Keys);
        Assert.Equal(NtStatus.PrivilegeNotHeld, Write(@"\safe\more.txt", "x"));
        // A wrong password throws UnauthorizedAccessException, while the hint stays readable while
        // locked.
        Assert.Throws<UnauthorizedAccessException>(() => api.Unlock(@"\safe", "wrong"));
        Assert.Equal("hint", (await api.GetPasswordVerifierAsync(@"\safe")).Hint);

        api.Unlock(@"\safe", "pw");
        Assert.Equal("before", Read(@"\safe\old.txt"));
        // DecryptAsync needs the password as well and leaves the folder in the Decrypted state,
        // with plaintext on disk.
        await api.DecryptAsync(@"\safe", "pw", CancellationToken.None, null!);
        Assert.Equal((byte)FolderState.Decrypted, api.GetState(@"\safe"));
        Assert.Equal("secret text", File.ReadAllText(Path.Combine(temp.Path, "safe", "new.txt")));
        // The folder on disk is left with 2 files.
        Assert.Equal(2, System.IO.Directory.GetFiles(Path.Combine(temp.Path, "safe")).Length);
    }

    /// <summary>
    /// A proxy whose every call throws HttpRequestException, so any connection method fails as a
    /// lost network would.
    /// </summary>
    public class Offline : System.Reflection.DispatchProxy
    {
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
            => throw new System.Net.Http.HttpRequestException("offline");
    }

    [Fact]
    public void A_lost_connection_is_a_network_error_that_unmounts()
    {
        var unmount = new ManualResetEvent(false);
        // This DriveImpl is built over the proxy and gets its own unmount event, so the fixture's
        // Operations is not affected.
        var lost = new Operations(options, new DriveImpl(System.Reflection.DispatchProxy.Create<CloudMounter.Cloud.ICloudConnection, Offline>(), notifier),
            new(), new(), unmount, LogManager.GetLogger("dokan"));
        // The free-space query calls the connection, which throws.
        lost.GetDiskFreeSpace(out _, out _, out _, new DokanFileInfo());
        // Operations keeps the failure as Error.Network in its Exception property.
        Assert.IsType<CloudMounter.Cloud.Error.Network>(lost.Exception);
        // WaitOne(0) tests the event without waiting; it must already be set to request an
        // unmount.
        Assert.True(unmount.WaitOne(0));
    }

    [Fact]
    public async Task Mount_without_the_dokan_library_ends_in_a_MountException()
    {
        // Mounting needs the dokan2 library; without it the failure surfaces as a MountException
        // that names the library.
        var e = await Assert.ThrowsAsync<MountException>(() => options.MountAsync(false, new Notifier()));
        Assert.Contains("dokan2", e.Message);
    }

    [Fact]
    public void Drive_letter_cache_lends_each_letter_once()
    {
        var cache = new DriveLetterCache();
        // Borrow accepts "X:" as a string and 'X' as a char, and both name the same letter.
        Assert.True(cache.Borrow("X:"));
        Assert.False(cache.Borrow('X'));
        // Borrow with no argument picks a letter that is not lent, returned as a string.
        var other = cache.Borrow();
        Assert.NotNull(other);
        Assert.NotEqual("X", other);
        // Returning X makes it free to borrow again.
        cache.Return('X');
        Assert.True(cache.Borrow('X'));
    }
}

public class PipeServerTests
{
    /// <summary>
    /// Connects with a 5000 ms timeout and sends the request as UTF-16. A verb request reads one
    /// reply byte as a number, and ReadByte's -1 at end of stream would show as "-1". A menu
    /// request reads up to 256 bytes of UTF-16 text.
    /// </summary>
    private static string Request(string pipeName, string request, bool menu)
    {
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut);
        pipe.Connect(5000);
        var buffer = System.Text.Encoding.Unicode.GetBytes(request);
        pipe.Write(buffer, 0, buffer.Length);
        if (!menu) return pipe.ReadByte().ToString();
        buffer = new byte[256];
        return System.Text.Encoding.Unicode.GetString(buffer, 0, pipe.Read(buffer, 0, buffer.Length));
    }

    [Fact]
    public void Requests_get_the_menu_text_or_the_verb_byte_and_0_when_they_fail()
    {
        // A unique pipe name keeps parallel runs from reaching each other's server.
        var name = "clm_test" + Guid.NewGuid().ToString("N");
        // The menu handler builds its text from the path. The verb handler returns 1 for showmenu
        // and throws VerbNotFoundException for any other verb.
        using var server = new PipeServer(name,
            path => Task.FromResult("copylink:Copy link of " + path),
            (verb, path) => verb == "showmenu" ? Task.FromResult((byte)1) : throw new VerbNotFoundException());
        server.Start();

        // The path after the first space is kept whole, space included.
        Assert.Equal(@"copylink:Copy link of E:\a b.txt", Request(name, @"menu E:\a b.txt", true));
        Assert.Equal("1", Request(name, @"showmenu E:\a b.txt", false));
        // An unknown verb is answered with 0.
        Assert.Equal("0", Request(name, @"nosuchverb E:\a", false));
        // A request with no path is answered with 0 too.
        Assert.Equal("0", Request(name, "showmenu", false));
    }
}
