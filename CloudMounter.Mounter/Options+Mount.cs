using DokanNet;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudMounter.Mounter.Crypto;
using CloudMounter.Mounter.Dokan;
using Network = CloudMounter.Cloud.Error.Network;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// Since drive letters could either be cached or assigned by user, we need a cache where
    /// we can get the letter from to be sure that we don't use same letter for two different
    /// mounts.
    /// </summary>
    public sealed class DriveLetterCache
    {
        /// <summary>
        /// All possible letters in correct order to not clash with floppy drives.
        /// </summary>
        public const string POSSIBLE_DRIVE_LETTERS = "CDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Letters that are available to borrow
        /// </summary>
        private HashSet<char> cache = new HashSet<char>(POSSIBLE_DRIVE_LETTERS);

        /// <summary>
        /// Letters that was borrowed from <see cref="cache"/> but not returned yet
        /// </summary>
        private HashSet<char> borrowed = new HashSet<char>();

		/// <summary>
		/// Borrow a specific letter from the cache
		/// </summary>
		/// <param name="letter">letter of the drive to borrow</param>
		/// <returns>true if removed successfuly, false if something go wrong</returns>
		public bool Borrow(string letter) => Borrow(letter.First());

		/// <summary>
		/// Borrow a specific letter from the cache
		/// </summary>
		/// <param name="letter">letter of the drive to borrow</param>
		/// <returns>true if removed successfuly, false if something go wrong</returns>
		public bool Borrow(char letter) => Move(letter, cache, borrowed);

		/// <summary>
		/// Borrow some letter from the cache
		/// </summary>
		/// <returns>letter of the drive</returns>
		public string? Borrow()
        {
            // Letters of drives in use are skipped. The set is unordered, so which free letter is
            // taken is not fixed; an empty set makes Last throw rather than return null.
            char free = Get().Last().First();
			return Borrow(free) ? $"{free}" : null;
        }

        /// <summary>
        /// Return a letter to the cache
        /// </summary>
        /// <param name="letter">letter of the drive to get back</param>
        public void Return(string? letter) => Return(letter?.First() ?? ' ');

		/// <summary>
		/// Return a letter to the cache
		/// </summary>
		/// <param name="letter">letter of the drive to get back</param>
		public void Return(char letter) => Move(letter, borrowed, cache);

        /// <summary>
        /// Move a letter from one hashset to another
        /// </summary>
        /// <param name="letter">letter to move</param>
        /// <param name="from">hash set to remove from</param>
        /// <param name="to">hash set to add to</param>
        /// <returns>true if removed successfuly, false if something go wrong</returns>
        private bool Move(char letter, HashSet<char> from, HashSet<char> to) =>
            from.Remove(letter) && to.Add(letter);

        /// <summary>
        /// Get cached letters that are not used by any existing drive
        /// </summary>
        /// <returns>Set of free drive letters</returns>
        public HashSet<string> Get() => new HashSet<string>(
            cache.Except(DriveInfo.GetDrives().Select(d => d.Name.First())).Select(char.ToString)
        );
	}

    /// <summary>
    /// Extensions over <see cref="Options"/> for mounting with Dokan
    /// </summary>
    public static class Options_Mount
    {
        /// <summary>
        /// Drive letter cache to not mess with letters of other mount options from the list
        /// </summary>
        static DriveLetterCache DriveLetterCache = new DriveLetterCache();

        /// <summary>
        /// Mount process
        /// </summary>
        /// <returns>Disposable handle for mounted disk</returns>
        /// <param name="writeProtected">True if mount read-only</param>
        /// <param name="userNotifier">Interface for enquiring user and notifying about completion</param>
        public static async Task<IMountedDrive> MountAsync(
            this Options options,
            bool writeProtected,
            IUserNotifier userNotifier
        ) {
            // Without the dokan library the mount ends here, before any native call.
            DokanDriver.EnsureLibraryLoadable(typeof(DokanNet.Dokan).Assembly);
            // Resolved by Operations once the drive is up, or faulted from the catch below, so the
            // caller's await always ends.
            var mountCompletion = new TaskCompletionSource<DriveImpl>();
            var unmountCompletion = new TaskCompletionSource<bool>();
            DriveImpl? impl = null;
            // Created outside the task so MountedDrive can call Unmount on the same instance; it
            // is disposed inside the task after the main loop ends.
            var dokan = new DokanNet.Dokan(null);
			LogManager.GetLogger("").InfoFormat("Mount {0} drive '{1}' using Dokan version: {2}, driver version: {3}",
                    options.CloudOptions.GetCloud().Kind,
                    options.Label ?? string.Empty,
                    dokan.Version,
                    dokan.DriverVersion);

			// The whole mount lifetime runs on this task; it only finishes after mainLoopFinish is
			// signalled and cleanup is done.
			var task = Task.Run(async () =>
            {
                try
                {
                    try
                    {
					    // Network failures from connecting surface as HttpRequestException and are
					    // rewrapped below.
					    var cloud = await options.CloudOptions.ConnectAsync(false);
            		    using (ManualResetEvent mainLoopFinish = new ManualResetEvent(false))
                	    {
                            // Assigned here too so the outer variable holds the live instance
                            // before the mount is awaited.
                            impl = new DriveImpl(cloud, userNotifier);
		                    try
						    {
	                            var operations = new Operations(
	                                options,
	                                impl,
	                                mountCompletion,
	                                unmountCompletion,
	                                mainLoopFinish,
	                                LogManager.GetLogger("dokan")
	                            );

	                            // Remote desktop sessions always mount as a network drive;
	                            // otherwise the registry setting decides.
	                            DokanOptions dokanOptions = (
	                                DokanOptions.CurrentSession |
	                                (SystemInformation.TerminalServerSession ? DokanOptions.NetworkDrive : DefaultMountType)
                                );
	                            if (writeProtected) {
	                                dokanOptions |= DokanOptions.WriteProtection;
	                            }
	                            // One minute.
	                            var timeout = new TimeSpan(0, 1, 0);

	                            using (var instance = new DokanInstanceBuilder(dokan)
	                                .ConfigureOptions(builderOptions =>
	                                {
	                                    builderOptions.TimeOut = timeout;
	                                    builderOptions.MountPoint = options.GetMountPoint();
	                                    builderOptions.Options = dokanOptions;
	                                })
	                                .Build(operations))
	                            {
								    // Blocks this thread until Operations signals that the Dokan
								    // main loop has ended.
								    userNotifier.Mounted(instance);
	                                mainLoopFinish.WaitOne();

	                                // An error recorded by Operations during the session is
	                                // rethrown so it faults the task and the mount completion.
	                                if (operations.Exception is Exception e)
	                                {
	                                    throw e;
	                                }
	                            }
	                        }
		                    finally
		                    {
		                	    // Runs even on failure so the cloud connection and the Dokan
		                	    // handle are released before completions are set.
		                	    impl.Dispose();
		                	    impl = null;
                        	    dokan.Dispose();
						    }
                        }
                    }
                    catch (HttpRequestException e)
                    {
                        throw new Network(e);
                    }
                }
                catch (Exception e)
                {
                    // Also when connecting failed before the inner finally; a second Dispose does
                    // nothing.
                    dokan.Dispose();
                    // TrySet is used because Operations may already have completed the mount;
                    // rethrowing also faults the returned Task.
                    mountCompletion.TrySetException(e);
                    throw;
                }
                finally
                {
                    // Always released so a waiting Unmount returns even if the mount failed or
                    // ended on its own.
                    unmountCompletion.TrySetResult(false);
                }
            });

            impl = await mountCompletion.Task;
			// GetMountPoint has filled Letter by now, so the null-forgiving index holds once the
			// mount succeeded.
			return new MountedDrive(dokan, impl, task, unmountCompletion, options.Letter![0]);
        }

        sealed class MountedDrive : IMountedDrive
        {
            private readonly DokanNet.Dokan dokan;
            private readonly TaskCompletionSource<bool> unmountCompletion;
            private readonly char drive;

            internal MountedDrive(DokanNet.Dokan dokan, DriveImpl impl, Task task, TaskCompletionSource<bool> unmountCompletion, char drive)
            {
                this.Impl = impl;
                this.Task = task;
                this.unmountCompletion = unmountCompletion;
                this.drive = drive;
                this.dokan = dokan;
            }

            /// <summary>
            /// Stops the drive implementation first, then asks Dokan to unmount, then waits at most
            /// five minutes for the mount task to finish.
            /// </summary>
            public void Unmount()
            {
                Impl.Stop();
                dokan.Unmount(drive);
                unmountCompletion.Task.Wait(TimeSpan.FromMinutes(5));
            }

            public DriveImpl Impl {
				get;
                private set;
			}

            public IFolderAPI CryptoApi => Impl;

            public Task Task { get; private set; }

            public DokanInstance DokanInstance { get; set; }
		}

		/// <summary>
		/// Default mount type
		/// </summary>
		public static DokanOptions DefaultMountType
        {
            get {
	            try {
					// A missing key or value gives null and falls to the default arm; a value of a
					// non-int type throws and is caught.
					using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CloudMounter");
					var value = (int?)key?.GetValue("DefaultMountType");
					return value switch {
					    0 => DokanOptions.RemovableDrive,
					    1 => 0,
					    2 => DokanOptions.NetworkDrive,
					    _ => DokanOptions.RemovableDrive
					};
	            }
                catch { return DokanOptions.RemovableDrive; }
            }
        }

        /// <summary>
        /// Constructs a mount point based on <see cref="Options.Letter"/> and fills it up
        /// from cache if letter is null
        /// </summary>
        /// <returns>A mount point path</returns>
        public static string GetMountPoint(this Options options)
        {
            // A letter set by the user is used as is and is not borrowed from the cache.
            if (options.Letter == null)
            {
                // May stay null if the cache is empty or the borrow fails, giving a mount point of
                // ":\".
                options.Letter = DriveLetterCache.Borrow();
            }

            return options.Letter + @":\";
        }
    }
}
