/*
 * Exercises the FTP connection against a server reached through environment settings. One test
 * builds and lists a uniquely named folder, copies, moves and removes entries, and reads content
 * back. A second test checks the errors for a bad password and for missing paths. A third checks
 * that FtpOptions survives the JSON serializer with its password dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using CloudMounter.Cloud.FTP;
using Xunit;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

/// <summary>
/// Runs against the ftp-srv server that tests/run.sh starts on CM_FTP_PORT (user cm, password
/// CM_FTP_PASSWORD), on a new folder.
/// </summary>
public class FtpTests
{
    /// <summary>
    /// The port defaults to 21 when CM_FTP_PORT is unset. A null password takes CM_FTP_PASSWORD, so
    /// only an explicit argument gives a wrong one.
    /// </summary>
    private static FtpOptions Options(string? password = null) => new()
    {
        Host = "127.0.0.1",
        Port = int.Parse(Environment.GetEnvironmentVariable("CM_FTP_PORT") ?? "21"),
        User = "cm",
        Password = password ?? Environment.GetEnvironmentVariable("CM_FTP_PASSWORD"),
    };

    [Fact]
    public async Task Ftp_connection_does_the_file_jobs()
    {
        using var c = await Options().ConnectAsync();
        var root = c.GetRootDirectory();
        // The random 8-character suffix keeps runs from colliding in the server's shared root.
        var dir = c.MakeDir(root, "ftp-" + Guid.NewGuid().ToString("N")[..8]);
        var sub = c.MakeDir(dir, "sub");
        var a = await c.NewFileAsync(dir, "a.txt", Text("hello"));
        await c.NewFileAsync(dir, "b.txt", Text("world!"));
        Assert.Equal([("a.txt", 5L), ("b.txt", 6L), ("sub", 0L)], c.GetChildren(dir).Select(e => (e.GetName(), e.GetFileSize())).Order());
        Assert.Equal("hello", await ReadAsync(c, (File)c.Get(a.Id)));

        // Copy is found by reflection on the runtime type, because the test holds the connection
        // only as its interface.
        var copy = (Entry)c.GetType().GetMethod("Copy")!.Invoke(c, [a, sub, "copy.txt"])!;
        Assert.Equal("hello", await ReadAsync(c, (File)copy));
        var moved = c.Move(dir, a, sub, "moved.txt", false);
        Assert.Equal(["copy.txt", "moved.txt"], c.GetChildren(sub).Select(e => e.GetName()).Order());
        c.Remove(moved);
        // At this point dir still holds sub and sub/copy.txt, so the check below shows that Remove
        // takes a non-empty folder with it.
        c.Remove(dir);
        Assert.DoesNotContain(dir.GetName(), c.GetChildren(root).Select(e => e.GetName()));
    }

    [Fact]
    public async Task Ftp_refuses_a_wrong_password_and_missing_paths()
    {
        // The wrong password must fail inside ConnectAsync, before any connection object is
        // returned.
        await Assert.ThrowsAsync<Error.Auth>(() => Options("wrong").ConnectAsync());
        using var c = await Options().ConnectAsync();
        Assert.Throws<Error.NotFound>(() => c.Get("/none.txt"));
        await Assert.ThrowsAsync<Error.NotFound>(() => c.GetFileContentAsync(new File("/none.txt", "none.txt", 0), new MemoryStream()));
    }

    [Fact]
    public void Drives_json_keeps_ftp_options_and_drops_a_password_not_to_be_saved()
    {
        // FtpOptions is listed as a known type, so a value written through the BasicOptions
        // contract reads back as FtpOptions.
        var serializer = new DataContractJsonSerializer(typeof(BasicOptions), [typeof(FtpOptions)]);
        var options = Options("pw");
        options.DontSavePassword = true;
        // What the model does before it stores options marked so.
        options.Password = null;
        var stream = new MemoryStream();
        serializer.WriteObject(stream, options);
        stream.Position = 0;
        var back = (FtpOptions)serializer.ReadObject(stream)!;
        // DontSavePassword survives the round trip while Password comes back null.
        Assert.Equal((options.Host, options.Port, "cm", true, null), (back.Host, back.Port, back.User, back.DontSavePassword, back.Password));
    }
}
