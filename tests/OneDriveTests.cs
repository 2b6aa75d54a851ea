using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CloudMounter.Cloud;
using CloudMounter.Cloud.OneDrive;
using Xunit;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

[Collection("browser")]
public class OneDriveTests
{
    [Fact]
    public async Task OneDrive_signs_in_keeps_its_token_cache_and_does_the_file_jobs()
    {
        Options.TokenStore.FilePath = Path.Combine(Browser.Temp, "msal.json");
        var code = "u" + Guid.NewGuid().ToString("N")[..8];
        var flow = Options.CLOUD.CreateOptionsAsync();
        var query = await Browser.OpenedQueryAsync();
        using (var http = new HttpClient())
            await http.PostAsync(query["redirect_uri"], new FormUrlEncodedContent(new[] { KeyValuePair.Create("code", code), KeyValuePair.Create("state", query["state"]) }));
        var options = (Options)await flow;
        Assert.Equal(code + "@localhost", options.Account);
        Assert.True(options.DriveSpace.FreeBytes > 0);
        Assert.Contains(code, System.IO.File.ReadAllText(Options.TokenStore.FilePath));

        // A plain connect is silent: it finds the account and its token in the cache file.
        using var c = await options.ConnectAsync();
        var (root, dir, sub, a) = await MakeDocsAsync(c);
        Assert.Equal(11, c.GetDrive().UsedBytes);
        var copy = ((Connection)c).Copy(a, sub, "copy.txt");
        Assert.Equal("hello", await ReadAsync(c, (File)copy));
        var moved = c.Move(dir, a, sub, "copy.txt", true);
        Assert.Equal(a.Id, moved.Id);
        Assert.Equal(["copy.txt"], c.GetChildren(sub).Select(e => e.GetName()));
        Assert.Equal("hello", await ReadAsync(c, (File)moved));
        c.Remove(dir);
        Assert.Empty(c.GetChildren(root));
        Assert.Throws<Error.NotFound>(() => c.Get(dir.Id));

        // Without its cache entry a silent connect can't sign in.
        System.IO.File.Delete(Options.TokenStore.FilePath);
        await Assert.ThrowsAsync<Error.Auth>(() => options.ConnectAsync());
    }
}
