/*
 * Drives a OneDrive sign-in from start to finish. It starts the options flow, takes the query the
 * browser fixture opened, and posts a made-up code back to its redirect URI so the flow can
 * finish. It then checks the account, the drive space and the token cache file. Next it connects
 * silently and runs the shared content helpers. Last, it deletes the cache so that a silent
 * connect fails.
 */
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
        // The code is "u" plus 8 hex digits of a new Guid. It comes back as the account name with
        // "@localhost" appended and is looked for in the cache file.
        var code = "u" + Guid.NewGuid().ToString("N")[..8];
        // The flow is started but not awaited yet, so that the test can answer the redirect while
        // the flow waits for it.
        var flow = Options.CLOUD.CreateOptionsAsync();
        var query = await Browser.OpenedQueryAsync();
        // The form carries the code together with the state echoed from the opened query. This
        // lets the pending flow accept the answer.
        using (var http = new HttpClient())
            await http.PostAsync(query["redirect_uri"], new FormUrlEncodedContent(new[] { KeyValuePair.Create("code", code), KeyValuePair.Create("state", query["state"]) }));
        var options = (Options)await flow;
        Assert.Equal(code + "@localhost", options.Account);
        Assert.True(options.DriveSpace.FreeBytes > 0);
        Assert.Contains(code, System.IO.File.ReadAllText(Options.TokenStore.FilePath));

        // A plain connect is silent: it finds the account and its token in the cache file.
        using var c = await options.ConnectAsync();
        var docs = await MakeDocsAsync(c);
        var (_, _, sub, a) = docs;
        Assert.Equal(11, c.GetDrive().UsedBytes);
        // The cast to Connection reaches Copy on the OneDrive type. The entry that is moved back
        // keeps a's Id, as the next assert checks.
        var moved = await MoveOverCopyAndRemoveAsync(c, docs, ((Connection)c).Copy(a, sub, "copy.txt"));
        Assert.Equal(a.Id, moved.Id);

        // Without its cache entry a silent connect can't sign in.
        System.IO.File.Delete(Options.TokenStore.FilePath);
        // This only shows the auth error once the cache file behind the first connect is gone.
        await Assert.ThrowsAsync<Error.Auth>(() => options.ConnectAsync());
    }
}
