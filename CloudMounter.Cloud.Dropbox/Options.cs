/*
 * Keeps the settings for one Dropbox connection and runs the browser sign-in that creates them.
 * ConnectToCloudAsync first tries the stored token. If that fails with an auth, HTTP or argument
 * error, it falls back to AuthenticateAsync, which must return the same account Id.
 * AuthenticateAsync runs a PKCE code flow: a loopback HttpListener takes the redirect, a small
 * page passes the URL fragment back as a query string, and that URL is traded for tokens. The
 * refresh token lives in the private token field. Deserialization fills it through userToken, and
 * the credential properties expose it as the password.
 */
using static CloudMounter.Cloud.Error;
using Dropbox.Api;
using Dropbox.Api.Users;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Dropbox
{
    [DataContract(Name = "dropbox")]
    public class Options : CloudOptions
    {
        public const string KIND = "dropbox";
        /// <summary>
        /// A single shared instance, returned by GetCloud for every Options object.
        /// </summary>
        public static readonly ICloud CLOUD = new CloudImpl();
        
        private const string AppKey = "YOUR_DROPBOX_APP_KEY";
        /// <summary>
        /// Both redirect URIs share LoopbackHost's host and port, so the one listener gets both
        /// requests; the handlers compare only their paths.
        /// </summary>
        private static readonly Uri RedirectUri = new("http://127.0.0.1:52475/authorize");
        private static readonly Uri JSRedirectUri = new("http://127.0.0.1:52475/token");
        private const string LoopbackHost = "http://127.0.0.1:52475/";
        /// <summary>
        /// Served at the /authorize path; HandleJSRedirectAsync reads the url_with_fragment
        /// parameter this script sends to /token.
        /// </summary>
        private const string RedirectHtml = @"
<html>
<script type=""text/javascript"">
    function redirect()
    {
        // Append fragment as query string so that server can receive it.
        document.location.href = ""/token?url_with_fragment="" + encodeURIComponent(document.location.href);
    }
</script>
<body onload = ""redirect()"" />
</html>
";
        private const string SuccessHtml = "Received verification code. You may now close this window.";
        private const string ClientUserAgent = "CloudMounter";
        /// <summary>
        /// Set on the HttpClient of each DropboxClient built in ConnectToCloudAsync.
        /// </summary>
        private static readonly TimeSpan ClientTimeout = TimeSpan.FromHours(10);
        
        /// <summary>
        /// After AuthenticateAsync this holds the refresh token, not the short-lived access token.
        /// </summary>
        private string token;
        
        public override ICloud GetCloud() => CLOUD;

        /// <summary>
        /// Tries the saved token first and signs in again only when that attempt throws one of the
        /// three caught exception types; any other exception propagates.
        /// </summary>
        protected override async Task<ICloudConnection> ConnectToCloudAsync(bool silent = false)
        {
            var config = new DropboxClientConfig(ClientUserAgent) {
                HttpClient = new HttpClient() {
                    Timeout = ClientTimeout,
                }
            };

            try
            {
                var dropbox = new DropboxClient(token, AppKey, config);
                // This call is what checks the token; building the client alone does not prove it
                // works.
                var account = await dropbox.Users.GetCurrentAccountAsync().ConfigureAwait(false);
                Account = account.Email;
                return new Connection(dropbox, this);
            }
            catch (AuthException e)
            {
                LogManager
                    .GetLogger(ConnectionId)
                    .Warn("Dropbox authorization failed, re-authenticating", e);
            }
            catch (HttpRequestException e)
            {
                LogManager
                    .GetLogger(ConnectionId)
                    .Warn("Dropbox connection failed, re-authenticating", e);
            }
            catch (ArgumentException e)
            {
                LogManager
                    .GetLogger(ConnectionId)
                    .Info("Dropbox token missing, authenticating", e);
            }

            var options = await AuthenticateAsync().ConfigureAwait(false);

            // If the user signs in with a different account, for example Id "a" stored and "b"
            // returned, the connection fails instead of switching accounts.
            if (Id != options.Id)
                throw new Error.Auth.UserMismatch {options = this};

            // The new token and name are taken only after the Id check, so a mismatch leaves the
            // stored credentials unchanged.
            token = options.token;
            User = options.User;
            return new Connection(new DropboxClient(token, AppKey, config), this);
        }
        
        [DataMember(Name = "token")]
        private string userToken 
        {
            // Always returns null, so only reading a stored value has an effect, through the
            // setter.
            get => null;
            set
            {
                token = value;
            }
        }

        internal DriveInfo UpdateDriveSpace(DriveInfo info)
        {
            // The assignment's value is returned, so callers get back the same info they passed
            // in.
            return DriveSpace = info;
        }
        
        public override string CredentialUser
        {
            get => Account;
            set => Account = value;
        }

        public override string CredentialPassword
        {
            get => token;
            set => token = value;
        }
        
        public override bool IsExpiredWritable => true;

        /// <summary>
        /// Returns the same single entry whatever isFolder is.
        /// </summary>
        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder)
            => new() {new Tuple<string, string>("copylink", "msg150")};

        /// <summary>
        /// Yields one result per rule, and the rules compare without regard to case, so ".DROPBOX"
        /// matches the first rule and not the second.
        /// </summary>
        protected override IEnumerable<bool> TempFilesMatchRules(string name)
        {
            yield return name.Equals(".dropbox", StringComparison.InvariantCultureIgnoreCase);
            yield return name.Equals(".dropbox.attr", StringComparison.InvariantCultureIgnoreCase);
        }

        private sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;
            /// <summary>
            /// Static, so a new CreateOptionsAsync call cancels the sign-in begun by any earlier
            /// call.
            /// </summary>
            private static CancellationTokenSource cancellationTokenSource;

            public async Task<BasicOptions> CreateOptionsAsync()
            {
                if (cancellationTokenSource != null)
                {
                    // Cancelling triggers the callback that aborts the earlier listener, which
                    // frees the loopback port before a new listener binds it.
                    await cancellationTokenSource.CancelAsync().ConfigureAwait(false);
                    cancellationTokenSource.Dispose();
                }
                
                cancellationTokenSource = new CancellationTokenSource();
                return await Options
                    .AuthenticateAsync(cancellationTokenSource.Token)
                    .ConfigureAwait(false);
            }

            public string GetHumanReadableKind(ILocalizer localizer)
                => localizer.Localize("Dropbox");
        }

        /// <summary>
        /// Used only by AuthenticateAsync, which sets the remaining fields.
        /// </summary>
        private Options(string token) => this.token = token;

        private static async Task<OAuth2Response> AuthenticateOAuth2Async(CancellationToken cancellationToken = default)
        {
            try
            {
                using var http = new HttpListener { Prefixes = { LoopbackHost } };
                // A random 32-hex-digit value, put in the authorize URI and passed again to
                // ProcessCodeFlowAsync so the redirect's state can be checked against it.
                var expectedState = Guid.NewGuid().ToString("N");
                var oauthFlow = new PKCEOAuthFlow();

                // The offline access type asks for a refresh token, which becomes the stored
                // token.
                var authorizeUri = oauthFlow.GetAuthorizeUri(
                    OAuthResponseType.Code, AppKey, RedirectUri.ToString(), expectedState,
                    true, false, null, false, TokenAccessType.Offline, null, IncludeGrantedScopes.None
                );
                // Started before the browser opens so the redirect cannot arrive before anyone is
                // listening.
                http.Start();

                if (cancellationToken != default)
                {
                    // Aborting makes the pending GetContextAsync throw; the catch below then turns
                    // the cancellation into a null result.
                    cancellationToken.Register(http.Abort);
                }

                // Opens the authorize URL in the default browser through the shell.
                Process.Start(new ProcessStartInfo {
                    FileName = authorizeUri.ToString(),
                    UseShellExecute = true
                });

                // The order matters: the browser first hits /authorize, and the page served there
                // then calls /token.
                await HandleOAuth2RedirectAsync(http).ConfigureAwait(false);
                var redirectUri = await HandleJSRedirectAsync(http).ConfigureAwait(false);

                var tokenResult = await oauthFlow.ProcessCodeFlowAsync(
                    redirectUri, AppKey, RedirectUri.ToString(), expectedState
                ).ConfigureAwait(false);

                http.Stop();
                return tokenResult;
            }
            catch { /* ignored */ }

            // Every failure, cancellation included, ends here.
            return null;
        }

        public static async Task<Options> AuthenticateAsync(CancellationToken cancellationToken = default)
        {
            OAuth2Response auth = await AuthenticateOAuth2Async(cancellationToken)
                .ConfigureAwait(false);
            
            // A null result from any failure in the flow is reported as a cancelled sign-in.
            if (auth is null)
                throw new Error.Auth.Cancelled();

            var dropbox = new DropboxClient(auth.AccessToken, auth.RefreshToken, auth.ExpiresAt!.Value, AppKey);
            var account = await dropbox.Users.GetCurrentAccountAsync().ConfigureAwait(false);

            var options = new Options(auth.RefreshToken)
            {
                Id = auth.Uid,
                User = account.Name.DisplayName,
                Account = account.Email,
            };
            // Fills DriveSpace through a temporary connection that uses the new client.
            options.DriveSpace = new Connection(dropbox, options).GetDrive();
            return options;
        }

        private static async Task HandleOAuth2RedirectAsync(HttpListener http)
        {
            var context = await http.GetContextAsync().ConfigureAwait(false);

            // Requests for other paths are skipped until the redirect path arrives.
            while (context.Request.Url!.AbsolutePath != RedirectUri.AbsolutePath)
                context = await http.GetContextAsync().ConfigureAwait(false);

            await WriteResponseAsync(context, RedirectHtml).ConfigureAwait(false);
        }

        private static async Task<Uri> HandleJSRedirectAsync(HttpListener http)
        {
            var context = await http.GetContextAsync().ConfigureAwait(false);

            while (context.Request.Url!.AbsolutePath != JSRedirectUri.AbsolutePath)
                context = await http.GetContextAsync().ConfigureAwait(false);

            await WriteResponseAsync(context, SuccessHtml).ConfigureAwait(false);
            // The parameter holds the full redirect URL, fragment included, which the code flow
            // parses for the code and state.
            return new Uri(context.Request.QueryString["url_with_fragment"]!);
        }

        private static async Task WriteResponseAsync(HttpListenerContext context, string content)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(content);
            var response = context.Response;
            response.ContentType = "text/html";

            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            // Closing the output stream completes the response to the browser.
            response.OutputStream.Close();
        }
    }
}
