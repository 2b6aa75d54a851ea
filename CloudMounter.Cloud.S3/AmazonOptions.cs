/*
 * Holds the stored settings of an S3 connection and turns them into SDK clients and a connection.
 * Options reads the bucket, access key and a protected secret through its data contract.
 * ConnectAsync builds a path-style client for the service URL that the subclass supplies, moves it
 * to the bucket's region when a single bucket is set, and lists buckets to fill User and Buckets
 * before it wraps the client in a Connection. AmazonOptions takes the service URL from its
 * Endpoint or falls back to the default, offers share actions for files and sorts S3 errors; its
 * nested factory creates new instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Nito.AsyncEx.Synchronous;

namespace CloudMounter.Cloud.S3
{
    [DataContract]
    public abstract class Options : BasicOptions
    {
        /// <summary>
        /// Extra entropy passed to ProtectedData.Unprotect. Data protected with other entropy fails
        /// to decrypt and leaves SecretKey unset.
        /// </summary>
        static readonly byte[] entropy = new byte[] { 1, 2, 3, 4, 5 };

        [DataMember(Name = "bucket")]
        public string Bucket { get; set; }

        [DataMember(Name = "accessKey")]
        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        /// <summary>
        /// Only deserialization sets this member. The setter base64-decodes the stored value,
        /// unprotects it for the current user and decodes the bytes as UTF-8 into SecretKey. Any
        /// failure is swallowed and leaves SecretKey as it was. The getter always yields null.
        /// </summary>
        [DataMember(Name = "secretKey")]
        string SecretKeyEncrypted
        {
            get => null;
            set
            {
                try
                {
                    if (value != null)
                    {
                        SecretKey = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(value), entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                    }
                }
                catch { }
            }
        }

        public override string CredentialUser { get => AccessKey; set => AccessKey = value; }
        public override string CredentialPassword { get => SecretKey; set => SecretKey = value; }

        [DataMember(Name = "calcUsedSize")]
        public bool CalcUsedSize { get; set; }
        public List<string> Buckets { get; private set; }

        public Options()
        {
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// The region lookup is skipped when IsBucketsRoot holds, because then there is no single
        /// bucket to locate.
        /// </summary>
        public override Task<ICloudConnection> ConnectAsync(bool refresh = false)
        {
            var client = MakeClient(!IsBucketsRoot);
            try
            {
                Update(client);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            return Task.FromResult((ICloudConnection)new Connection(client, this));
        }

        public void Update()
        {
            using var client = MakeClient(false);
            Update(client);
        }

        internal AmazonS3Client MakeClient(AmazonS3Config config)
        {
            return new AmazonS3Client(AccessKey, SecretKey, config);
        }

        internal AmazonS3Client MakeClient(Amazon.RegionEndpoint endpoint)
        {
            var config = new AmazonS3Config()
            {
                RegionEndpoint = endpoint
            };
            return MakeClient(config);
        }

        /// <summary>
        /// ForcePathStyle puts the bucket name in the URL path instead of the host name. When
        /// withRegionEndpoint is set, the service is Amazon's own (a region endpoint would replace
        /// any other service URL) and the name passes V2 validation, the bucket location is
        /// fetched with a blocking call and mapped through ToRegionEndpoint. The first client is
        /// disposed and a new one is built on the same config, which now carries that region.
        /// </summary>
        internal AmazonS3Client MakeClient(bool withRegionEndpoint)
        {
            var config = new AmazonS3Config
            {
                ForcePathStyle = true,
                ServiceURL = GetServiceUrl(),
            };

            var client = MakeClient(config);
            if (withRegionEndpoint && GetServiceUrl() == AmazonOptions.DefaultServiceUrl && AmazonS3Util.ValidateV2Bucket(Bucket))
            {
                GetBucketLocationResponse response;
                try
                {
                    response = Task.Run(() => client.GetBucketLocationAsync(
                        Bucket,
                        default
                    )).WaitAndUnwrapException();
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
                config.RegionEndpoint = response.Location.ToRegionEndpoint();
                client.Dispose();
                client = MakeClient(config);
            }
            return client;
        }

        void Update(AmazonS3Client client)
        {
            try
            {
                // WaitAndUnwrapException blocks and rethrows the task's own exception rather than
                // an AggregateException, so the catch below receives an AmazonS3Exception
                // directly.
                var response = Task.Run(() => client.ListBucketsAsync()).WaitAndUnwrapException();

                User = response.Owner.DisplayName;
                Buckets = response.Buckets.Select(b => b.BucketName).ToList();
            }
            catch (AmazonS3Exception ex)
            {
                // An access denied error leaves User and Buckets untouched, so Buckets stays null
                // if no earlier listing succeeded.
                if (ex.ErrorCode != "AccessDenied")
                {
                    throw;
                }
            }
        }

        public override bool IsConfigured
        {
            get { return !string.IsNullOrEmpty(AccessKey); }
        }
        
        /// <summary>
        /// An empty bucket or a lone slash counts as the buckets root rather than as a single named
        /// bucket.
        /// </summary>
        public bool IsBucketsRoot { get => string.IsNullOrEmpty(Bucket) || Bucket == "/"; }
        
        public abstract string GetServiceUrl();
    }

    [DataContract(Name = "amazon")]
    public sealed class AmazonOptions: Options
    {
        public const string KIND = "AmazonS3";

        public const string DefaultServiceUrl = "https://s3.amazonaws.com";

        const string SignatureDoesNotMatch = "SignatureDoesNotMatch";

        public static readonly ICloud CLOUD = new CloudImpl();

        public override ICloud GetCloud()
        {
            return CLOUD;
        }

        public override string GetServiceUrl()
        {
            if (!string.IsNullOrEmpty(Endpoint))
            {
                return Endpoint;
            }

            return DefaultServiceUrl;
        }

        [DataMember(Name = "endpoint")]
        public string Endpoint { get; set; }

        public override bool IsExpiredWritable { get { return false; } }
        
        /// <summary>
        /// Folders get no share items. Files get three pairs of an action key and a message key.
        /// </summary>
        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder)
        {
            if (isFolder) return null;
            return new List<Tuple<string, string>>
            {
                new Tuple<string, string>("copylink", "msg163"),
                new Tuple<string, string>("public", "msg159"),
                new Tuple<string, string>("private", "msg162")
            };
        }

        /// <summary>
        /// True only for an AmazonS3Exception with code SignatureDoesNotMatch, which S3 returns
        /// when the request signature made with the secret key does not match its own.
        /// </summary>
        public static bool IsPasswordException(Exception e)
        {
            if (e is AmazonS3Exception s3e && s3e.ErrorCode == SignatureDoesNotMatch)
            {
                return true;
            }

            return false;
        }

        public static string AmazonS3ExceptionMessage(Exception e)
        {
            if (e is AmazonS3Exception s3e)
            {
                return s3e.Message;
            }

            return null;
        }

        sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            public Task<BasicOptions> CreateOptionsAsync()
            {
                return Task.FromResult((BasicOptions)new AmazonOptions());
            }

            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Amazon S3");
        }
    }
}
