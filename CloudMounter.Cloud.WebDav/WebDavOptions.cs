/*
 * Settings of a WebDAV server drive: the folder's URL, user and password. ConnectAsync reads the
 * folder once, so a refused sign-in gives Error.Auth before the drive is used.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.WebDav
{
    [DataContract(Name = "webdav")]
    public sealed class WebDavOptions : BasicOptions
    {
        public const string KIND = "webdav";

        /// <summary>
        /// One shared CloudImpl serves every WebDAV drive. GetCloud returns it, and its Kind makes
        /// ConnectionId read as "webdav." followed by the Id.
        /// </summary>
        public static readonly ICloud CLOUD = new CloudImpl();

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        public WebDavOptions()
        {
            // Each new options object gets a fresh GUID, so two drives with the same URL still
            // have different ConnectionIds.
            Id = Guid.NewGuid().ToString();
        }

        public override string CredentialPassword { get => Password; set => Password = value; }

        /// <summary>
        /// The base rule needs an Id, but a WebDAV drive counts as configured once it has a URL.
        /// </summary>
        public override bool IsConfigured => !string.IsNullOrEmpty(Url);

        public override bool IsExpiredWritable => false;

        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) => null;

        public override ICloud GetCloud() => CLOUD;

        public override Task<ICloudConnection> ConnectAsync(bool refresh = false) => Task.Run(() =>
        {
            var http = new HttpClient { BaseAddress = new Uri(Url.TrimEnd('/') + "/") };
            // The header goes on the client's defaults, so every request of this connection sends
            // user:password as UTF-8 in Base64.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{User}:{Password}")));
            var connection = new Connection(http, this);
            // The returned entry is not kept; the call is made only for any failure it raises.
            connection.Get("/");
            return (ICloudConnection)connection;
        });

        sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            public Task<BasicOptions> CreateOptionsAsync() => Task.FromResult((BasicOptions)new WebDavOptions());

            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("WebDAV");
        }
    }
}
