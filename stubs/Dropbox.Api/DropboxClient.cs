// Stand-in for the Dropbox .NET SDK (Dropbox.Api), which no registry here serves: only the members
// that CloudMounter.Cloud.Dropbox calls. Each account keeps its files in a folder named after its id, below
// CM_DROPBOX_ROOT (or a "dropbox" folder in the temp folder).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
    public sealed class DropboxClientConfig
    {
        public DropboxClientConfig(string userAgent) => UserAgent = userAgent;

        public string UserAgent { get; }
        public HttpClient HttpClient { get; set; }
    }

    public sealed class DropboxClient : IDisposable
    {
        internal const string AccessPrefix = "access-";
        internal const string RefreshPrefix = "refresh-";
        private readonly string token;

        /// <summary>
        /// The config, HttpClient and user agent included, is ignored here, whereas the real client
        /// sends its requests through them.
        /// </summary>
        public DropboxClient(string oauth2RefreshToken, string appKey, DropboxClientConfig config)
            : this(oauth2RefreshToken, appKey) { }

        /// <summary>
        /// An expired access token is not refreshed by a server call as in the real client; the
        /// refresh token is used instead, and it names the same account.
        /// </summary>
        public DropboxClient(string oauth2AccessToken, string oauth2RefreshToken, DateTime oauth2AccessTokenExpiresAt, string appKey)
            : this(oauth2AccessTokenExpiresAt > DateTime.UtcNow ? oauth2AccessToken : oauth2RefreshToken, appKey) { }

        private DropboxClient(string token, string appKey)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentNullException(nameof(token));
            this.token = token;
            Users = new UsersRoutes(this);
            Files = new FilesRoutes(this);
            Sharing = new SharingRoutes(this);
        }

        public UsersRoutes Users { get; }
        public FilesRoutes Files { get; }
        public SharingRoutes Sharing { get; }

        internal string AccountId
            => new[] { AccessPrefix, RefreshPrefix }.Where(token.StartsWith).Select(p => token.Substring(p.Length)).FirstOrDefault()
               ?? throw new AuthException("invalid_access_token/");

        /// <summary>
        /// The account's folder, made on first use.
        /// </summary>
        internal string Root
            => System.IO.Directory.CreateDirectory(Path.Combine(
                Environment.GetEnvironmentVariable("CM_DROPBOX_ROOT") ?? Path.Combine(Path.GetTempPath(), "dropbox"),
                AccountId)).FullName;

        internal string LocalPath(string path) => Root + path;

        public void Dispose() { }
    }
}

namespace Dropbox.Api.Users
{
    public sealed class Name
    {
        public string DisplayName { get; init; }
    }

    public sealed class FullAccount
    {
        public string AccountId { get; init; }
        public string Email { get; init; }
        public Name Name { get; init; }
    }

    public sealed class SpaceUsage
    {
        public ulong Used { get; init; }
        public ulong Allocated { get; init; }
    }

    public sealed class UsersRoutes
    {
        private readonly DropboxClient client;
        internal UsersRoutes(DropboxClient client) => this.client = client;

        public Task<FullAccount> GetCurrentAccountAsync()
            => Task.FromResult(new FullAccount
            {
                AccountId = client.AccountId,
                Email = client.AccountId + "@localhost",
                Name = new Name { DisplayName = client.AccountId },
            });

        /// <summary>
        /// Used is what the account's files take; the rest of the disk is allocated to it.
        /// </summary>
        public Task<SpaceUsage> GetSpaceUsageAsync()
        {
            var root = client.Root;
            var used = (ulong)new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return Task.FromResult(new SpaceUsage { Used = used, Allocated = used + (ulong)new System.IO.DriveInfo(root).AvailableFreeSpace });
        }
    }
}

namespace Dropbox.Api.Sharing
{
    public sealed class SharedLinkMetadata
    {
        public string Url { get; init; }
    }

    public sealed class SharingRoutes
    {
        private readonly DropboxClient client;
        internal SharingRoutes(DropboxClient client) => this.client = client;

        /// <summary>
        /// The link is the file's address on this machine.
        /// </summary>
        public async Task<SharedLinkMetadata> CreateSharedLinkWithSettingsAsync(string path)
        {
            // A second call for the same path gives the same link again, whereas the real route
            // answers that a link already exists.
            await client.Files.GetMetadataAsync(path).ConfigureAwait(false);
            return new SharedLinkMetadata { Url = new Uri(client.LocalPath(path)).AbsoluteUri };
        }
    }
}
