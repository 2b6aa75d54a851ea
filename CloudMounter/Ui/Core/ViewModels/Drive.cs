using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CloudMounter.Cloud;
using CloudMounter.Mounter;
using CloudMounter.Mounter.Crypto;
using DokanNet;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;

namespace CloudMounter.Ui.Core.ViewModels
{
    /// <summary>
    /// Per-path states that the shell extension shows as overlays (upload, error, download).
    /// </summary>
    public sealed class EntryStatuses
    {
        private readonly ConcurrentDictionary<string, Verbs.IconOverlay> statuses = new ConcurrentDictionary<string, Verbs.IconOverlay>();

        /// <summary>
        /// With addSlashToEnd, the path also matches as a folder, with a separator at its end.
        /// </summary>
        public bool Contains(string path, Verbs.IconOverlay overlay, bool addSlashToEnd)
            => (statuses.TryGetValue(path, out var status) && status == overlay)
               || (addSlashToEnd && statuses.TryGetValue(path + "\\", out status) && status == overlay);

        public void Set(string path, Verbs.IconOverlay? status)
        {
            if (status is { } s) statuses[path] = s;
            else statuses.TryRemove(path, out _);
        }
    }

    /// <summary>
    /// One drive of the list: its options, and its mount while it is mounted.
    /// </summary>
    public sealed class Drive : PropertyObservable, IUserNotifier
    {
        private static readonly ILog logger = LogManager.GetLogger(nameof(Drive));
        private IMountedDrive mounted;
        private bool isMounted;
        private bool writeProtected;
        private int uploadCount;

        public Drive(Options options)
        {
            Options = options;
        }

        public Options Options { get; }
        public string ConnectionId => Options.CloudOptions.ConnectionId;
        public string Name => Options.Label;
        public string Letter => Options.Letter;
        public string MountPoint => Options.GetMountPoint();
        public int UploadCount => uploadCount;
        public EntryStatuses EntryStatuses { get; } = new EntryStatuses();
        public IFolderAPI FolderCryptoAPI => mounted?.CryptoApi;
        public bool IsPro => CloudMounter.Ui.Activator.Activator.Instance.IsPro;

        /// <summary>
        /// Folders are encrypted only on a drive mounted for writing.
        /// </summary>
        public bool AllowEncryption => IsMounted && !writeProtected;

        public bool IsMounted
        {
            get => isMounted;
            private set => SetField(ref isMounted, value);
        }

        /// <summary>
        /// Without a pro licence, only the clouds whose options are writable after expiry are
        /// mounted for writing.
        /// </summary>
        private async Task MountAsync()
        {
            try
            {
                writeProtected = !IsPro && !Options.CloudOptions.IsExpiredWritable;
                var drive = await Options.MountAsync(writeProtected, this);
                mounted = drive;
                IsMounted = true;
                OnPropertyChanged(nameof(Letter));
                // A drive that ends on its own (the driver unmounted it) is shown unmounted.
                _ = drive.Task.ContinueWith(task =>
                {
                    if (mounted != drive)
                        return;
                    mounted = null;
                    IsMounted = false;
                });
            }
            catch (Exception ex)
            {
                logger.Error($"Mount '{Name}':" + ex.Message);
                ShowNotifyMessage(Name, ex.Message, BalloonIcon.Error);
            }
        }

        public void Mounted(DokanInstance instance) => logger.Info($"Mounted '{Name}' on {Options.Letter}:");

        public void SetEntryStatus(string path, Verbs.IconOverlay? status) => EntryStatuses.Set(path, status);

        public void CountUploads(int change)
        {
            Interlocked.Add(ref uploadCount, change);
            OnPropertyChanged(nameof(UploadCount));
        }

        public void Unmount()
        {
            var drive = mounted;
            mounted = null;
            drive?.Unmount();
            IsMounted = false;
        }

        /// <summary>
        /// The state chosen here is the one restored at the next start.
        /// </summary>
        public async void ToggleMountState()
        {
            Options.ShouldMount = !IsMounted;
            if (IsMounted)
                Unmount();
            else
                await MountAsync();
        }

        public async void RestoreMountState()
        {
            if (Options.ShouldMount)
                await MountAsync();
        }

        /// <summary>
        /// The saved passwords of the drive's encrypted folders go with the drive.
        /// </summary>
        public void CleanupAfterDelete() => Options.RemoveEncryptCredentials();

        private async Task<string> OnEntryAsync(string path, Func<ICloudConnection, Entry, Task<string>> action)
        {
            var drive = (DriveImpl)mounted.CryptoApi;
            var entry = drive.ResolveMeta(path, false) ?? throw new Error.NotFound(path);
            return await action(drive.Cloud, entry).ConfigureAwait(false);
        }

        public Task<string> GetWebViewLinkAsync(string path) => OnEntryAsync(path, (cloud, entry) => cloud.GetWebViewLink(entry));

        public Task<string> GetPublicLinkAsync(string path) => OnEntryAsync(path, (cloud, entry) => cloud.GetPublicLinkAsync(entry));

        /// <summary>
        /// A public link makes the file public, so this gives the link too.
        /// </summary>
        public Task<string> MakePublicAsync(string path) => GetPublicLinkAsync(path);

        public Task<string> MakePrivateAsync(string path)
            => OnEntryAsync(path, (cloud, entry) => cloud is CloudMounter.Cloud.S3.Connection s3
                ? s3.MakePrivateAsync(entry)
                : throw new NotSupportedException(cloud.BasicOptions.GetCloud().Kind));

        public void ShowNotifyMessage(string title, string message, BalloonIcon icon = BalloonIcon.Info)
            => Application.Current.Dispatcher.InvokeAsync(() => ((MainWindow)Application.Current.MainWindow)?.ShowBalloon(title, message, icon));
    }
}
