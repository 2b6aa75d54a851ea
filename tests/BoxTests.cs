/*
 * Tests the Box connection end to end. The sign-in flow is started, and the test answers its
 * loopback redirect as the browser would. The resulting options then connect and run the shared
 * CloudContent file checks. A second test checks how BoxException.TryGetException maps API error
 * bodies to status codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Box.Sdk.Gen;
using CloudMounter.Cloud;
using CloudMounter.Cloud.Box;
using Xunit;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

[Collection("browser")]
public class BoxTests
{
    /// <summary>
    /// Reading Browser.Temp also runs Browser's static constructor, so the xdg-open script is on
    /// PATH before any Box flow opens a URI.
    /// </summary>
    static BoxTests() => Environment.SetEnvironmentVariable("CM_BOX_ROOT", Browser.Temp);

    [Fact]
    public async Task Box_signs_in_and_does_the_file_jobs()
    {
        var code = "u" + Guid.NewGuid().ToString("N")[..8];
        // This call is not awaited yet, because the flow completes only after the redirect below
        // reaches its listener.
        var flow = BoxOptions.CLOUD.CreateOptionsAsync();
        var query = await Browser.OpenedQueryAsync();
        using (var http = new HttpClient())
            await http.GetStringAsync($"{query["redirect_uri"]}?code={code}&state={query["state"]}");
        var options = (BoxOptions)await flow;
        Assert.Equal((code, code + "@localhost"), (options.Id, options.Account));
        Assert.True(options.DriveSpace.FreeBytes > 0);

        using var c = await options.ConnectAsync();
        var docs = await MakeDocsAsync(c);
        var (root, _, sub, a) = docs;
        Assert.IsType<CloudMounter.Cloud.Directory>(c.Get(sub.Id));
        // The 11 bytes are "hello" (5) plus "world!" (6).
        Assert.Equal(11, c.GetDrive().UsedBytes);

        await MoveOverCopyAndRemoveAsync(c, docs, ((Connection)c).Copy(a, sub, "copy.txt"));
        c.MakeDir(root, "docs");
        // The first MakeDir succeeds because the helper removed "docs"; making the same name again
        // in root must throw.
        Assert.Throws<BoxException>(() => c.MakeDir(root, "docs"));
    }

    [Fact]
    public void Box_errors_are_sorted_by_their_message()
    {
        var expired = BoxException.TryGetException(new BoxApiException("""{"error":"invalid_grant","message":"Refresh token has expired"}"""));
        Assert.Equal((BoxStatusCode.RefreshExpired, "Refresh token has expired"), (expired.ErrorCode, expired.Message));
        // A body that is not JSON falls to Unknown and keeps the raw text as its message.
        var other = BoxException.TryGetException(new BoxApiException("not json"));
        Assert.Equal((BoxStatusCode.Unknown, "not json"), (other.ErrorCode, other.Message));
    }
}
