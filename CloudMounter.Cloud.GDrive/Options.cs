/*
 * Holds one Google Drive account's settings and opens connections to it. Each connection request
 * runs AuthAsync. On first use, AuthAsync signs in with tokens kept in a file store keyed by
 * brokerUser, reads the account's name, id and e-mail into the settings, and caches the
 * initializer. Later calls reuse the cached initializer. The shared CLOUD instance creates new
 * settings through the same sign-in, using a fresh GUID as the key.
 */
using CloudMounter.Cloud;
using CloudMounter.Utils;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Http;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using log4net;
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CloudMounter.Cloud.GDrive {

	[DataContract(Name = KIND)]
	public sealed class Options : CloudOptions {

		public const string KIND = "googledrive";

		private const string CLIENT_ID = "YOUR_CLIENT_ID.apps.googleusercontent.com";
		private const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
		private const string TOKEN_PATH = "CloudMounter\\GDrive.Auth";
		/// <summary>
		/// Names the setting that points the Drive and userinfo services at another address.
		/// </summary>
		public const string SERVICE_URI_VARIABLE = "CM_GDRIVE_URI";

		public static readonly ICloud CLOUD = new CloudImpl();

		private static readonly string[] SCOPES = new[] {
									Oauth2Service.Scope.UserinfoEmail, Oauth2Service.Scope.UserinfoProfile,
									DriveService.Scope.Drive, DriveService.Scope.DriveFile, DriveService.Scope.DriveMetadata };

		/// <summary>
		/// Deserialization moves a stored "user" value into brokerUser. The getter returns null, so
		/// serialization writes no key under this name.
		/// </summary>
		[DataMember(Name = "user")]
		private string user {
			get => null;
			set => brokerUser = value;
		}
		private string brokerUser;

		public Options(string brokerUser) {
			this.brokerUser = brokerUser;
		}

		public override string CredentialUser {
			get => Account;
			set => Account = value;
		}

		/// <summary>
		/// The password slot carries the token-store key rather than a password. Setting it changes
		/// the key that later sign-ins use.
		/// </summary>
		public override string CredentialPassword {
			get => brokerUser;
			set => brokerUser = value;
		}

		public static async Task<Options> AuthenticateAsync(string user = null) {
			// Without a user, a new hyphenated GUID becomes the key, so each such call gets its
			// own token entry.
			Options options = new Options(user ?? Guid.NewGuid().ToString("D"));
			await options.AuthAsync().ConfigureAwait(false);
			return options;
		}

		public override ICloud GetCloud() {
			return CLOUD;
		}

		protected override async Task<ICloudConnection> ConnectToCloudAsync(bool silent = false) {
			BaseClientService.Initializer initializer = await AuthAsync().ConfigureAwait(false);
			return new Connection(new DriveService(initializer), this);
		}

		private BaseClientService.Initializer initializer = null;
		private async Task<BaseClientService.Initializer> AuthAsync() {
			// initializer is assigned only after the user info is read. If sign-in or the
			// user-info request fails, it stays null and the next call tries again.
			if (initializer == null) { // authenticate
				UserCredential credential;
				try {
					credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
						new ClientSecrets { ClientId = CLIENT_ID, ClientSecret = CLIENT_SECRET },
						SCOPES, brokerUser,
						CancellationToken.None,
						new FileDataStore(TOKEN_PATH)).ConfigureAwait(false);
				} catch (Google.Apis.Auth.OAuth2.Responses.TokenResponseException e) {
					LogManager.GetLogger("drive.gdrive." + Id).Error("Authentication failed or user canceled authentication.", e);
					throw new Error.Auth.Cancelled { options = this };
				}
				BaseClientService.Initializer newInitializer = new BaseClientService.Initializer {
					HttpClientInitializer = credential,
					ApplicationName = "CloudMounter",
					// Unset, the services use Google's own addresses.
					BaseUri = Environment.GetEnvironmentVariable(SERVICE_URI_VARIABLE)
				};
				Userinfo userinfo;
				try {
					userinfo = await new Oauth2Service(newInitializer).Userinfo.V2.Me.Get().ExecuteAsync().ConfigureAwait(false);
				} catch (Google.GoogleApiException e) when (e.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized) {
					throw new Error.Auth { options = this };
				}
				User = userinfo.Name;
				Id = userinfo.Id;
				Account = userinfo.Email;
				initializer = newInitializer;
			}
			return initializer;
		}

		public override bool IsExpiredWritable => true;

		public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) {
			return new List<Tuple<string, string>> {
				new Tuple<string, string> ("copylink", "msg150"),
				new Tuple<string, string> ("showon", "msg149")
			};
		}

		/// <summary>
		/// Stores the reported space figures and returns the same object.
		/// </summary>
		internal DriveInfo UpdateDriveSpace(DriveInfo info) {
			return DriveSpace = info;
		}

		private sealed class CloudImpl : ICloud {
			public string Kind => KIND;

			public async Task<BasicOptions> CreateOptionsAsync() => await Options.AuthenticateAsync().ConfigureAwait(false);

			public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Google Drive");
		}

	}

}
