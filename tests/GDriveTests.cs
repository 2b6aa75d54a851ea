/*
 * Runs the Google Drive connection against the service at the URI in
 * GDriveOptions.SERVICE_URI_VARIABLE. Each test signs in by writing a token into the token store
 * under a fresh user key. The tests make, list, move and remove files, follow the change feed
 * through IDeltaGetter, and check that Google-apps documents appear as read-only shortcut files.
 * The last test maps metadata to entries directly, without a server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using CloudMounter.Utils;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;
using GDriveOptions = CloudMounter.Cloud.GDrive.Options;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

/// <summary>
/// Runs against stubs/gdrive/server.js, which tests/run.sh starts at CM_GDRIVE_URI and which takes
/// the bearer token CM_GDRIVE_TOKEN. Sign-in is not rebuilt: the token is put in the token store
/// that Options reads, as a finished sign-in leaves it.
/// </summary>
public class GDriveTests
{
    /// <summary>
    /// An unset variable gives an empty token, which the server is then left to refuse.
    /// </summary>
    private static readonly string Token = Environment.GetEnvironmentVariable("CM_GDRIVE_TOKEN") ?? "";

    /// <summary>
    /// With the localizer returning each key unchanged, messages built during the tests need no
    /// resource lookup.
    /// </summary>
    static GDriveTests() => Localizer.LocalizeString = key => key;

    private static async Task<GDriveOptions> SignedIn(string token)
    {
        var user = Guid.NewGuid().ToString("D");
        // The token is stored with a one-hour lifetime issued now, so it reads back as unexpired.
        // Options finds it by the random user key.
        await new FileDataStore("CloudMounter\\GDrive.Auth").StoreAsync(user,
            new TokenResponse { AccessToken = token, ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow });
        return new GDriveOptions(user);
    }

    [Fact]
    public async Task Drive_connection_does_the_file_jobs()
    {
        var options = await SignedIn(Token);
        using var c = await options.ConnectAsync();
        Assert.Equal(("Test User", "user@localhost"), (options.User, options.Account));
        var drive = c.GetDrive();
        // 1L << 30 is 1,073,741,824 bytes.
        Assert.Equal(1L << 30, drive.TotalBytes);

        var delta = (IDeltaGetter)c;
        // This first call takes the changes made so far, so the later calls report only what this
        // test changes.
        delta.GetDelta();
        var root = c.GetRootDirectory();
        // The full 32-character Guid makes the folder name unique, so the Contains check below
        // cannot match an older run's folder.
        var dir = c.MakeDir(root, "docs " + Guid.NewGuid().ToString("N"));
        var a = await c.NewFileAsync(dir, "a.txt", Text("hello"));
        await c.NewFileAsync(dir, "b.txt", Text("world!"));
        Assert.Equal([("a.txt", 5L), ("b.txt", 6L)], c.GetChildren(dir).Select(e => (e.GetName(), e.GetFileSize())).Order());
        Assert.Contains(dir.GetName(), c.GetChildren(root).Select(e => e.GetName()));
        Assert.Equal("hello", await ReadAsync(c, (File)c.Get(a.Id)));

        var moved = c.Move(dir, a, root, "moved.txt", false);
        // A move keeps the file's id; only its parent and name change.
        Assert.Equal(a.Id, moved.Id);
        Assert.Equal(["b.txt"], c.GetChildren(dir).Select(e => e.GetName()));
        // Each changed item once, as it is now.
        Assert.Equal(["b.txt", "moved.txt"], delta.GetDelta().Keys.Select(e => e.GetName()).Where(n => n.EndsWith(".txt")).Order());

        // A Google document shows as a read-only shortcut file named after its kind.
        using var http = new HttpClient();
        // The document is created with a direct HTTP call and the same bearer token, outside the
        // connection, so the listing below must discover it.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        var created = await http.PostAsync(Environment.GetEnvironmentVariable(GDriveOptions.SERVICE_URI_VARIABLE) + "files",
            new StringContent($$"""{"name":"Plan","mimeType":"application/vnd.google-apps.document","parents":["{{dir.Id}}"]}"""));
        created.EnsureSuccessStatusCode();
        var doc = (File)c.GetChildren(dir).Single(e => e.GetName() != "b.txt");
        // The name is built as Name, then the part of the MIME type after "vnd.google-apps.", then
        // ".url": "Plan" + ".document" + ".url".
        Assert.Equal("Plan.document.url", doc.GetName());
        Assert.True(doc.IsReadOnly());
        Assert.Contains("[InternetShortcut]", await ReadAsync(c, doc));

        c.Remove(moved);
        c.Remove(dir);
        // Get by the id of a removed file throws NotFound.
        Assert.Throws<Error.NotFound>(() => c.Get(a.Id));
        // A removal comes without the file's metadata and is reported by id.
        Assert.True(delta.GetDelta()[new File(a.Id, "", 0)]);
    }

    [Fact]
    public async Task Drive_refuses_a_wrong_token_and_missing_ids()
    {
        // The server rejects the token "refused", which must surface as Error.Auth from
        // ConnectAsync.
        await Assert.ThrowsAsync<Error.Auth>(async () => await (await SignedIn("refused")).ConnectAsync());

        using var c = await (await SignedIn(Token)).ConnectAsync();
        await Assert.ThrowsAsync<Error.NotFound>(() => c.GetFileContentAsync(new File("none", "none.txt", 0), new MemoryStream()));
        await Assert.ThrowsAsync<Error.NotFound>(() => c.SetFileContentAsync(new File("none", "none.txt", 0), Text("x")));
    }

    [Fact]
    public void Drive_metadata_becomes_entries_by_mime_type()
    {
        var doc = new Google.Apis.Drive.v3.Data.File { Id = "d", Name = "Sheet", MimeType = "application/vnd.google-apps.spreadsheet" };
        Assert.Equal("Sheet.spreadsheet.url", CloudMounter.Cloud.GDrive.Metafile_ToEntry.ToFile(doc).GetName());
        var bin = new Google.Apis.Drive.v3.Data.File { Id = "b", Name = "x.bin", MimeType = "application/octet-stream", Size = 7 };
        // Size comes from the metadata's 7. Modified stays null because the metadata has no
        // modified time.
        var file = CloudMounter.Cloud.GDrive.Metafile_ToEntry.ToFile(bin, 3);
        Assert.Equal((7L, false, null), (file.Size, file.IsReadOnly(), file.Modified));
        // AsParents gives a one-item list holding the directory's id. A SharedDirectory cannot be
        // a parent, so it throws IsReadonly.
        Assert.Equal(["p"], CloudMounter.Cloud.GDrive.Directory_AsParents.AsParents(new Directory("p", "p")));
        Assert.Throws<Error.Entry.IsReadonly>(() => CloudMounter.Cloud.GDrive.Directory_AsParents.AsParents(new SharedDirectory("s", "s")));
    }
}
