/*
 * Keeps the local folder path as serializable connection settings under the kind local. It also
 * provides a cloud factory that asks the user for that folder through a folder dialog. Each
 * connect call builds a fresh Connection over these settings, with no sign-in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudMounter.Cloud.Local
{
    [DataContract(Name = KIND)]
    public sealed class Options : BasicOptions
    {
        public const string KIND = "local";

        [DataMember(Name = "path")]
        public readonly string LocalPath;

        public override ICloud GetCloud() => CLOUD;

        /// <summary>
        /// The refresh flag is ignored, since nothing here can be refreshed.
        /// </summary>
        public override Task<ICloudConnection> ConnectAsync(bool refresh = false)
            => Task.FromResult<ICloudConnection>(new Connection(this));

        public Options(string localPath)
        {
            LocalPath = localPath;
            // Id and User both take the last path segment, e.g. C:\Data\Photos gives Photos.
            Id = User = Path.GetFileName(LocalPath);
        }

        public override bool IsConfigured => !string.IsNullOrEmpty(LocalPath);

        public override List<Tuple<string, string>> ShareMenuItems(bool isFolder) => null;

        public override bool IsExpiredWritable => true;

        public static readonly ICloud CLOUD = new CloudImpl();

        private sealed class CloudImpl : ICloud
        {
            public string Kind => KIND;

            public Task<BasicOptions> CreateOptionsAsync() => Task.FromResult(CreateOptions());

            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Local folder");

            private BasicOptions CreateOptions()
            {
                using var fb = new FolderBrowserDialog
                {
                    ShowNewFolderButton = true
                };

                // Any result other than OK, such as closing the dialog, ends setup by throwing
                // Error.Auth.Cancelled.
                if (fb.ShowDialog() == DialogResult.OK)
                {
                    return new Options(fb.SelectedPath);
                }

                throw new Error.Auth.Cancelled();
            }
        }
    }
}
