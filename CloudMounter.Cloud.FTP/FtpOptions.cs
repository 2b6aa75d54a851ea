/*
 * Settings of an FTP server drive: host, port, user and password. ConnectAsync signs in with
 * FluentFTP and wraps the client in a Connection; a refused sign-in gives Error.Auth.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Exceptions;

namespace CloudMounter.Cloud.FTP
{
    [DataContract(Name = "ftp")]
    public sealed class FtpOptions : BasicOptions
    {
        public const string KIND = "ftp";

        public static readonly ICloud CLOUD = new CloudImpl();

        [DataMember(Name = "host")]
        public string Host { get; set; }

        /// <summary>
        /// Defaults to 21, the standard FTP port.
        /// </summary>
        [DataMember(Name = "port")]
        public int Port { get; set; } = 21;

        [DataMember(Name = "password")]
        public string Password { get; set; }

        public FtpOptions()
        {
            // Each new options object gets its own random id.
            Id = Guid.NewGuid().ToString();
        }

        public override string CredentialPassword { get => Password; set => Password = value; }

        /// <summary>
        /// Only a host is needed for the drive to count as configured.
        /// </summary>
        public override bool IsConfigured => !string.IsNullOrEmpty(Host);

        public override bool IsExpiredWritable => false;

        /// <summary>
        /// FTP drives offer no share menu items.
        /// </summary>
        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) => null;

        public override ICloud GetCloud() => CLOUD;

        public override async Task<ICloudConnection> ConnectAsync(bool refresh = false)
        {
            var client = new FtpClient(Host, User, Password, Port);
            try
            {
                // Connect blocks, so it runs on the thread pool.
                await Task.Run(client.Connect).ConfigureAwait(false);
            }
            catch (FtpAuthenticationException)
            {
                // A refused sign-in disposes the client before Error.Auth reaches the caller with
                // these options; other connect failures pass through unchanged.
                client.Dispose();
                throw new Error.Auth { options = this };
            }
            return new Connection(client, this);
        }

        sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            public Task<BasicOptions> CreateOptionsAsync() => Task.FromResult((BasicOptions)new FtpOptions());

            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("FTP");
        }
    }
}
