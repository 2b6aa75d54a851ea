// Stand-in for the Dropbox .NET SDK (Dropbox.Api), which no registry here serves: only the members
// that CloudMounter.Cloud.Dropbox calls. The OAuth server is not rebuilt: the authorize URI carries the request as the
// service reads it, and the code exchange gives tokens for the code it is given, whose account id
// is the code itself.
using System;
using System.Threading.Tasks;
using System.Web;

namespace Dropbox.Api
{
    public enum OAuthResponseType { Code }

    public enum TokenAccessType { Offline }

    public enum IncludeGrantedScopes { None }

    public sealed class OAuth2Response
    {
        public string AccessToken { get; init; }
        public string RefreshToken { get; init; }
        public DateTime? ExpiresAt { get; init; }
        public string Uid { get; init; }
    }

    public sealed class PKCEOAuthFlow
    {
        public Uri GetAuthorizeUri(OAuthResponseType responseType, string clientId, string redirectUri, string state,
            bool forceReapprove, bool disableSignup, string requireRole, bool forceReauthentication,
            TokenAccessType tokenAccessType, string[] scopeList, IncludeGrantedScopes includeGrantedScopes)
            => new($"https://www.dropbox.com/oauth2/authorize?response_type=code&client_id={Uri.EscapeDataString(clientId)}" +
                   $"&redirect_uri={Uri.EscapeDataString(redirectUri)}&state={Uri.EscapeDataString(state)}&token_access_type=offline");

        /// <summary>
        /// Reads the code from the redirect, after checking that it answers this sign-in.
        /// </summary>
        public Task<OAuth2Response> ProcessCodeFlowAsync(Uri responseUri, string appKey, string redirectUri, string state)
        {
            var query = HttpUtility.ParseQueryString(responseUri.Query);
            if (query["state"] != state || !responseUri.AbsoluteUri.StartsWith(redirectUri, StringComparison.Ordinal))
                throw new ArgumentException("The redirect does not answer this sign-in", nameof(responseUri));
            var code = query["code"];
            if (string.IsNullOrEmpty(code))
                throw new OAuth2Exception(query["error"] ?? "no code");
            return Task.FromResult(new OAuth2Response
            {
                AccessToken = DropboxClient.AccessPrefix + code,
                RefreshToken = DropboxClient.RefreshPrefix + code,
                ExpiresAt = DateTime.UtcNow.AddHours(4),
                Uid = code,
            });
        }
    }

    public class OAuth2Exception : Exception
    {
        public OAuth2Exception(string message) : base(message) { }
    }

    /// <summary>
    /// The token is not one that the service gave.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    /// <summary>
    /// An error answer of a route; the message holds its error tag, such as "path/not_found/".
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}
