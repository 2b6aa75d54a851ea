/*
 * Settings of a OneDrive drive: the account that signed in through MSAL. MSAL's token cache is
 * kept in the file at TokenStore.FilePath, so a later connect finds the account and its token
 * there without asking. CM_GRAPH_URI points the Graph client, and MSAL's sign-in requests, at
 * another server (the stand-in in stubs/graph).
 */
using log4net;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.OneDrive
{
    /// <summary>
    /// Id holds the MSAL home account identifier that ConnectToCloudAsync matches against the token
    /// cache.
    /// </summary>
    [DataContract(Name = "onedrive")]
    public class Options : CloudOptions
    {
        public const string KIND = "onedrive";
        public const string GRAPH_URI_VARIABLE = "CM_GRAPH_URI";
        /// <summary>
        /// One CloudImpl is shared by every Options instance and returned by GetCloud.
        /// </summary>
        public static readonly ICloud CLOUD = new CloudImpl();

        // The application's registration with Microsoft; this build has none of its own.
        private const string ClientId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// The same scopes are asked for at sign-in and on every silent token request.
        /// </summary>
        private static readonly string[] Scopes = ["Files.ReadWrite.All", "User.Read"];
        /// <summary>
        /// Read once, when the type is first used. Changing the variable later has no effect in
        /// this process.
        /// </summary>
        private static readonly string GraphUri = Environment.GetEnvironmentVariable(GRAPH_URI_VARIABLE);

        /// <summary>
        /// Keeps MSAL's token cache in one file.
        /// </summary>
        public static class TokenStore
        {
            /// <summary>
            /// This is static, so every application built by CreateApplication shares the same
            /// file. While it is null, the cache lives only in memory.
            /// </summary>
            public static string FilePath { get; set; }

            internal static void Bind(ITokenCache cache)
            {
                // Before MSAL reads the cache, the file's contents replace it, so each access sees
                // what any application last saved.
                cache.SetBeforeAccess(args =>
                {
                    if (FilePath != null && System.IO.File.Exists(FilePath))
                        args.TokenCache.DeserializeMsalV3(System.IO.File.ReadAllBytes(FilePath));
                });
                // The file is written back only when MSAL reports a change, such as a new or
                // refreshed token. Reads that change nothing leave the file alone.
                cache.SetAfterAccess(args =>
                {
                    if (args.HasStateChanged && FilePath != null)
                        System.IO.File.WriteAllBytes(FilePath, args.TokenCache.SerializeMsalV3());
                });
            }
        }

        public override ICloud GetCloud() => CLOUD;

        public override bool IsExpiredWritable => true;

        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) => null;

        /// <summary>
        /// The assignment's value is returned, so the caller gets back the same info it stored.
        /// </summary>
        internal DriveInfo UpdateDriveSpace(DriveInfo info) => DriveSpace = info;

        protected override async Task<ICloudConnection> ConnectToCloudAsync(bool silent = false)
        {
            var app = CreateApplication();
            // Picks the cached account whose home account identifier equals this drive's Id. Other
            // accounts in the same file are ignored.
            var account = (await app.GetAccountsAsync().ConfigureAwait(false))
                .FirstOrDefault(a => a.HomeAccountId.Identifier == Id);
            try
            {
                // A missing account is raised as the same MSAL exception as an expired token, so
                // both take the one path below.
                if (account == null)
                    throw new MsalUiRequiredException("no_account", "The account is not in the token cache");
                // The token is dropped here. The call only proves that a token can be had without
                // the user; TokenProvider asks again for each request.
                await app.AcquireTokenSilent(Scopes, account).ExecuteAsync().ConfigureAwait(false);
            }
            catch (MsalUiRequiredException e)
            {
                LogManager.GetLogger(ConnectionId).Info("OneDrive token missing or expired", e);
                // With silent set no window may open, so the need to sign in is reported as
                // Error.Auth instead.
                if (silent)
                    throw new Error.Auth { options = this };
                account = (await SignInAsync(app).ConfigureAwait(false)).Account;
                // Signing in as a different account than the one these options belong to fails,
                // rather than connecting to another drive.
                if (account.HomeAccountId.Identifier != Id)
                    throw new Error.Auth.UserMismatch { options = this };
            }
            return await ConnectAsync(app, account).ConfigureAwait(false);
        }

        private async Task<Connection> ConnectAsync(IPublicClientApplication app, IAccount account)
        {
            // Every Graph request gets its bearer token from TokenProvider. GraphUri is passed as
            // the client's base URL.
            var graph = new GraphServiceClient(new BaseBearerTokenAuthenticationProvider(new TokenProvider(app, account)), GraphUri);
            // Goes through Connection.CallAsync, so failures here already map to the cloud's Error
            // types.
            var drive = await Connection.CallAsync(this, () => graph.Me.Drive.GetAsync()).ConfigureAwait(false);
            var connection = new Connection(graph, drive.Id, this);
            // Called once so that DriveSpace is filled, and so that a failing drive query breaks
            // the connect rather than a later call.
            connection.GetDrive();
            return connection;
        }

        private static IPublicClientApplication CreateApplication()
        {
            // Accepts both work or school and personal Microsoft accounts. Sign-in returns to a
            // localhost redirect, which the system browser flow uses.
            var builder = PublicClientApplicationBuilder.Create(ClientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri("http://localhost");
            // With CM_GRAPH_URI set, instance discovery is turned off and all of MSAL's HTTP goes
            // through SignInRedirect.
            if (GraphUri != null)
                builder = builder.WithInstanceDiscovery(false).WithHttpClientFactory(new SignInRedirect());
            var app = builder.Build();
            // Each new application is bound to the token file, so an account signed in by one is
            // found by the next.
            TokenStore.Bind(app.UserTokenCache);
            return app;
        }

        private static Task<AuthenticationResult> SignInAsync(IPublicClientApplication app, CancellationToken cancellationToken = default)
            => app.AcquireTokenInteractive(Scopes).WithUseEmbeddedWebView(false).ExecuteAsync(cancellationToken);

        /// <summary>
        /// Hands the Graph client a token of the account, refreshed by MSAL as needed.
        /// </summary>
        private sealed class TokenProvider(IPublicClientApplication app, IAccount account) : IAccessTokenProvider
        {
            public AllowedHostsValidator AllowedHostsValidator { get; } = new();

            public async Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
                => (await app.AcquireTokenSilent(Scopes, account).ExecuteAsync(cancellationToken).ConfigureAwait(false)).AccessToken;
        }

        /// <summary>
        /// Sends MSAL's requests to the server that CM_GRAPH_URI names, in place of Microsoft's sign-in.
        /// </summary>
        private sealed class SignInRedirect : DelegatingHandler, IMsalHttpClientFactory
        {
            public SignInRedirect() : base(new HttpClientHandler()) { }

            /// <summary>
            /// disposeHandler is false, so disposing a client MSAL got from here leaves this
            /// handler usable for the next one.
            /// </summary>
            public HttpClient GetHttpClient() => new(this, false);

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var graph = new Uri(GraphUri);
                // The request keeps its path and query and takes only scheme, host and port from
                // CM_GRAPH_URI. Any path in CM_GRAPH_URI is not added.
                request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = graph.Scheme, Host = graph.Host, Port = graph.Port }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }

        private sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            /// <summary>
            /// Creates options for a new drive: it signs in, records the account, then connects
            /// once.
            /// </summary>
            public async Task<BasicOptions> CreateOptionsAsync()
            {
                var app = CreateApplication();
                var result = await SignInAsync(app).ConfigureAwait(false);
                // Id takes the home account identifier, the value ConnectToCloudAsync later looks
                // for. User stays null when the token has no name claim.
                var options = new Options
                {
                    Id = result.Account.HomeAccountId.Identifier,
                    Account = result.Account.Username,
                    User = result.ClaimsPrincipal?.FindFirst("name")?.Value,
                };
                // The connection is opened only to check the account and fill DriveSpace. It is
                // disposed before the options are returned.
                using var connection = await options.ConnectAsync(app, result.Account).ConfigureAwait(false);
                return options;
            }

            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("OneDrive");
        }
    }
}
