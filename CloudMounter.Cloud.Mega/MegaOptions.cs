/*
 * Settings of a Mega drive: the account's e-mail and, only until it signs in, its password. Sign-in
 * gives a session that is kept as the credential; a later connect resumes it silently and signs in
 * with the password again only when it has expired.
 */
using log4net;
using Mega;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace CloudMounter.Cloud.Mega
{
    [DataContract(Name = "mega")]
    public sealed class MegaOptions : CloudOptions
    {
        public const string KIND = "mega";
        public static readonly ICloud CLOUD = new CloudImpl();

        /// <summary>
        /// The session is the stored credential; it is read and written through CredentialPassword.
        /// </summary>
        private string session;

        public MegaOptions()
        {
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Not a DataMember, so it is not stored with the settings; it is also cleared after a
        /// successful sign-in.
        /// </summary>
        public string Password { get; set; }

        public override ICloud GetCloud() => CLOUD;

        protected override async Task<ICloudConnection> ConnectToCloudAsync(bool silent = false)
        {
            var mega = new MegaClient();
            try
            {
                // Resumes the stored session first, so a working session needs no password.
                await mega.LoginAsync(session).ConfigureAwait(false);
            }
            catch (MegaException e) when (e.IsAuthError)
            {
                LogManager.GetLogger(ConnectionId).Info("Mega session expired, signing in", e);
                // Without a password there is nothing to sign in with, so the user is asked
                // through Error.Auth.
                if (string.IsNullOrEmpty(Password))
                    throw new Error.Auth { options = this };
                try
                {
                    // A fresh sign-in with the e-mail and password replaces the stored session.
                    session = await mega.LoginAsync(Account, Password).ConfigureAwait(false);
                }
                catch (MegaException)
                {
                    throw new Error.Auth { options = this };
                }
                // The password is dropped as soon as a session exists.
                Password = null;
            }
            var connection = new Connection(mega, this);
            // Fetching the drive checks the session and fills in the account e-mail and space
            // before the connection is handed out; a failure here stops the connect.
            connection.GetDrive();
            return connection;
        }

        internal DriveInfo UpdateDriveSpace(DriveInfo info) => DriveSpace = info;

        public override string CredentialUser
        {
            get => Account;
            set => Account = value;
        }

        public override string CredentialPassword
        {
            get => session;
            set => session = value;
        }

        public override bool IsExpiredWritable => true;

        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) => null;

        private sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            public Task<BasicOptions> CreateOptionsAsync() => Task.FromResult((BasicOptions)new MegaOptions());

            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Mega");
        }
    }
}
