// Stand-in for the Box .NET SDK (Box.Sdk.Gen), which no registry here serves: only the members
// that CloudMounter.Cloud.Box calls. The OAuth server is not rebuilt: the code exchange gives tokens for the code it
// is given, whose user id is the code itself; a refresh token it did not give has expired.
using System;
using System.Threading.Tasks;

namespace Box.Sdk.Gen
{
    public sealed class OAuthConfig
    {
        public OAuthConfig(string clientId, string clientSecret) => ClientId = clientId;

        public string ClientId { get; }
    }

    public sealed class GetAuthorizeUrlOptions
    {
        public string RedirectUri { get; init; }
        public string State { get; init; }
    }

    public sealed class AccessToken
    {
        public string AccessTokenField { get; init; }
        public string RefreshToken { get; init; }
    }

    public sealed class BoxOAuth
    {
        internal const string AccessPrefix = "access-";
        private const string RefreshPrefix = "refresh-";
        private readonly OAuthConfig config;

        public BoxOAuth(OAuthConfig config) => this.config = config;

        internal AccessToken Token { get; private set; }

        public string GetAuthorizeUrl(GetAuthorizeUrlOptions options)
            => $"https://account.box.com/api/oauth2/authorize?response_type=code&client_id={Uri.EscapeDataString(config.ClientId)}" +
               $"&redirect_uri={Uri.EscapeDataString(options.RedirectUri)}&state={Uri.EscapeDataString(options.State)}";

        private AccessToken Issue(string userId)
            => Token = new AccessToken { AccessTokenField = AccessPrefix + userId, RefreshToken = RefreshPrefix + userId };

        public Task<AccessToken> GetTokensAuthorizationCodeGrantAsync(string authorizationCode)
            => Task.FromResult(Issue(authorizationCode));

        public Task<AccessToken> RefreshTokenAsync(string refreshToken)
            => refreshToken != null && refreshToken.StartsWith(RefreshPrefix, StringComparison.Ordinal)
                ? Task.FromResult(Issue(refreshToken.Substring(RefreshPrefix.Length)))
                : throw new BoxApiException(400, """{"error":"invalid_grant","error_description":"Refresh token has expired"}""");
    }
}
