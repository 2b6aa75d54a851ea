/*
 * Keeps a Box account's settings and turns them into a connection. AuthenticateAsync signs in
 * through the browser and a loopback listener, fetches the user and drive space, and returns new
 * options. ConnectToCloudAsync later trades the stored refresh token for a fresh one and builds a
 * Connection on the Box client. When Box reports that refresh token as expired, it signs in again,
 * requires the same account Id, takes over the new token and user name, and starts over. CloudImpl
 * lets the app create these options by signing in.
 */
using Box.Sdk.Gen;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Box
{
    /// <summary>
    /// A Box account, signed in by the browser through a loopback listener. Only the refresh token
    /// is kept; Box gives a new one on each refresh, and one that has expired asks for a new
    /// sign-in to the same account.
    /// </summary>
    [DataContract(Name = "box")]
    public class BoxOptions : CloudOptions
    {
        public const string KIND = "box";
        public static readonly ICloud CLOUD = new CloudImpl();

        private const string ClientId = "YOUR_BOX_CLIENT_ID";
        private const string ClientSecret = "YOUR_BOX_CLIENT_SECRET";
        private const string LoopbackHost = "http://127.0.0.1:52476/";
        private const string SuccessHtml = "Received verification code. You may now close this window.";

        /// <summary>
        /// The current refresh token. It is replaced on each connect and read and written through
        /// CredentialPassword.
        /// </summary>
        private string token;

        private BoxOptions(string token) => this.token = token;

        public override ICloud GetCloud() => CLOUD;

        private static BoxOAuth NewAuth() => new(new OAuthConfig(ClientId, ClientSecret));

        protected override async Task<ICloudConnection> ConnectToCloudAsync(bool silent = false)
        {
            var auth = NewAuth();
            try
            {
                // Box hands back a new refresh token on each refresh, so the field takes it before
                // the client is built on the same auth object.
                token = (await auth.RefreshTokenAsync(token).ConfigureAwait(false)).RefreshToken;
                return new Connection(new BoxClient(auth), this);
            }
            catch (BoxApiException e)
            {
                var error = BoxException.TryGetException(e);
                // Only an expired refresh token leads to a new sign-in; every other Box error is
                // rethrown as BoxException maps it.
                if (error.ErrorCode != BoxStatusCode.RefreshExpired)
                    throw error;
                LogManager.GetLogger(ConnectionId).Warn("Box refresh token expired, re-authenticating", e);
            }

            var options = await AuthenticateAsync().ConfigureAwait(false);
            // A sign-in to a different account would swap the drive's contents, so it ends in
            // UserMismatch and the stored token stays as it was.
            if (Id != options.Id)
                throw new Error.Auth.UserMismatch { options = this };

            token = options.token;
            User = options.User;
            // Runs the refresh again with the token just obtained, so the connection is made on
            // the same path as a normal connect.
            return await ConnectToCloudAsync(silent).ConfigureAwait(false);
        }

        [DataMember(Name = "token")]
        private string userToken
        {
            // Stored settings set the token through this member, while writing the settings out
            // gives null here; the token is read back through CredentialPassword.
            get => null;
            set => token = value;
        }

        internal DriveInfo UpdateDriveSpace(DriveInfo info) => DriveSpace = info;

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

        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) => new();

        private sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            public async Task<BasicOptions> CreateOptionsAsync()
                => await AuthenticateAsync().ConfigureAwait(false);

            public string GetHumanReadableKind(ILocalizer localizer)
                => localizer.Localize("Box");
        }

        /// <summary>
        /// Opens Box's sign-in page in the browser and takes the code from its redirect to the
        /// loopback listener; a failed or refused sign-in ends in Error.Auth.Cancelled.
        /// </summary>
        public static async Task<BoxOptions> AuthenticateAsync(CancellationToken cancellationToken = default)
        {
            var auth = NewAuth();
            AccessToken tokens;
            try
            {
                // The listener must be on the same address passed as RedirectUri below, since Box
                // sends the browser back there with the code and state.
                using var http = new HttpListener { Prefixes = { LoopbackHost } };
                // A random state, 32 hex digits in the "N" format, ties the redirect to this
                // sign-in; an answer with any other value is refused.
                var expectedState = Guid.NewGuid().ToString("N");
                http.Start();
                // Cancelling aborts the listener, which makes the wait for the redirect throw; the
                // catch below turns that into Error.Auth.Cancelled.
                cancellationToken.Register(http.Abort);
                Process.Start(new ProcessStartInfo {
                    FileName = auth.GetAuthorizeUrl(new GetAuthorizeUrlOptions { RedirectUri = LoopbackHost, State = expectedState }),
                    UseShellExecute = true
                });

                // Waits for exactly one request: the first one to reach the listener is taken as
                // the redirect.
                var context = await http.GetContextAsync().ConfigureAwait(false);
                var query = context.Request.QueryString;
                var buffer = Encoding.UTF8.GetBytes(SuccessHtml);
                context.Response.ContentType = "text/html";
                // The browser gets the closing page before the answer is checked, so the page
                // appears even when the sign-in is refused.
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                context.Response.OutputStream.Close();

                if (query["state"] != expectedState || string.IsNullOrEmpty(query["code"]))
                    throw new Error.Auth.Cancelled();
                tokens = await auth.GetTokensAuthorizationCodeGrantAsync(query["code"]).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not Error)
            {
                // Listener, browser, network and token-exchange failures all end as
                // Error.Auth.Cancelled; exceptions of type Error pass through unchanged.
                throw new Error.Auth.Cancelled();
            }

            var box = new BoxClient(auth);
            // The user lookup is outside the try, so its failures reach the caller unchanged.
            var me = await box.Users.GetUserMeAsync().ConfigureAwait(false);
            var options = new BoxOptions(tokens.RefreshToken) { Id = me.Id, User = me.Name, Account = me.Login };
            // GetDrive already stores the space through UpdateDriveSpace; this assignment puts the
            // same value there again.
            options.DriveSpace = new Connection(box, options).GetDrive();
            return options;
        }
    }
}
