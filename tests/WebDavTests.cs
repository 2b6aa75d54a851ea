/*
 * Tests the WebDAV backend against a live server and its multistatus parser without one. The live
 * test builds a folder with a unique name, files and a subfolder. It then checks listing, reading,
 * a copy by reflection, a move, free space and cleanup. A second test maps a wrong password to
 * Error.Auth and missing paths to Error.NotFound. The parser test resolves a PROPFIND body against
 * a base URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using CloudMounter.Cloud.WebDav;
using Xunit;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

/// <summary>
/// Runs against the webdav-server that tests/run.sh starts (tests/webdav.js) at CM_WEBDAV_URL,
/// user cm, password CM_WEBDAV_PASSWORD.
/// </summary>
public class WebDavTests
{
    /// <summary>
    /// A null password falls back to the environment. Any value given, such as "wrong", replaces
    /// it.
    /// </summary>
    private static WebDavOptions Options(string? password = null) => new()
    {
        Url = Environment.GetEnvironmentVariable("CM_WEBDAV_URL"),
        User = "cm",
        Password = password ?? Environment.GetEnvironmentVariable("CM_WEBDAV_PASSWORD"),
    };

    [Fact]
    public async Task WebDav_connection_does_the_file_jobs()
    {
        using var c = await Options().ConnectAsync();
        var root = c.GetRootDirectory();
        // The space in "dav …" and in "a b.txt" has to survive into listings and Ids, as the
        // asserts below show.
        var dir = c.MakeDir(root, "dav " + Guid.NewGuid().ToString("N")[..8]);
        var sub = c.MakeDir(dir, "sub");
        var a = await c.NewFileAsync(dir, "a b.txt", Text("hello"));
        await c.NewFileAsync(dir, "b.txt", Text("world!"));
        // The subfolder is listed with size 0.
        Assert.Equal([("a b.txt", 5L), ("b.txt", 6L), ("sub", 0L)], c.GetChildren(dir).Select(e => (e.GetName(), e.GetFileSize())).Order());
        Assert.Equal("hello", await ReadAsync(c, (File)c.Get(a.Id)));

        var copy = (Entry)c.GetType().GetMethod("Copy")!.Invoke(c, [a, sub, "copy.txt"])!;
        Assert.Equal("hello", await ReadAsync(c, (File)copy));
        // Move takes the old parent, the entry, the new parent and the new name. Afterwards sub
        // holds both the copy and the moved file.
        var moved = c.Move(dir, a, sub, "moved.txt", false);
        Assert.Equal(["copy.txt", "moved.txt"], c.GetChildren(sub).Select(e => e.GetName()).Order());
        Assert.True(c.GetDrive().FreeBytes > 0);
        c.Remove(moved);
        // dir still holds b.txt and sub when it is removed, yet it is gone from the root listing
        // afterwards.
        c.Remove(dir);
        Assert.DoesNotContain(dir.GetName(), c.GetChildren(root).Select(e => e.GetName()));
    }

    [Fact]
    public async Task WebDav_refuses_a_wrong_password_and_missing_paths()
    {
        await Assert.ThrowsAsync<Error.Auth>(() => Options("wrong").ConnectAsync());
        using var c = await Options().ConnectAsync();
        Assert.Throws<Error.NotFound>(() => c.Get("/none.txt"));
        await Assert.ThrowsAsync<Error.NotFound>(() => c.GetFileContentAsync(new File("/none.txt", "none.txt", 0), new MemoryStream()));
    }

    [Fact]
    public void Multistatus_answers_become_entries_below_the_drive_url()
    {
        // The first href is a bare path and the second is a full URL with %20. Both should come
        // out relative to /dav/.
        const string xml = """
            <D:multistatus xmlns:D="DAV:">
              <D:response><D:href>/dav/docs/</D:href><D:propstat><D:prop><D:resourcetype><D:collection/></D:resourcetype></D:prop></D:propstat></D:response>
              <D:response><D:href>http://host/dav/docs/a%20b.txt</D:href><D:propstat><D:prop><D:resourcetype/><D:getcontentlength>12</D:getcontentlength></D:prop></D:propstat></D:response>
            </D:multistatus>
            """;
        var entries = Connection.Parse(xml, new Uri("http://host/dav/")).Select(p => p.Entry).ToList();
        Assert.IsType<Directory>(entries[0]);
        // "/dav/docs/" becomes Id "/docs": the base path and the trailing slash are dropped. The
        // collection resourcetype makes it a Directory.
        Assert.Equal(("/docs", "docs"), (entries[0].Id, entries[0].GetName()));
        // "a%20b.txt" is unescaped to "a b.txt", and getcontentlength 12 becomes the size.
        Assert.Equal(("/docs/a b.txt", "a b.txt", 12L), (entries[1].Id, entries[1].GetName(), entries[1].GetFileSize()));
    }
}
