/*
 * Tests the S3 backend through the cloud connection API. On the unsigned endpoint it runs a whole
 * bucket life: files, a drive limited to one bucket, a copy reached by reflection, a move, and
 * public and private links. On the signed endpoint it checks how SDK errors are sorted and that
 * missing keys come out as NotFound. A pure test covers the helpers for bucket names, prefixes and
 * regions. Bucket names get a random suffix so that runs don't collide.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.S3;
using CloudMounter.Cloud;
using CloudMounter.Cloud.S3;
using Xunit;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;

using static CloudMounter.Tests.CloudContent;

namespace CloudMounter.Tests;

/// <summary>
/// Runs against the local S3 servers (moto) that tests/run.sh starts: the one at CM_S3_ENDPOINT
/// takes any key, the one at CM_S3_AUTH_ENDPOINT checks signatures made with CM_S3_KEY and
/// CM_S3_SECRET.
/// </summary>
public class S3Tests
{
    /// <summary>
    /// Falls back to port 4568 when the variable is unset.
    /// </summary>
    private static readonly string Endpoint = Environment.GetEnvironmentVariable("CM_S3_ENDPOINT") ?? "http://localhost:4568";

    /// <summary>
    /// The unsigned server accepts any key pair, so both parts are "any".
    /// </summary>
    private static AmazonOptions Options()
        => new() { Endpoint = Endpoint, AccessKey = "any", SecretKey = "any" };

    /// <summary>
    /// The secret is supplied by the caller. A wrong one makes the signature fail, while the real
    /// one comes from CM_S3_SECRET. The access key falls back to an empty string.
    /// </summary>
    private static AmazonOptions SignedOptions(string secret)
        => new()
        {
            Endpoint = Environment.GetEnvironmentVariable("CM_S3_AUTH_ENDPOINT") ?? "http://localhost:4569",
            AccessKey = Environment.GetEnvironmentVariable("CM_S3_KEY") ?? "", SecretKey = secret,
        };

    [Fact]
    public async Task S3_connection_does_the_file_jobs_in_a_bucket()
    {
        var options = Options();
        using var c = await options.ConnectAsync();
        var root = c.GetRootDirectory();
        // At the root, MakeDir creates a bucket. "cm-" plus 8 lowercase hex digits gives 11
        // characters, which fits the S3 naming rules.
        var bucket = c.MakeDir(root, "cm-" + Guid.NewGuid().ToString("N")[..8]);
        Assert.Contains(bucket.GetName(), c.GetChildren(root).Select(e => e.GetName()));

        var docs = c.MakeDir(bucket, "docs");
        var a = await c.NewFileAsync(docs, "a.txt", Text("hello"));
        await c.NewFileAsync(docs, "b.txt", Text("world!"));
        // Sizes are the lengths of "hello" (5) and "world!" (6). Order sorts the tuples by name
        // first.
        Assert.Equal([("a.txt", 5L), ("b.txt", 6L)], c.GetChildren(docs).Select(e => (e.GetName(), e.GetFileSize())).Order());
        Assert.Equal(["docs"], c.GetChildren(bucket).Select(e => e.GetName()));
        Assert.Equal("hello", await ReadAsync(c, (File)c.Get(a.Id)));
        // A drive of the one bucket stays on the endpoint.
        var single = Options();
        // Setting Bucket makes that bucket the drive's root, so its top level is just "docs".
        single.Bucket = bucket.GetName();
        using (var b = await single.ConnectAsync())
            Assert.Equal(["docs"], b.GetChildren(b.GetRootDirectory()).Select(e => e.GetName()));

        // Copy is not on the static type of c, so it is found and invoked by reflection.
        var copy = (Entry)c.GetType().GetMethod("Copy")!.Invoke(c, [a, bucket, "copy.txt"])!;
        var moved = c.Move(docs, copy, docs, "renamed.txt", false);
        Assert.Equal(["a.txt", "b.txt", "renamed.txt"], c.GetChildren(docs).Select(e => e.GetName()).Order());
        Assert.Equal("hello", await ReadAsync(c, (File)moved));

        // The link addresses the object on the endpoint; only a public object opens without a key.
        var web = new HttpClient();
        // Before anything is made public, the link answers 403 to an unsigned GET.
        var link = await c.GetWebViewLink(a);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await web.GetAsync(link)).StatusCode);
        // GetPublicLinkAsync gives back the same URL and also makes the object readable. The GET
        // that follows therefore succeeds.
        Assert.Equal(link, await c.GetPublicLinkAsync(a));
        Assert.Equal("hello", await web.GetStringAsync(link));
        // MakePrivateAsync reverses that, so the same link is refused again.
        await ((Connection)c).MakePrivateAsync(a);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await web.GetAsync(link)).StatusCode);

        // docs goes before the bucket, because S3 deletes only empty buckets.
        c.Remove(docs);
        c.Remove(bucket);
        Assert.DoesNotContain(bucket.GetName(), c.GetChildren(root).Select(e => e.GetName()));
    }

    [Fact]
    public async Task S3_errors_are_sorted_into_cloud_errors()
    {
        // A wrong secret surfaces as a raw AmazonS3Exception, which IsPasswordException
        // recognises.
        var e = await Assert.ThrowsAsync<AmazonS3Exception>(() => SignedOptions("wrong").ConnectAsync());
        Assert.True(AmazonOptions.IsPasswordException(e));
        // An InvalidAccessKeyId code does not count as a password error.
        Assert.False(AmazonOptions.IsPasswordException(new AmazonS3Exception("x") { ErrorCode = "InvalidAccessKeyId" }));

        using var c = await SignedOptions(Environment.GetEnvironmentVariable("CM_S3_SECRET")!).ConnectAsync();
        var bucket = c.MakeDir(c.GetRootDirectory(), "cm-" + Guid.NewGuid().ToString("N")[..8]);
        // This Id lies under the bucket but names no object. Both Get and a content read map that
        // to Error.NotFound.
        Assert.Throws<Error.NotFound>(() => c.Get(bucket.Id + "none.txt"));
        await Assert.ThrowsAsync<Error.NotFound>(() => c.GetFileContentAsync(new File(bucket.Id + "none.txt", "none.txt", 0), new MemoryStream()));
        c.Remove(bucket);
    }

    [Fact]
    public void Bucket_names_and_prefixes_follow_the_S3_rules()
    {
        // Without a Bucket, or with "/", the drive lists buckets. "/" itself is not a valid bucket
        // name.
        Assert.True(Options().IsBucketsRoot);
        Assert.True(new AmazonOptions { Bucket = "/" }.IsBucketsRoot);
        Assert.False("/".IsValidS3BucketName());
        Assert.True("photos".IsValidS3BucketName());
        // DropPrefix strips a leading prefix and throws ArgumentException when the string doesn't
        // start with it.
        Assert.Equal("a/b", "docs/a/b".DropPrefix("docs/"));
        Assert.Throws<ArgumentException>(() => "docs/a".DropPrefix("x/"));
        Assert.Equal(Amazon.RegionEndpoint.EUWest1, S3Region.EUW1.ToRegionEndpoint());
        // A region name that isn't known gives no SDK endpoint.
        Assert.Null(S3Region.FindValue("nowhere-1").ToRegionEndpoint());
    }
}
