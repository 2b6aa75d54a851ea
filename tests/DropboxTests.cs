using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using CloudMounter.Cloud;
using CloudMounter.Cloud.Dropbox;
using Xunit;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

/// <summary>
/// Plays the browser of the sign-in flows: a fake xdg-open on PATH keeps the URI that a flow
/// opens, and the test answers the flow's loopback listener with the account's code. The classes
/// that use it share one collection, so that their sign-ins do not run at once.
/// </summary>
public static class Browser
{
    public static readonly string Temp = System.IO.Directory.CreateTempSubdirectory("signin").FullName;

    static Browser()
    {
        var open = Path.Combine(Temp, "xdg-open");
        System.IO.File.WriteAllText(open, $"#!/bin/sh\necho \"$1\" > {Temp}/url.tmp && mv {Temp}/url.tmp {Temp}/url\n");
        System.IO.File.SetUnixFileMode(open, (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", Temp + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Waits for a flow to open the browser and gives the query of the URI it opened.
    /// </summary>
    public static async Task<NameValueCollection> OpenedQueryAsync()
    {
        var url = Path.Combine(Temp, "url");
        while (!System.IO.File.Exists(url)) await Task.Delay(50);
        var query = HttpUtility.ParseQueryString(new Uri(System.IO.File.ReadAllText(url).Trim()).Query);
        System.IO.File.Delete(url);
        return query;
    }
}

/// <summary>
/// Signs in through Options' own loopback flow, with the test as the browser.
/// </summary>
[Collection("browser")]
public class DropboxTests
{
    static DropboxTests() => Environment.SetEnvironmentVariable("CM_DROPBOX_ROOT", Browser.Temp);

    /// <summary>
    /// Answers the opened authorize URI with the code, as the browser's two requests.
    /// </summary>
    private static async Task SendCodeAsync(string code)
    {
        var query = await Browser.OpenedQueryAsync();
        var redirect = $"{query["redirect_uri"]}?code={code}&state={query["state"]}";
        using var http = new HttpClient();
        await http.GetStringAsync(redirect);
        await http.GetStringAsync(new Uri(new Uri(redirect), "/token?url_with_fragment=" + Uri.EscapeDataString(redirect)));
    }

    private static async Task<T> SignInAsync<T>(Task<T> flow, string code)
    {
        await SendCodeAsync(code);
        return await flow;
    }

    [Fact]
    public async Task Dropbox_signs_in_and_does_the_file_jobs()
    {
        var code = "u" + Guid.NewGuid().ToString("N")[..8];
        var options = (Options)await SignInAsync(Options.CLOUD.CreateOptionsAsync(), code);
        Assert.Equal((code, code + "@localhost"), (options.Id, options.Account));
        Assert.True(options.DriveSpace.FreeBytes > 0);

        using var c = await options.ConnectAsync();
        var (root, dir, sub, a) = await MakeDocsAsync(c);
        Assert.Equal(11, c.GetDrive().UsedBytes);

        var copy = ((Connection)c).Copy(a, sub, "copy.txt");
        Assert.Equal("hello", await ReadAsync(c, (File)copy));
        var moved = c.Move(dir, a, sub, "copy.txt", true);
        Assert.Equal(("/docs/sub/copy.txt", "hello"), (moved.Id, await ReadAsync(c, (File)moved)));
        Assert.StartsWith("file://", await c.GetPublicLinkAsync(moved));
        c.Remove(dir);
        Assert.Empty(c.GetChildren(root));
        Assert.Throws<Error.NotFound>(() => c.Get("/docs"));
        await Assert.ThrowsAsync<Error.NotFound>(() => c.GetFileContentAsync(new File("/none.txt", "none.txt", 0), new MemoryStream()));
    }

    [Fact]
    public async Task A_refused_token_signs_in_again_but_only_to_the_same_account()
    {
        var code = "u" + Guid.NewGuid().ToString("N")[..8];
        var options = (Options)await SignInAsync(Options.CLOUD.CreateOptionsAsync(), code);

        options.CredentialPassword = "expired";
        using (await SignInAsync(options.ConnectAsync(), code))
            Assert.Equal("refresh-" + code, options.CredentialPassword);

        options.CredentialPassword = null;
        await Assert.ThrowsAsync<Error.Auth.UserMismatch>(() => SignInAsync(options.ConnectAsync(), "other"));
    }
}
