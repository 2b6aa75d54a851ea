/*
 * Keeps one view model for the app's cloud drives. It loads drive options from a JSON file in the
 * local app-data folder, builds a Drive and a tray submenu item for each, and writes the list back
 * when drives are added, removed or toggled. Load must run before anything reads Drives. A named
 * shared bool array mirrors each drive letter's mounted state for a shell extension, and drive
 * PropertyChanged events keep it current. Shell requests arrive as strings: GetContextMenuAsync
 * lists the verbs that apply to a path, and HandleVerbAsync either answers icon-overlay queries at
 * once or queues encryption and sharing work on the UI dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CloudMounter.Cloud;
using CloudMounter.Cloud.Dropbox;
using CloudMounter.Cloud.FTP;
using CloudMounter.Cloud.GDrive;
using CloudMounter.Cloud.Local;
using CloudMounter.Cloud.OneDrive;
using CloudMounter.Cloud.Mega;
using CloudMounter.Cloud.S3;
using CloudMounter.Cloud.WebDav;
using CloudMounter.Cloud.Box;
using CloudMounter.Mounter;
using CloudMounter.Mounter.Crypto;
using CloudMounter.Ui.Converters;
using CloudMounter.Ui.Crypto;
using log4net;
using SharedMemory;
using static CloudMounter.Mounter.Verbs;
using System.Windows.Threading;
using CloudMounter.Ui.Activator;
using CloudMounter.Utils;
using static CloudMounter.Utils.WizardModel;
using Hardcodet.Wpf.TaskbarNotification;

using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Appstatico;
using CloudMounter.Mounter.Dokan;
using CloudMounter.Ui.Core.ViewModels;
using CloudMounter.Utils.Helpers;
using DokanNet;
using Path = System.IO.Path;
using Options = CloudMounter.Mounter.Options;
using System.Windows.Media.Imaging;
using CloudMounter.Ui.Properties;
using Microsoft.Win32;

namespace CloudMounter.Ui.Model
{
    /// <summary>
    /// Reached only through Instance, because the constructor is private. The single instance owns
    /// the named shared buffer and the config file.
    /// </summary>
    public class Model : PropertyObservable, IDisposable
    {
        #region privates

        private static readonly ILog logger = LogManager.GetLogger(nameof(Model));
        /// <summary>
        /// Name of the value written under the per-user Run key. ShouldStartAppOnLogin checks only
        /// whether this value exists.
        /// </summary>
        private const string REGISTRY_ENTRY_NAME = "CloudMounter";
        /// <summary>
        /// Save skips writing when the app-data drive reports fewer free bytes than this, which is
        /// 5 × 1024 × 1024.
        /// </summary>
        internal const ulong DriveMinimumSpace = 5242880UL;
        /// <summary>
        /// Lazy&lt;T&gt; with the default thread-safety mode builds the Model once, on the first
        /// access to Instance, even if several threads ask at the same time.
        /// </summary>
        public static readonly Lazy<Model> _instance = new Lazy<Model>(() => new Model());

        private Model()
        {
            // Points the OneDrive token cache at a file in the local app-data folder as soon as
            // the singleton is first built.
            CloudMounter.Cloud.OneDrive.Options.TokenStore.FilePath = Path.Combine(AppDataFolder.Local, "msal.json");
        }


        /// <summary>
        /// Concrete option types the JSON serializer must know to round-trip the cloud options
        /// inside each saved Options. If a saved type is missing from this list, reading fails, and
        /// ReadConfig logs the error and returns no drives.
        /// </summary>
        private static readonly IList<Type> knownTypes = new List<Type>
        {
            typeof (FtpOptions), typeof (AmazonOptions), typeof (CloudMounter.Cloud.Dropbox.Options),
            typeof (CloudMounter.Cloud.GDrive.Options),
            typeof (CloudMounter.Cloud.OneDrive.Options), typeof (WebDavOptions), typeof (CloudMounter.Cloud.Local.Options), typeof (MegaOptions),
            typeof (BoxOptions)
        };

        /// <summary>
        /// Save replaces this file and ReadConfig reads it. It holds one JSON array of Options.
        /// </summary>
        public static readonly string DrivesConfigPath = Path.Combine(AppDataFolder.Local, "drives.json");
        private SharedArray<bool> sharedDrives;         // this shared buffer hold drives statuses for Shell extension
        private const string SHARED_DRIVES_NAME = @"Local\CloudMounterDrives";       // name used in shell extension

        #endregion


        #region Model singleton primary values

        public static Model Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// The UI dispatcher. Work running on background threads hands dialogs, alerts, clipboard
        /// writes and URL opening to it.
        /// </summary>
        private static Dispatcher Dispatcher => Application.Current.Dispatcher;

        #endregion


        #region Fields
        /// <summary>
        /// Adapter passed to GetHumanReadableKind, so each cloud kind label is looked up through
        /// L.Text.
        /// </summary>
        public class KindLocalizer : ILocalizer
        {
            public string Localize(string text)
            {
                return L.Text(text);
            }
        }
        private Drive _selectedDrive;
        private Visibility _logMenuVisibility;
        private Visibility _encMenuVisibility;

        /// <summary>
        /// Opened writable once and kept for the model's lifetime. Both accessors of
        /// ShouldStartAppOnLogin use this handle.
        /// </summary>
        private readonly RegistryKey startOnLoginKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

        /// <summary>
        /// Starts as the resting icon. UpdateUploads switches it to the sync icon while any upload
        /// is pending.
        /// </summary>
        private object _trayIcon = MainWindow.Icon_Rest;

        #endregion


        #region Properties


        /// <summary>
        /// Reading checks only that the Run value exists, not which path it holds. Setting true
        /// writes the running executable's path plus the /nowindow switch. Setting false deletes
        /// the value; with throwOnMissingValue false, nothing happens when the value is already
        /// absent.
        /// </summary>
        public bool ShouldStartAppOnLogin
        {
            get { return startOnLoginKey.GetValue(REGISTRY_ENTRY_NAME) != null; }
            set
            {
                SetField(() =>
                {
                    if (value)
                    {
                        // Process is IDisposable, so the handle used to read MainModule is
                        // released right after the path is taken.
                        using (var currentProc = System.Diagnostics.Process.GetCurrentProcess())
                        {
                            startOnLoginKey.SetValue(REGISTRY_ENTRY_NAME, currentProc.MainModule.FileName + " /nowindow");
                        }
                    }
                    else
                    {
                        startOnLoginKey.DeleteValue(REGISTRY_ENTRY_NAME, false);
                    }
                });
            }
        }

        public Drive SelectedDrive
        {
            get { return _selectedDrive; }
            set { SetField(ref _selectedDrive, value); }
        }

        /// <summary>
        /// Null until Load runs. Save and Shutdown check for null and skip drive work before that.
        /// </summary>
        public FastObservableCollection<Drive> Drives { get; private set; }
        /// <summary>
        /// Holds one tray submenu item per drive. Items are added and removed together with the
        /// matching entry in Drives.
        /// </summary>
        public ObservableCollection<MenuItem> MenuItems { get; private set; }
        /// <summary>
        /// True only while the activator's license status equals this exact literal. ShowWorkingTab
        /// is its negation.
        /// </summary>
        public bool ShowSplashTab => Activator.Activator.Instance.LicenseStatus == "+STARTING";
        public bool ShowWorkingTab => !ShowSplashTab;

        /// <summary>
        /// Fixed to Hidden, so no local-folder add button is shown. GetButtons also offers no
        /// local-folder button.
        /// </summary>
        public Visibility AddLocalFolderDriveButtonVisibility => Visibility.Hidden;

        public Visibility LogMenuVisibility
        {
            get => _logMenuVisibility;
            set => SetField(ref _logMenuVisibility, value);
        }

        /// <summary>
        /// ConnectionsMenu_SubmenuOpened sets this each time a drive submenu opens.
        /// </summary>
        public Visibility EncryptionMenuVisibility
        {
            get => _encMenuVisibility; 
            set => SetField(ref _encMenuVisibility, value);
        }

        #endregion


        #region Logic

        /// <summary>
        /// Starts adding a drive of the given cloud kind. For the mega kind it first refuses on a
        /// 32-bit OS or on Windows before 10 build 19041, showing an error box and writing a log
        /// line. Every other kind goes straight to the cloud's own options dialog. Any exception,
        /// including one from CreateOptionsAsync, is logged and swallowed, because the button Click
        /// handler that calls this does not await it.
        /// </summary>
        private async Task AddNewDriveAsync(ICloud cloud)
        {
            try
            {
                if (cloud.Kind == "mega")
                {
                    var os = Environment.OSVersion;
                    if (!Environment.Is64BitOperatingSystem)
                    {
                        MessageBox.Show(L.Text("msg179"), os.Platform.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
                        logger.Error($"Add '{cloud.Kind}' drive on '{os.Platform}'");
                        return;
                    }
                    // Example: version 10.0.18363 is blocked because its major is 10 and its build
                    // is below 19041. Version 10.0.19041 passes. Version 6.3 is blocked by the
                    // major check alone.
                    var isBeforeBuild19041 = os.Version.Major < 10 || (os.Version.Major == 10 && os.Version.Build < 19041);
                    if (isBeforeBuild19041)
                    {
                        MessageBox.Show(L.Text("msg180"), os.VersionString, MessageBoxButton.OK, MessageBoxImage.Error);
                        logger.Error($"Add '{cloud.Kind}' drive on '{os.VersionString}'");
                        return;
                    }
                }
                // A null result, such as a cancelled dialog, is ignored by AddNewDrive.
                AddNewDrive(await cloud.CreateOptionsAsync());
            }
            catch (Exception ex)
            {
                logger.Error("Add '" + cloud.Kind + "' drive:" + ex.Message);
            }
        }

        /// <summary>
        /// Sends an addDrive analytics event with the cloud kind. It then selects the existing
        /// drive with the same ConnectionId, or wraps the options and adds a new drive when none
        /// matches, so adding a known connection creates no duplicate. The event is sent in both
        /// cases.
        /// </summary>
        private void AddNewDrive(BasicOptions options)
        {
            if (options == null)
                return;

            var analyticsParams = new Dictionary<string, object>();
            analyticsParams["type"] = options.GetCloud().Kind;
            CSAppStatico.Instance.SendEvent("addDrive", analyticsParams);

            SelectedDrive = Drives.FirstOrDefault(d => d.ConnectionId == options.ConnectionId)
                            ?? AddDrive(new Options(options));
        }

        /// <summary>
        /// Builds the Drive view model and its tray submenu, registers both, hooks property
        /// changes, refreshes the tray icon and saves the config. Load calls this for every saved
        /// drive, so the config file is rewritten once per drive while loading.
        /// </summary>
        private Drive AddDrive(Options options)
        {
            // Builds a 16 by 16 icon whose source follows the drive's IsMounted value through the
            // converter, with the cloud options as the converter parameter. The tray entry's
            // picture therefore changes as the drive mounts and unmounts.
            Image MakeIcon()
            {
                var image = new Image();
                image.Width = 16;
                image.Height = 16;
                image.Stretch = Stretch.UniformToFill;

                image.SetBinding(Image.SourceProperty, new Binding(nameof(Drive.IsMounted)) { Converter = new IsMountedToDriveImagePathConverter(), ConverterParameter = options.CloudOptions });
                return image;
            }

            var driveModel = new Drive(options);
            // The submenu's DataContext is the drive, so the DriveSubmenu controls and the Name
            // header binding resolve against it. FindResource throws if MainWindow has no resource
            // with that key.
            var submenu = new MenuItem
            {
                DataContext = driveModel,
                ItemsSource = (Control[])Application.Current.MainWindow.FindResource("DriveSubmenu"),
                Icon = MakeIcon()
            };
            // Opening the submenu decides again whether the encryption entries are shown.
            submenu.SubmenuOpened += ConnectionsMenu_SubmenuOpened;
            submenu.SetBinding(HeaderedItemsControl.HeaderProperty, "Name");
            Drives.Add(driveModel);
            MenuItems.Add(submenu);
            driveModel.PropertyChanged += Drive_PropertyChanged;
            // The new drive is already in Drives here, so the sum inside UpdateUploads also
            // includes it.
            UpdateUploads(driveModel.UploadCount);
            Save();
            return driveModel;
        }

        /// <summary>
        /// The encryption entries appear only when Shift alone is held at the moment a drive
        /// submenu opens. Any other modifier state collapses them.
        /// </summary>
        public void ConnectionsMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            EncryptionMenuVisibility = Keyboard.Modifiers == ModifierKeys.Shift 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Reacts to only two drive properties. UploadCount refreshes the tray icon. IsMounted
        /// writes the drive's state into the shared array, at the index of its letter in
        /// POSSIBLE_DRIVE_LETTERS. Every other property name returns at once.
        /// </summary>
        private void Drive_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var d = sender as Drive;

            switch (e.PropertyName)
            {
                case nameof(Drive.UploadCount):
                    UpdateUploads(d.UploadCount);
                    return;
                case nameof(Drive.IsMounted):
                    break;

                default:
                    return;
            }

            // The letter is upper-cased before the lookup, so a lower-case letter maps to the same
            // slot. A letter missing from the list gives -1.
            var idx = DriveLetterCache.POSSIBLE_DRIVE_LETTERS.IndexOf(d.Letter.ToUpper());
            // Any failure of the write is logged as a warning and is not rethrown into the drive's
            // event.
            try
            {
                sharedDrives[idx] = d.IsMounted;
            }
            catch (Exception ex)
            {
                logger.Warn($"Can not set '{d.Letter}' drive status in SharedArray at [{idx}]:" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the sync icon when the passed count, or the total UploadCount over all drives, is
        /// above zero; otherwise shows the resting icon. Example: drive counts 0, 2 and 0 sum to 2,
        /// so the sync icon appears even when the argument is the default 0.
        /// </summary>
        private void UpdateUploads(int count = 0)
        {
            TrayIcon = (count > 0 || Drives.Sum(d => d.UploadCount) > 0) ? MainWindow.Icon_Sync : MainWindow.Icon_Rest;
        }

        public object TrayIcon
        {
            get { return _trayIcon; }
            private set => SetField(ref _trayIcon, value);
        }

        /// <summary>
        /// The confirmation text depends on whether the drive is mounted, and passing confirm as
        /// false skips the prompt. After that, the steps run in order: delete the stored
        /// credential, remove the drive from both collections, unmount it, detach the handler,
        /// clean up its local data, then update the tray icon and the config.
        /// </summary>
        public void RemoveDrive(Drive drive, bool confirm = true)
        {
            var txt = drive.IsMounted ? L.Text("msg110") : L.Text("msg111");
            if (confirm && !Alert.Confirm(txt, AlertIcon.Error))
                return;
            drive.Options.RemoveCredential();
            Drives.Remove(drive);
            // Finds the menu item by its DataContext. If none matches, Remove receives null and
            // returns false.
            MenuItems.Remove(MenuItems.Where(m => m.DataContext == drive).FirstOrDefault());
            drive.Unmount();
            // The handler stays attached through Unmount, so an IsMounted change raised while
            // unmounting can still reach the shared array.
            drive.PropertyChanged -= Drive_PropertyChanged;
            drive.CleanupAfterDelete();
            // Called with 0, so the icon depends only on the drives that remain.
            UpdateUploads();
            Save();
        }

        public void RemoveSelectedDrive()
        {
            var drive = SelectedDrive;
            if (drive != null)
                RemoveDrive(drive);
        }

        /// <summary>
        /// Writes the config after every toggle request, including one with a null drive.
        /// </summary>
        public void ToggleMountState(Drive drive)
        {
            drive?.ToggleMountState();
            Save();
        }

        public void ToggleSelectedDriveMountState()
        {
            ToggleMountState(SelectedDrive);
        }

        /// <summary>
        /// Must run once at startup, before other members touch Drives. It creates empty
        /// collections and allocates the shared status buffer with one slot per possible drive
        /// letter. Then, for each saved Options, it loads the credential and adds the drive. Drives
        /// restore their previous mount state only when the AutoMount setting is on.
        /// </summary>
        public void Load()
        {
            Drives = new FastObservableCollection<Drive>();
            MenuItems = new ObservableCollection<MenuItem>();

            try
            {
                this.sharedDrives = new SharedArray<bool>(SHARED_DRIVES_NAME, DriveLetterCache.POSSIBLE_DRIVE_LETTERS.Length);
            }
            catch (IOException ex)
            {
                logger.Warn("Can not allocate SharedArray:" + ex.Message);
                // If creating the sized buffer throws IOException, the name-only constructor is
                // used. In the SharedMemory library, that constructor opens a buffer that already
                // exists under the same name.
                this.sharedDrives = new SharedArray<bool>(SHARED_DRIVES_NAME);
            }

            foreach (var options in ReadConfig())
            {
                // Credentials are not part of the JSON file, so they are loaded into the options
                // before the drive is built.
                options.LoadCredential();

                AddDrive(options);
            }
            if (Settings.Default.AutoMount)
            {
                foreach (var d in Drives)
                {
                    d.RestoreMountState();
                }
            }
        }

        /// <summary>
        /// Reads the config file from disk again and returns the saved entry whose CloudOptions.Id
        /// matches, or null if none does. It does not look at the in-memory Drives.
        /// </summary>
        public Options ReadOptions(Options opt)
        {
            return ReadConfig().FirstOrDefault(d => d.CloudOptions.Id == opt.CloudOptions.Id);
        }

        /// <summary>
        /// Returns an empty sequence, never null, when the file is missing, unreadable or
        /// malformed, or when it holds something other than a List&lt;Options&gt;. The cause is
        /// logged as a warning.
        /// </summary>
        public static IEnumerable<Options> ReadConfig()
        {
            try
            {
                using (var fs = OpenConfigFile(FileMode.Open))
                    return GetSerializer().ReadObject(fs) as List<Options> ?? Enumerable.Empty<Options>();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Drives config failed to read: {0}", e.Message);
                return Enumerable.Empty<Options>();
            }
        }

        /// <summary>
        /// Unmounts all drives and saves only when Load has run. The shared buffer is closed and
        /// the upload cache and temp folders are deleted either way.
        /// </summary>
        public void Shutdown()
        {
            if (Drives != null)
            {
                foreach (var d in Drives)
                {
                    d.Unmount();
                }
                Save();
            }
            
            this.sharedDrives?.Close();
            AppDataFolder.DeleteUploadCache();
            AppDataFolder.DeleteTempFolders();
        }

        #endregion

        #region Serialization

        internal void Save()
        {
            Save(false);
        }

        /// <summary>
        /// Writes the whole drive list to DrivesConfigPath, replacing the file. If the app-data
        /// drive has less than DriveMinimumSpace free, it logs a warning and stops before anything
        /// is cleared or written. Any other failure is logged instead of thrown.
        /// </summary>
        internal void Save(bool reset)
        {
            if (Drives == null)
            {
                return;
            }

            try
            {
                var folder = AppDataFolder.Local;
                // Example: 3 × 1024 × 1024 free bytes is below the limit, so nothing is saved. Ten
                // times that much lets the save continue.
                DriveImpl.DriveFreeBytes(folder, out ulong _, out ulong free);
                if(free < DriveMinimumSpace)
                {
                    var freeSpace = CloudMounter.Utils.StringHelper.StringFromSize(free);
                    logger.Warn($"Not enough free space to save connections: {freeSpace} left in ({folder})");
                    return;
                }

                // Runs before credentials and the file are written, so the secrets of drives
                // marked DontSavePassword are null in what gets stored. The clearing also changes
                // the live in-memory options.
                ResetPassword();

                var drives = Drives.Select(vm => vm.Options).ToList();

                foreach (var cloudOpt in drives)
                {
                    cloudOpt.SaveCredential();
                }
                
                // FileMode.Create truncates an existing file, so the file ends up holding only the
                // current list.
                using (var fileStream = OpenConfigFile(FileMode.Create))
                    GetSerializer().WriteObject(fileStream, drives);

                logger.Info("Model saved.");
            }
            catch (Exception e)
            {
                logger.Error("Model saving:" + e.Message);
            }
        }

        /// <summary>
        /// Clears the secret and sets ShouldMount to false for S3, FTP and WebDAV drives that have
        /// DontSavePassword set. Drives of other kinds are left unchanged. Each continue skips the
        /// remaining type checks once a drive has matched.
        /// </summary>
        private void ResetPassword()
        {
            foreach (var d in Drives)
            {
                var cloudOpt = d.Options.CloudOptions;
                if (cloudOpt is AmazonOptions s3 && cloudOpt.DontSavePassword)
                {
                    s3.SecretKey = null;
                    d.Options.ShouldMount = false;
                    continue;
                }

                if (cloudOpt is FtpOptions ftp && cloudOpt.DontSavePassword)
                {
                    ftp.Password = null;
                    d.Options.ShouldMount = false;
                    continue;
                }

                if (cloudOpt is WebDavOptions wd && cloudOpt.DontSavePassword)
                {
                    wd.Password = null;
                    d.Options.ShouldMount = false;
                    continue;
                }
            }
        }

        /// <summary>
        /// A new serializer is built on each call, given the known option types, so each stored
        /// option object keeps its concrete type through a save and load.
        /// </summary>
        private static XmlObjectSerializer GetSerializer()
        {
            return new DataContractJsonSerializer(typeof(List<Options>), knownTypes);
        }

        /// <summary>
        /// The caller owns and disposes the stream. The mode decides between opening the existing
        /// file and replacing it.
        /// </summary>
        private static FileStream OpenConfigFile(FileMode mode)
        {
            return new FileStream(DrivesConfigPath, mode);
        }

        #endregion

        #region Add Cloud Menu

        /// <summary>
        /// Builds one add-drive button per cloud, eight in all, in the listed order. If an icon
        /// fails to load, the error is logged and the button is still created, without an image.
        /// </summary>
        public CloudButton[] GetButtons()
        {
            CloudButton NewButton(ICloud cloud)
            {
                BitmapImage iconImage = null;

                try
                {
                    iconImage = new BitmapImage(new Uri(ICloud_Uris.GetBigImage(cloud), UriKind.Absolute));
                }
                catch (Exception ex)
                {
                    logger.Error("Add '" + cloud.Kind + "' button:" + ex.Message);
                }
                var button = new CloudButton
                {
                    Text = cloud.GetHumanReadableKind(new KindLocalizer()),
                    Image = iconImage, 
                };
                // The task is not awaited. AddNewDriveAsync catches its own exceptions.
                button.Click += (sender, e) => AddNewDriveAsync(cloud);
                return button;
            }

            return new[] {
                NewButton(FtpOptions.CLOUD),
                NewButton(AmazonOptions.CLOUD),
                NewButton(CloudMounter.Cloud.Dropbox.Options.CLOUD),
                NewButton(CloudMounter.Cloud.GDrive.Options.CLOUD),
                NewButton(CloudMounter.Cloud.OneDrive.Options.CLOUD),
                NewButton(WebDavOptions.CLOUD),
                NewButton(MegaOptions.CLOUD),
                NewButton(BoxOptions.CLOUD)
            };
        }
        #endregion

        #region Context menu

        /// <summary>
        /// Gate for the encrypt verb on the mounted drive with this letter. If that drive is not
        /// pro and its options do not allow writing after expiry, the expiry wizard is queued on
        /// the dispatcher and the verb is refused. Otherwise the drive's AllowEncryption flag
        /// decides.
        /// </summary>
        private bool AllowEncrypt(string letter)
        {
            var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
            if (drive is not null &&
                !drive.IsPro && 
                !drive.Options.CloudOptions.IsExpiredWritable)
            {
                Action showWizard = () =>
                {
                    new WizardWindow(new Expired())
                        .ShowWizard(Application.Current.MainWindow, false);
                };
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, showWizard);
                return false;
            }
            return drive.AllowEncryption;
        }

        /// <summary>
        /// Builds the shell menu for a path as verb:label pairs joined by semicolons, such as
        /// 'v1:l1;v2:l2'. Returns an empty string when nothing applies. Crypto entries need an
        /// existing directory on a mounted drive that allows encryption, an OS other than Windows
        /// 7, and a folder API; the folder's state decides which verbs appear. Share entries come
        /// from the mounted drive's cloud options for both files and folders. The work is
        /// synchronous and returned as a completed task.
        /// </summary>
        public Task<string> GetContextMenuAsync(string path)
        {
            var list = new List<string>();
            // The first character of the path is taken as the drive letter and upper-cased before
            // it is compared with Drive.Letter.
            var letter = path.Substring(0, 1).ToUpper();

            // Takes the first drive with this letter that exposes a folder crypto API, whether or
            // not it is mounted.
            IFolderAPI GetFolderCryptoAPI()
            {
                return Drives.Where(d => d.Letter == letter)
                    .Select(d => d.FolderCryptoAPI)
                    .Where(api => api != null)
                    .FirstOrDefault();
            }

            var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
            if (drive != null && !drive.AllowEncryption)
            {
                logger.Warn($"Encryption disabled for drive '{letter}'");
            }
            // Exists is false for files and for missing paths, so only existing directories can
            // get crypto entries.
            var di = new DirectoryInfo(path);
            var isDirectory = di.Exists;
            if (isDirectory && drive?.AllowEncryption == true)
            {
                if (!Environment.OSVersion.IsWindows7())
                {
                    var api = GetFolderCryptoAPI();
                    if (api != null)
                    {
                        // Substring(2) drops the letter and the colon, so D:\Docs is queried as
                        // \Docs. Any state other than the three handled here adds no entries.
                        switch (api.GetState(path.Substring(2)))
                        {
                            case (byte)FolderState.Decrypted:
                                list.Add($"{Verbs.Crypto.Add.GetStringValue()}:{L.Text("msg154")}");
                                break;

                            case (byte)FolderState.Unlocked:
                                list.Add($"{Verbs.Crypto.Lock.GetStringValue()}:{L.Text("msg156")}");
                                list.Add($"{Verbs.Crypto.Decrypt.GetStringValue()}:{L.Text("msg155")}");
                                break;

                            case (byte)FolderState.Locked:
                                list.Add($"{Verbs.Crypto.Unlock.GetStringValue()}:{L.Text("msg157")}");
                                list.Add($"{Verbs.Crypto.Decrypt.GetStringValue()}:{L.Text("msg155")}");
                                break;
                        }
                    }
                }
            }
            // Null when no mounted drive matches, so an unmounted letter gets no share entries.
            var shareItems = drive?.Options.CloudOptions.ShareMenuItems(isDirectory);
            if (shareItems != null)
            {
                foreach (var item in shareItems)
                {
                    list.Add($"{item.Item1}:{L.Text(item.Item2)}");
                }
            }
            var s = list.Count > 0 ? string.Join(";", list) : string.Empty;
            return Task.FromResult(s);
        }

        /// <summary>
        /// Runs a shell-extension verb on a path and returns a byte. Link-availability and
        /// icon-overlay verbs are answered at once with 1 or 0. Action verbs queue their work on
        /// the UI dispatcher and return 0 without waiting for it. Unknown verbs are logged and
        /// return 0.
        /// </summary>
        public Task<byte> HandleVerbAsync(string verb, string path)
        {
            // Keeps the full path. The crypto and overlay branches below reassign path to drop the
            // drive prefix, and the queued actions read that stripped value when they run.
            var fullPath = path;
            var letter = path.Substring(0, 1).ToUpper();
            IFolderAPI cryptoAPI = null;

            // Returns 0 when no mounted drive with encryption enabled matches, and null when there
            // is no folder API; neither equals the Locked or Unlocked state. A trailing separator
            // is trimmed, so \Docs\ is queried as \Docs.
            byte? GetFolderState()
            {
                var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                if (drive == null || !drive.AllowEncryption)
                    return 0;
                return GetFolderCryptoAPI()?.GetState(path.TrimEnd(Path.DirectorySeparatorChar));
            }

            IFolderAPI GetFolderCryptoAPI()
            {
                return Drives.Where(d => d.Letter == letter)
                    .Select(d => d.FolderCryptoAPI)
                    .Where(api => api != null)
                    .FirstOrDefault();
            }

            // Deletes the stored password for this folder before locking, so a later unlock asks
            // again unless the password is saved once more. A failure shows an alert, not a
            // balloon.
            async Task FuncLock()
            {
                var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                drive?.Options.RemoveEncryptCredential(path);

                var analyticsParams = new Dictionary<string, object>();
                analyticsParams["fsType"] = drive?.Options.CloudOptions.GetCloud().Kind;
                CSAppStatico.Instance.SendEvent("lockEvent", analyticsParams);

                await WithErrorHandling("", L.Text("msg131"), false, async () => { await Task.Run(() => cryptoAPI.Lock(path)).ConfigureAwait(false); });
            }

            // Gets the folder's password verifier first. It uses a stored password if one exists
            // and otherwise asks through the dialog; a null password means the user cancelled.
            // Because the save flag starts true, a stored password is saved again, and a typed one
            // only when the user chose to save it. An InvalidFolderException from any step shows
            // an alert with the unlock caption.
            Func<Task> FuncUnlock = async () =>
            {
                string caption = L.Text("msg132");
                PasswordVerifier p;
                try
                {
                    p = await cryptoAPI.GetPasswordVerifierAsync(path);

                    string password = null;

                    var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);

                    var shouldSaveToPasswordCredential = true;

                    password = drive.Options.GetEncryptPassword(path);
                    if (string.IsNullOrEmpty(password))
                    {
                        var dlg = PasswordDialog.AskPasswordToUnlock(p, path);

                        password = dlg.AskPassword(out shouldSaveToPasswordCredential);
                    }

                    if (password == null)
                        return;

                    if (shouldSaveToPasswordCredential)
                    {
                        drive.Options.SaveEncryptCredential(path, path, password);
                    }

                    var analyticsParams = new Dictionary<string, object>();
                    analyticsParams["fsType"] = drive?.Options.CloudOptions.GetCloud().Kind;
                    analyticsParams["addKeychain"] = shouldSaveToPasswordCredential;
                    CSAppStatico.Instance.SendEvent("unlockEvent", analyticsParams);

                    await WithErrorHandling("", caption, false, async () => { await Task.Run(() => cryptoAPI.Unlock(path, password)).ConfigureAwait(false); });
                }

                catch (InvalidFolderException)
                {
                    Dispatcher.InvokeAsync(() => Alert.Notify(caption, AlertIcon.Error));
                }
            };

            // Runs the link lookup on the thread pool, so blocking on its result does not hold the
            // UI thread.
            async Task FuncOpenLink()
            {
                await WithErrorHandling("", "can't open link", false, async () => await Task.Run(OpenWebViewLink));
            }

            // Blocks until the drive returns its web view link. A null URL opens nothing; a found
            // URL is opened on the UI thread.
            void OpenWebViewLink()
            {
                var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                if (drive != null)
                {
                    string url = drive.GetWebViewLinkAsync(path.Substring(2)).Result;
                    if (url != null)
                        Dispatcher.InvokeAsync(() => { Url.OpenUrl(url); });
                }
            }

            // Returns at once if no mounted drive has this letter. Otherwise it runs MakePublic on
            // the thread pool inside WithErrorHandling, with errors shown as a balloon.
            Func<Task> FuncPublic = async () =>
            {
                if (Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter) == null)
                    return;

                // These strings are passed to WithErrorHandling by value before MakePublic runs.
                // Reassigning them inside MakePublic does not change the error text.
                var eTitle = L.Text("msg159");
                var eMessage = L.Text("msg160");

                void MakePublic()
                {
                    var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                    if (drive != null)
                    {
                        // Blocking on Result wraps any failure in an AggregateException, which
                        // WithErrorHandling unpacks to build its message.
                        string url = drive.MakePublicAsync(path.Substring(2)).Result;

                        if (url is not null)
                        {
                            eTitle = L.Text("msg160");
                            eMessage = L.Text(url);
                            // A non-null URL is shown to the user through the drive's own
                            // notification.
                            drive.ShowNotifyMessage(eTitle, eMessage, BalloonIcon.Error);
                        }
                    }
                }

                await WithErrorHandling(eTitle, eMessage, true, async () => await Task.Run(MakePublic));
            };

            // Same shape as FuncPublic, but nothing is shown on success. The MakePrivateAsync
            // result is waited on only so that its errors surface.
            Func<Task> FuncPrivate = async () =>
            {
                if (Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter) == null)
                    return;

                var title = L.Text("msg162");
                var message = L.Text("msg160");

                await WithErrorHandling(title, message, true, async () => await Task.Run(() =>
                {
                    var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                    if (drive != null)
                    {
                        _ = drive.MakePrivateAsync(path.Substring(2)).Result;
                    }
                }));
            };

            // Gets the public link on the thread pool. When a link comes back, it is copied to the
            // clipboard and a notification names the file or folder, taken as the last path
            // segment. A null or empty link does nothing.
            Func<Task> FuncLink = async () =>
            {
                var name = path.Split(Path.DirectorySeparatorChar).Last();
                var nTitle = L.Text("msg151", name);
                var nMessage = L.Text("msg152", name);
                string title = L.Text("msg150");
                string message = L.Text("msg153");

                async Task func()
                {
                    await Task.Run(() =>
                    {
                        var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                        if (drive != null)
                        {
                            string link = drive.GetPublicLinkAsync(path.Substring(2)).Result;
                            if (!string.IsNullOrEmpty(link))
                            {
                                // WPF clipboard access needs the UI's STA thread, so the write is
                                // posted to the dispatcher instead of running on the pool thread.
                                Action action = () => System.Windows.Clipboard.SetText(link);
                                Dispatcher.InvokeAsync(action);
                                drive.ShowNotifyMessage(nTitle, nMessage);
                            }
                        }
                    });
                }

                await WithErrorHandling(title, message, true, func);
            };

            // Asks for the password, hint and options in a modal dialog and stops unless the
            // dialog is confirmed. The password is stored only when the user asks. An analytics
            // event records the choices, then encryption runs under a progress dialog whose token
            // can cancel it.
            Func<Task> FuncEncrypt = async () =>
            {
                string title = L.Text("msg116");
                string caption = L.Text("msg117");
                string status = L.Text("msg118");
                string errorMessage = L.Text("msg119");
                var dialog = new EncryptDialog();
                dialog.FirstLine = String.Format(L.Text("msg120"), Path.GetFileName(path));
                var show = dialog.ShowDialog();
                if (!show.GetValueOrDefault()) return;

                var password = dialog.Password;
                var hint = dialog.Hint;
                var encryptNames = dialog.ShouldEncryptNames;
                var encryptFiles = dialog.ShouldEncryptFiles;
                var savePassword = dialog.SavePassword;

                var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                if (savePassword)
                {
                    drive?.Options.SaveEncryptCredential(path, path, password);
                }
                
                var analyticsParams = new Dictionary<string, object>();
                analyticsParams["fsType"] = drive?.Options.CloudOptions.GetCloud().Kind;
                // isFolder is false when the chosen path is the drive's mount point itself. The
                // check uses the full path kept before the prefix was stripped.
                analyticsParams["isFolder"] = fullPath != drive?.MountPoint;
                analyticsParams["hasHint"] = !string.IsNullOrEmpty(hint);
                analyticsParams["addKeychain"] = savePassword;
                analyticsParams["fileNames"] = encryptNames;
                // onlyNew is recorded as the opposite of the choice to encrypt existing files.
                analyticsParams["onlyNew"] = !encryptFiles;

                CSAppStatico.Instance.SendEvent("encryptEvent", analyticsParams);

                async Task func(IProgress<Progress> progress, CancellationToken ct)
                {
                    await cryptoAPI.EncryptAsync(path, password, hint, encryptFiles, encryptNames, ct, progress).ConfigureAwait(false);
                }
                await DoAsyncAction(title, caption, status, errorMessage, func).ConfigureAwait(false);
            };

            // Uses the drive's stored password when there is one and otherwise asks. If the dialog
            // returns null, decryption is skipped, although the analytics event has already been
            // sent. An InvalidFolderException shows an alert with the decrypt error message.
            Func<Task> FuncDecrypt = async () =>
            {
                string title = L.Text("msg113");
                string caption = L.Text("msg114");
                string status = L.Text("msg112");
                var errorMessage = L.Text("msg115");
                string password = null;


                var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                if (drive != null)
                {
                    password = drive.Options.GetEncryptPassword(path);
                }
                try
                {
                    var p = await cryptoAPI.GetPasswordVerifierAsync(path);

                    if (string.IsNullOrEmpty(password))
                    {
                        password = PasswordDialog.AskPasswordToDecrypt(p, path);
                    }

                    var analyticsParams = new Dictionary<string, object>();
                    analyticsParams["fsType"] = drive?.Options.CloudOptions.GetCloud().Kind;
                    CSAppStatico.Instance.SendEvent("decryptEvent", analyticsParams);

                    async Task func(IProgress<Progress> progress, CancellationToken ct)
                    {
                        await cryptoAPI.DecryptAsync(path, password, ct, progress).ConfigureAwait(false);
                    }
                    if (password != null)
                        await DoAsyncAction(title, caption, status, errorMessage, func).ConfigureAwait(false);
                }
                catch (InvalidFolderException)
                {
                    Dispatcher.InvokeAsync(() => Alert.Notify(errorMessage, AlertIcon.Error));
                }
            };

            // Runs an action and turns failures into feedback. If the flattened inner exceptions
            // of an AggregateException are all TaskCanceledException, it is treated as a cancel
            // and nothing is shown. If any other inner exception is present, Handle throws, the
            // empty catch absorbs that, and the failure is reported. Without a balloon the message
            // appears as an alert; with a balloon, errorMessage is used as a format string.
            async Task WithErrorHandling(string titleError, string errorMessage, bool showBalloon, Func<Task> func)
            {
                try
                {
                    await func().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger.Warn($"'{verb}' failed:" + ex.Message);
                    try
                    {
                        if (ex is AggregateException ae)
                        {
                            ae.Flatten().Handle(ex =>
                            {
                                if (ex is TaskCanceledException)
                                {
                                    return true;
                                }
                                else
                                {
                                    return false;
                                }
                            });
                            return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (!showBalloon)
                    {
                        Dispatcher.InvokeAsync(() => Alert.Notify(errorMessage, AlertIcon.Error));
                    }
                    else
                    {
                        // Example: errorMessage 'Failed: {0}' with inner message 'timeout' shows
                        // 'Failed: timeout'. If there is no inner exception, the outer message is
                        // used.
                        var message = String.Format(errorMessage, ex.InnerException?.Message ?? ex.Message);
                        Dispatcher.InvokeAsync(() => ((MainWindow)Application.Current.MainWindow)?.ShowBalloon(titleError, message, BalloonIcon.Error));
                    }
                }
            }
            // Opens a progress dialog whose first line names this path and creates the progress
            // reporter on the calling thread. It then runs the action with the dialog's
            // cancellation token inside WithErrorHandling.
            async Task DoAsyncAction(string title, string caption, string status, string errorMessage, Func<IProgress<Progress>, CancellationToken, Task> func)
            {
                var dialog = new ProgressDialog(status)
                {
                    Title = title,
                    FirstLine = String.Format(caption, Path.GetFileName(path)),
                };
                dialog.Show();
                // Progress<T> captures the current synchronization context, so reports from the
                // pool thread reach the dialog on the thread that ran this line, which is the UI
                // thread when the action was queued through the dispatcher.
                var progress = new Progress<Progress>(dialog.ReportProgress);
                var cancellationToken = dialog.CancellationToken;
                await WithErrorHandling("", errorMessage, false, async () =>
                {
                    try
                    {
                        await func(progress, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Closing in finally removes the dialog after success, failure or cancel
                        // alike.
                        Dispatcher.InvokeAsync(dialog.Close);
                    }
                }).ConfigureAwait(false);

            }

            try
            {
                // Verbs.Get maps the string to a value of one of several enum types, and the
                // pattern match picks the branch by type. A type not matched here throws
                // VerbNotFoundException, which is caught below.
                switch (Verbs.Get(verb))
                {
                    case Verbs.CMenu menu:
                        switch (menu)
                        {
                            case Verbs.CMenu.LinkToClipboard:
                                // Returns 1 when a mounted drive has this letter, telling the
                                // caller that the link verbs can be used. Nothing is queued.
                                return Task.FromResult((byte)(Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter) != null ? 1 : 0));

                            case Verbs.CMenu.OpenLink:
                                // Queued and not awaited, so the verb returns 0 before the action
                                // finishes.
                                Dispatcher.InvokeAsync(() => FuncOpenLink());
                                break;

                            case Verbs.CMenu.Link:
                                Dispatcher.InvokeAsync(() => FuncLink());
                                break;

                            case Verbs.CMenu.Private:
                                Dispatcher.InvokeAsync(() => FuncPrivate());
                                break;

                            case Verbs.CMenu.Public:
                                Dispatcher.InvokeAsync(() => FuncPublic());
                                break;
                        }
                        break;

                    // A crypto verb returns 0 when the matching mounted drive has encryption
                    // turned off, or when no drive with this letter offers a folder API. Otherwise
                    // path loses its drive prefix before the action is queued.
                    case Verbs.Crypto crypto:
                        {
                            var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                            if (drive != null && !drive.AllowEncryption)
                            {
                                logger.Warn($"Encryption disabled for drive '{letter}'");
                                return Task.FromResult((byte)0);
                            }

                            cryptoAPI = GetFolderCryptoAPI();
                            if (cryptoAPI == null)
                            {
                                logger.Warn($"No mounted drive found for '{letter}'");
                                return Task.FromResult((byte)0);
                            }
                            path = path.Substring(2);
                            switch (crypto)
                            {
                                case Verbs.Crypto.Lock:
                                    Dispatcher.InvokeAsync(() => FuncLock());
                                    break;

                                case Verbs.Crypto.Unlock:
                                    Dispatcher.InvokeAsync(() => FuncUnlock());
                                    break;

                                case Verbs.Crypto.Add:
                                    // The encrypt verb must also pass the license gate. A refusal
                                    // still ends in the 0 result.
                                    if (AllowEncrypt(letter))
                                        Dispatcher.InvokeAsync(() => FuncEncrypt());
                                    break;

                                case Verbs.Crypto.Decrypt:
                                    Dispatcher.InvokeAsync(() => FuncDecrypt());
                                    break;

                                default:
                                    return Task.FromResult((byte)0);
                            }
                            break;
                        }

                    // Overlay queries need a mounted drive with this letter. They answer 1 or 0
                    // from the drive's entry statuses or from the folder crypto state.
                    case Verbs.IconOverlay overlay:
                        {
                            var drive = Drives.FirstOrDefault(d => d.IsMounted && d.Letter == letter);
                            if (drive == null)
                                return Task.FromResult((byte)0);
                            path = path.Substring(2);
                            switch (overlay)
                            {
                                case Verbs.IconOverlay.Overlay1:
                                case Verbs.IconOverlay.Overlay3:
                                    // For Overlay1 and Overlay3, the slash flag is true only when
                                    // the path does not already end in a separator. Overlay2
                                    // passes true.
                                    var addSlashToEnd = !(path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()));
                                    return Task.FromResult(Convert.ToByte(drive.EntryStatuses.Contains(path, overlay, addSlashToEnd)));

                                case Verbs.IconOverlay.Overlay2:
                                    return Task.FromResult(Convert.ToByte(drive.EntryStatuses.Contains(path, overlay, true)));

                                case Verbs.IconOverlay.Overlay4:
                                    // Overlay4 answers 1 for the Unlocked folder state and
                                    // Overlay5 for the Locked state.
                                    return Task.FromResult(Convert.ToByte(GetFolderState() == (byte)FolderState.Unlocked));

                                case Verbs.IconOverlay.Overlay5:
                                    return Task.FromResult(Convert.ToByte(GetFolderState() == (byte)FolderState.Locked));
                            }
                            break;
                        }

                    default:
                        throw new VerbNotFoundException();
                }
            }
            catch (VerbNotFoundException)
            {
                logger.Warn($"Unexpected verb:'{verb}'");
                return Task.FromResult((byte)0);
            }
            // Reached after any queued action and for overlay values not listed above, so those
            // return 0.
            return Task.FromResult((byte)0);
        }
        #endregion


        #region Dispose

        /// <summary>
        /// Closes only the shared buffer. Unmounting and saving are done by Shutdown.
        /// </summary>
        public void Dispose()
        {
            this.sharedDrives?.Close();
        }

        #endregion

    }
}
