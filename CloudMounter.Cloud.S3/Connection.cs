/*
 * The S3 storage as a cloud connection. An entry's Id is "bucket/key"; folders are key prefixes
 * ending in "/", and at the root of an account set to the buckets root the buckets are the
 * folders, with Ids "bucket/". Each bucket is reached through a client for its own region.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Nito.AsyncEx.Synchronous;

namespace CloudMounter.Cloud.S3
{
    /// <summary>
    /// Also resolves and caches a client per bucket, so one account can reach buckets in different
    /// regions.
    /// </summary>
    public sealed class Connection : ICloudConnection, IBucketConnectionCache, IBucketResolver
    {
        /// <summary>
        /// The client built from the options. It serves bucket listing, region lookups and any
        /// bucket that has no client of its own.
        /// </summary>
        private readonly AmazonS3Client client;
        /// <summary>
        /// Clients by bucket name, filled lazily by GetBucketConnection and freed in Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, AmazonS3Client> buckets = new ConcurrentDictionary<string, AmazonS3Client>();

        public Options Options { get; }
        public BasicOptions BasicOptions => Options;

        internal Connection(AmazonS3Client client, Options options)
        {
            this.client = client;
            Options = options;
        }

        /// <summary>
        /// Splits at the first slash. "photos/trips/a.jpg" gives ("photos", "trips/a.jpg") and
        /// "photos/" gives ("photos", ""). An id without a slash is all bucket, including "" at the
        /// buckets root.
        /// </summary>
        private static (string Bucket, string Key) Split(string id)
        {
            var slash = id.IndexOf('/');
            return slash < 0 ? (id, "") : (id.Substring(0, slash), id.Substring(slash + 1));
        }

        /// <summary>
        /// Trailing slashes are dropped first, so the folder key "trips/day/" gives "day" and the
        /// file key "trips/a.jpg" gives "a.jpg".
        /// </summary>
        private static string NameOf(string key) => Path.GetFileName(key.TrimEnd('/'));

        /// <summary>
        /// Runs an S3 call and sorts its errors into the cloud's Error types.
        /// </summary>
        private T Call<T>(string id, Func<AmazonS3Client, Task<T>> call)
        {
            try
            {
                // The client is picked from the id's bucket inside the task, so errors from the
                // region lookup are sorted here too. WaitAndUnwrapException rethrows the call's
                // own exception rather than an AggregateException, so the filters below see
                // AmazonS3Exception.
                return Task.Run(() => call(GetBucketConnection(Split(id).Bucket))).WaitAndUnwrapException();
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                throw new Error.NotFound(e);
            }
            catch (AmazonS3Exception e) when (AmazonOptions.IsPasswordException(e) || e.ErrorCode == "InvalidAccessKeyId")
            {
                throw new Error.Auth { options = Options };
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new Error.AccessDenied(e);
            }
            catch (HttpRequestException e)
            {
                throw new Error.Network(e);
            }
        }

        /// <summary>
        /// Runs the blocking Call on the thread pool, which gives the async members something to
        /// await.
        /// </summary>
        private Task<T> CallAsync<T>(string id, Func<AmazonS3Client, Task<T>> call) => Task.Run(() => Call(id, call));

        // IBucketConnectionCache, IBucketResolver

        public AmazonS3Client GetBucketConnection(string bucket)
        {
            // A single bucket's client already has its region, the buckets' list needs none, and
            // an endpoint other than Amazon's serves all its buckets itself.
            if (!Options.IsBucketsRoot || !bucket.IsValidS3BucketName() || Options.GetServiceUrl() != AmazonOptions.DefaultServiceUrl)
                return client;
            // GetOrAdd keeps one client per bucket, and a bucket's first use costs a
            // GetBucketLocation request. A location that maps to no RegionEndpoint leaves the
            // bucket on the shared client.
            return buckets.GetOrAdd(bucket, b =>
                GetBucketLocation(b).ToRegionEndpoint() is Amazon.RegionEndpoint endpoint ? Connect(endpoint) : client);
        }

        /// <summary>
        /// Always asked through the main client; the thread blocks until S3 answers.
        /// </summary>
        public S3Region GetBucketLocation(string bucket)
            => Task.Run(() => client.GetBucketLocationAsync(bucket)).WaitAndUnwrapException().Location;

        public AmazonS3Client Connect(Amazon.RegionEndpoint endpoint) => Options.MakeClient(endpoint);

        // ICloudConnection

        public DriveInfo GetDrive()
        {
            // S3 sets no quota; the used size is summed only when the options ask for it.
            long? used = null;
            // Lists every object of every bucket, page by page, so the cost grows with the number
            // of objects. At the buckets root with Buckets null, the sum is 0.
            if (Options.CalcUsedSize)
                used = (Options.IsBucketsRoot ? Options.Buckets ?? [] : [Options.Bucket])
                    .Sum(b => Objects(b + "/", null).Sum(o => o.Size));
            // Free and total are long.MaxValue, and used stays null unless it was summed.
            return new DriveInfo(used, long.MaxValue, long.MaxValue);
        }

        /// <summary>
        /// The buckets root is "". A single bucket's root is "bucket/", matching the folder id
        /// form.
        /// </summary>
        public Directory GetRootDirectory()
            => new Directory(Options.IsBucketsRoot ? "" : Options.Bucket + "/", "");

        public Entry Get(string id)
        {
            var (bucket, key) = Split(id);
            // "" is the buckets root. A bucket's own id, such as "photos/", is checked by listing
            // at most one key, and any failure surfaces as one of Call's errors. Its name is ""
            // when it is the account's configured bucket, which is then the root.
            if (id == "" || key == "" && Call(id, c => c.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, MaxKeys = 1 })) != null)
                return new Directory(id, bucket == Options.Bucket || id == "" ? "" : bucket);
            // A folder may exist only as a prefix of its keys. It counts as present when any
            // object starts with it, its own marker object included.
            if (key.EndsWith("/"))
                return Objects(id, null).Any() ? new Directory(id, NameOf(key)) : throw new Error.NotFound(id);
            // Anything else is a file. Its metadata gives the size and modification time, and a
            // missing key becomes Error.NotFound.
            var meta = Call(id, c => c.GetObjectMetadataAsync(bucket, key));
            return new File(id, NameOf(key), meta.ContentLength) { Modified = meta.LastModified };
        }

        /// <summary>
        /// Flattens all pages. A null object list in a page counts as empty.
        /// </summary>
        private List<S3Object> Objects(string id, string? delimiter)
            => ListAll(id, delimiter).SelectMany(r => r.S3Objects ?? []).ToList();

        /// <summary>
        /// This is lazy: each page is fetched as the enumeration reaches it, and each page's
        /// continuation token asks for the next until S3 reports no truncation. With a "/"
        /// delimiter only the direct level is listed; without one, the whole subtree is.
        /// </summary>
        private IEnumerable<ListObjectsV2Response> ListAll(string id, string? delimiter)
        {
            var (bucket, prefix) = Split(id);
            var request = new ListObjectsV2Request { BucketName = bucket, Prefix = prefix, Delimiter = delimiter };
            ListObjectsV2Response response;
            do
            {
                response = Call(id, c => c.ListObjectsV2Async(request));
                yield return response;
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated);
        }

        public IEnumerable<Entry> GetChildren(Directory parent)
        {
            // At the buckets root the children are the buckets, each a folder with id "name/".
            if (parent.Id == "")
                return Call("", c => c.ListBucketsAsync()).Buckets.Select(b => new Directory(b.BucketName + "/", b.BucketName)).ToList();
            var bucket = Split(parent.Id).Bucket;
            var children = new List<Entry>();
            foreach (var response in ListAll(parent.Id, "/"))
            {
                // Common prefixes are the direct subfolders. With parent "photos/trips/", the
                // prefix "trips/day/" becomes folder "photos/trips/day/" named "day".
                children.AddRange((response.CommonPrefixes ?? []).Select(p => new Directory(bucket + "/" + p, NameOf(p))));
                // Keys ending in "/" are folder markers, such as the ones MakeDir writes, the
                // parent's own included. They are not listed as files.
                children.AddRange((response.S3Objects ?? []).Where(o => !o.Key.EndsWith("/"))
                    .Select(o => new File(bucket + "/" + o.Key, NameOf(o.Key), o.Size) { Modified = o.LastModified }));
            }
            return children;
        }

        public Entry Copy(Entry source, Directory destination, string name)
        {
            // Folder targets end in "/" so they fit the folder id form. Destination "photos/" with
            // name "b" gives "photos/b/" for a folder and "photos/b" for a file.
            var target = destination.Id + name + (source is Directory ? "/" : "");
            if (source is File)
            {
                CopyObject(source.Id, target);
                // The size comes from the source entry, not from S3.
                return new File(target, name, source.GetFileSize());
            }
            // Each object under the source prefix is copied with the prefix swapped. With source
            // "photos/a/", object "a/x/y.txt" and target "photos/b/", the copy is
            // "photos/b/x/y.txt", and the marker "a/" maps to "photos/b/".
            foreach (var o in Objects(source.Id, null))
                CopyObject(Split(source.Id).Bucket + "/" + o.Key, target + o.Key.Substring(Split(source.Id).Key.Length));
            return new Directory(target, name);
        }

        private void CopyObject(string from, string to)
        {
            var (sourceBucket, sourceKey) = Split(from);
            var (bucket, key) = Split(to);
            // The destination id picks the client, so a copy between buckets is sent through the
            // destination bucket's client.
            Call(to, c => c.CopyObjectAsync(sourceBucket, sourceKey, bucket, key));
        }

        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            // S3 has no rename: the objects are copied to the new key, then removed.
            var moved = Copy(source, destination, name);
            // Remove runs only after Copy has returned, so a copy that throws leaves the source in
            // place.
            Remove(source);
            return moved;
        }

        public void Remove(Entry source)
        {
            var (bucket, key) = Split(source.Id);
            if (source is File)
            {
                Call(source.Id, c => c.DeleteObjectAsync(bucket, key));
                return;
            }
            // Every object under the prefix is deleted with its own request, the folder marker
            // included.
            foreach (var o in Objects(source.Id, null))
                Call(source.Id, c => c.DeleteObjectAsync(bucket, o.Key));
            // Key "" means the entry is a whole bucket. The bucket is deleted only after its
            // objects, since S3 deletes only empty buckets.
            if (key == "")
                Call(source.Id, c => c.DeleteBucketAsync(bucket));
        }

        public Directory MakeDir(Directory parent, string name)
        {
            // At the buckets root a new folder is a new bucket. Elsewhere it is an empty object
            // whose key ends in "/".
            if (parent.Id == "")
                Call("", c => c.PutBucketAsync(name));
            else
                Put(parent.Id + name + "/", new MemoryStream());
            return new Directory(parent.Id + name + "/", name);
        }

        private void Put(string id, Stream content)
        {
            var (bucket, key) = Split(id);
            // The body is signed whole rather than in chunks, which S3-compatible servers take too.
            Call(id, c => c.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, InputStream = content, AutoCloseStream = false, UseChunkEncoding = false }));
        }

        public File NewFile(Directory parent, string name)
        {
            // An empty object makes the file, so its size starts at 0.
            Put(parent.Id + name, new MemoryStream());
            return new File(parent.Id + name, name, 0);
        }

        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default)
        {
            // Starts at size 0; SetFileContentAsync then records the uploaded length.
            var file = new File(parent.Id + name, name, 0);
            await SetFileContentAsync(file, content, cancellationToken).ConfigureAwait(false);
            return file;
        }

        public Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
        {
            var (bucket, key) = Split(file.Id);
            // The lambda returns true only to fit CallAsync's signature.
            return CallAsync(file.Id, async c =>
            {
                // The response and its stream are disposed once the copy into content is done.
                using var response = await c.GetObjectAsync(bucket, key, cancellationToken).ConfigureAwait(false);
                await response.ResponseStream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
                return true;
            });
        }

        public Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default)
            => Task.Run(() =>
            {
                Put(file.Id, content);
                // The size is taken from content.Length, so the stream must be one that reports
                // its length.
                file.SetFileSize(content.Length);
            }, cancellationToken);

        /// <summary>
        /// Path-style address: the service URL without its trailing slash, then "/", then bucket
        /// and key.
        /// </summary>
        private string Link(Entry entry) => Options.GetServiceUrl().TrimEnd('/') + "/" + entry.Id;

        private Task<string> SetAclAsync(Entry entry, S3CannedACL acl)
        {
            var (bucket, key) = Split(entry.Id);
            return CallAsync(entry.Id, async c =>
            {
                // Once S3 accepts the ACL, the entry's address is the result.
                await c.PutACLAsync(new PutACLRequest { BucketName = bucket, Key = key, CannedACL = acl }).ConfigureAwait(false);
                return Link(entry);
            });
        }

        /// <summary>
        /// Makes the file readable by anyone and gives its address.
        /// </summary>
        public Task<string> GetPublicLinkAsync(Entry entry) => SetAclAsync(entry, S3CannedACL.PublicRead);

        /// <summary>
        /// Sets the entry back to private. Like GetPublicLinkAsync, it returns the address.
        /// </summary>
        public Task<string> MakePrivateAsync(Entry entry) => SetAclAsync(entry, S3CannedACL.Private);

        /// <summary>
        /// Builds the address only; no request is made and the ACL is left unchanged.
        /// </summary>
        public Task<string> GetWebViewLink(Entry source) => Task.FromResult(Link(source));

        public void Dispose()
        {
            // Cached values may be the shared client itself or repeats of one client. Distinct and
            // the filter dispose each cached client once, and the shared client is disposed last.
            foreach (var c in buckets.Values.Distinct().Where(c => c != client)) c.Dispose();
            client.Dispose();
        }
    }
}
