/*
 * Adapts the Drive v3 API to the mount's cloud interfaces. Every request other than content
 * transfers goes through Execute or ExecuteAsync, which retry after I/O errors and rate limits
 * with growing random delays; uploads and downloads run their own loops built the same way.
 * ToEntry turns remote metadata into entries, choosing directories, files, shortcuts or
 * GoogleDocFile items by MIME type. Under the root, GetChildren adds virtual shared-with-me and
 * team-drive directories that refuse writes. The only mutable state is the change token that
 * GetDelta keeps between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Download;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using log4net;
using DriveService = Google.Apis.Drive.v3.DriveService;
using Google.Apis.Requests;
using File_ = Google.Apis.Drive.v3.Data.File;

namespace CloudMounter.Cloud.GDrive
{
    internal sealed class Connection : ICloudConnection, IAsyncCloudFileContentGetter, IAsyncCloudFileContentSetter, IDisposable, IDeltaGetter, IConstIdCloud
    {
        /// <summary>
        /// Ids of the two virtual directories that GetChildren adds under the root; they are not
        /// real Drive ids, and GetChildren tests for them to change what it lists.
        /// </summary>
        public const string ID_SHARED_WITH_ME = "shared-with-me";
        public const string ID_TEAM_DRIVE = "team-drive";
        /// <summary>
        /// GetRootDirectory gives the root this name, and GetChildren checks for it by name to add
        /// the virtual directories.
        /// </summary>
        internal const string NAME_ROOT_FOLDER = "[root]";

        private readonly DriveService service;
        private readonly ILog logger;
        /// <summary>
        /// Page token for GetDelta; it stays null until the first call, and each call resumes from
        /// it and moves it forward.
        /// </summary>
        private string deltaToken;

        internal Connection(DriveService service, Options options)
        {
            // A one-hour timeout applies to every request made through this service's HTTP client,
            // long content transfers included.
            service.HttpClient.Timeout = new TimeSpan(1, 0, 0);
            this.service = service;
            Options = options;
            logger = LogManager.GetLogger(options.ConnectionId);
        }

        /// <summary>
        /// Forwards the Google client library's logging to log4net. The log4net logger is created
        /// lazily on first use, and ForType hands out a new adapter named after the type.
        /// </summary>
        private sealed class Logger(string logger) : Google.Apis.Logging.ILogger
        {
            readonly Lazy<ILog> impl = new(() => LogManager.GetLogger(logger));

            ILog Impl => impl.Value;

            bool Google.Apis.Logging.ILogger.IsDebugEnabled => Impl.IsDebugEnabled;

            void Google.Apis.Logging.ILogger.Debug(string message, params object[] formatArgs)
            {
                Impl.DebugFormat(message, formatArgs);
            }

            void Google.Apis.Logging.ILogger.Error(Exception exception, string message, params object[] formatArgs)
            {
                // With an exception, the formatted message is logged first and the exception is
                // logged separately when it is present.
                Impl.ErrorFormat(message, formatArgs);
                if (exception != null)
                    Impl.Error("", exception);
            }

            void Google.Apis.Logging.ILogger.Error(string message, params object[] formatArgs)
            {
                Impl.ErrorFormat(message, formatArgs);
            }

            Google.Apis.Logging.ILogger Google.Apis.Logging.ILogger.ForType(Type type) => GetLoggerForType(type);
			Google.Apis.Logging.ILogger Google.Apis.Logging.ILogger.ForType<T>() => GetLoggerForType(typeof(T));

			private Google.Apis.Logging.ILogger GetLoggerForType(Type type) => new Logger(type.ToString());

			void Google.Apis.Logging.ILogger.Info(string message, params object[] formatArgs)
            {
                Impl.InfoFormat(message, formatArgs);
            }

            void Google.Apis.Logging.ILogger.Warning(string message, params object[] formatArgs)
            {
                Impl.WarnFormat(message, formatArgs);
            }
        }

        static Connection()
        {
            // Being in the static constructor, the registration runs once, before any Connection
            // is built.
            Google.ApplicationContext.RegisterLogger(new Logger("googleapi"));
        }

        public BasicOptions BasicOptions => Options;
        public Options Options { get; }

        /// <summary>
        /// Downloads the file's bytes into content. A GoogleDocFile has nothing to download, so its
        /// shortcut text is written instead.
        /// </summary>
        public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (file is GoogleDocFile doc)
            {
                doc.WriteUrlFile(content);
                return;
            }
            // The first delay is 500–999 ms, and each retry adds a random amount below the current
            // delay, e.g. 700 grows to at most 1399. Once the delay reaches 15000 ms the loop ends
            // with no further attempt and the download fails.
            var request = service.Files.Get(file.Id);
            var rnd = new Random();
            int timeout = 500 + rnd.Next(500);
            while (timeout < 15000)
            {
                var progress = await request.DownloadAsync(content, cancellationToken).ConfigureAwait(false);
                logger.Debug($"Download of {file} ended with status {progress.Status}, {progress.BytesDownloaded} bytes downloaded", progress.Exception);
                switch (progress.Status)
                {
                    case DownloadStatus.Completed:
                        return;
                    case DownloadStatus.Failed:
                        if (progress.Exception != null)
                        {
                            if (progress.Exception is GoogleApiException gae)
                            {
                                // A rate-limit failure breaks out of the switch only, so control
                                // falls through to the delay and another attempt; a 404 becomes
                                // Error.NotFound, and any other exception is rethrown.
                                if (IsRateLimitError(gae))
                                    break;
                                else if (gae.HttpStatusCode == HttpStatusCode.NotFound)
                                    throw new Error.NotFound(file.Id);

                            }
                            throw progress.Exception;
                        }
                        // A failed status without an exception, or any status other than completed
                        // or failed, is reported as unexpected.
                        throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
                    default:
                        throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
                }
                logger.InfoFormat("Throttling {0} ms", timeout);
                await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
                timeout = timeout + rnd.Next(timeout);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Replaces the file's content; Google-native documents cannot be written. The current
        /// metadata is read first so the upload reuses the file's existing MIME type, and a missing
        /// file surfaces as Error.NotFound before any upload starts.
        /// </summary>
        public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (file is GoogleDocFile)
                throw new Error.Entry.IsReadonly(file, "SetFileContentAsync");
            var getRequest = service.Files.Get(file.Id);
            getRequest.SupportsAllDrives = true;
            File_ f;
            try
            {
                f = await ExecuteAsync(getRequest, cancellationToken).ConfigureAwait(false);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                throw new Error.NotFound(file.Id);
            }
            // The empty metadata object changes only the content, leaving name and parents as they
            // are.
            var request = service.Files.Update(new File_(), file.Id, content, f.MimeType);
            request.SupportsAllDrives = true;
            var rnd = new Random();
            int timeout = 500 + rnd.Next(500);
            while (timeout < 15000)
            {
                var progress = await request.UploadAsync(cancellationToken).ConfigureAwait(false);
                logger.Debug($"Upload of {file} ended with status {progress.Status}, {progress.BytesSent} bytes sent", progress.Exception);
                switch (progress.Status)
                {
                    case UploadStatus.Completed:
                        return;
                    case UploadStatus.Failed:
                        if (progress.Exception != null)
                        {
                            if (progress.Exception is GoogleApiException gae)
                            {
                                // Same rules as the download loop: rate limits wait and retry, 404
                                // maps to Error.NotFound, and other errors propagate.
                                if (IsRateLimitError(gae))
                                    break;
                                else if (gae.HttpStatusCode == HttpStatusCode.NotFound)
                                    throw new Error.NotFound(file.Id);
                            }
                            throw progress.Exception;
                        }
                        throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
                    default:
                        throw new ArgumentOutOfRangeException($"unexpected status: {progress}");
                }
                logger.InfoFormat("Throttling {0} ms", timeout);
                await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
                timeout = timeout + rnd.Next(timeout);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Lists a directory completely, following page tokens until none is returned; the parent
        /// id decides which of three queries is used.
        /// </summary>
        public IEnumerable<Entry> GetChildren(Directory parent)
        {
            List<Entry> ret = [];
            // The root gets extra virtual entries first: shared-with-me always, and team-drive
            // only when at least one team drive is listed. The root's real children are still
            // listed below.
            if (parent.GetName() == NAME_ROOT_FOLDER)
            {
                ret.Add(new SharedDirectory(ID_SHARED_WITH_ME, CloudMounter.Utils.Localizer.LocalizeString("msg203")));
                var teamDriveList = Execute(service.Teamdrives.List());
                if (teamDriveList.TeamDrives.Count > 0)
                    ret.Add(new SharedDirectory(ID_TEAM_DRIVE, CloudMounter.Utils.Localizer.LocalizeString("msg202")));
            }

            // For the shared-with-me directory the query selects items shared with the user
            // instead of items under a parent id.
            string parentsFilter = parent.Id == ID_SHARED_WITH_ME ? "sharedWithMe = true" : $"'{parent.Id}' in parents";
            // The team-drive directory lists the team drives themselves as directories, 100 per
            // page.
            if (parent.Id == ID_TEAM_DRIVE)
            {
                var listRequest = service.Teamdrives.List();
                listRequest.PageSize = 100;
                do
                {
                    var resp = Execute(listRequest);
                    ret.AddRange(resp.TeamDrives.Select(meta => Metafile_ToEntry.ToDirectory(meta)));
                    if (resp.NextPageToken == null)
                        break;
                    listRequest.PageToken = resp.NextPageToken;
                }
                while (true);
            }
            else
            {
                var listRequest = service.Files.List();
                listRequest.IncludeItemsFromAllDrives = true;
                listRequest.SupportsAllDrives = true;
                // Only the fields that ToEntry reads are requested, shortcutDetails included, so
                // that shortcuts can be resolved.
                listRequest.Fields = "nextPageToken,kind,files(id,mimeType,name,createdTime,modifiedTime,size,shortcutDetails)";
                listRequest.Q = $"{parentsFilter} and trashed = false";
                listRequest.PageSize = 100;
                do
                {
                    var resp = Execute(listRequest);
                    ret.AddRange(resp.Files.Select(meta => ToEntry(meta)));
                    if (resp.NextPageToken == null)
                        break;
                    listRequest.PageToken = resp.NextPageToken;
                }
                while (true);
            }

            return ret;
        }

		/// <summary>
		/// Reports free and total space. Example: a limit of 100 GB with 30 GB used gives 70 free
		/// and 100 total. With no limit, free falls back to the maximum upload size; when team
		/// drives exist, that size replaces free even if a limit is set; if nothing is known, a
		/// fixed large value is used. Options.UpdateDriveSpace gets the final say.
		/// </summary>
		public DriveInfo GetDrive()
		{
			var loadRequest = service.About.Get();
			loadRequest.Fields = "storageQuota,maxUploadSize";
			var info = Execute(loadRequest);
			var quota = info.StorageQuota;
			// usage starts at 0 so a total can still be computed when the quota reports no usage.
			long? usage = 0;
			long? free = null;
			if (quota.Limit != null)
				free = quota.Limit;
			if (quota.Usage != null)
				usage = quota.Usage;
			if (free != null && usage != null)
				free = free > usage ? free - usage : 0;
			if (info.MaxUploadSize != null)
			{
				var teamDriveList = service.Teamdrives.List();
				if (Execute(teamDriveList).TeamDrives.Count > 0)
					free = info.MaxUploadSize;
				else if (free == null)
					free = info.MaxUploadSize;
			}
			if (free == null)
				free = 99999999999999L;
			long? total = usage + free;
			var driveInfo = new DriveInfo
			{
				FreeBytes = free.Value,
				TotalBytes = total.Value
			};
			return Options.UpdateDriveSpace(driveInfo);
		}

        /// <summary>
        /// Makes the entry readable by anyone with the link when no "anyone" permission is listed
        /// yet, then returns its web view link. A shortcut with an empty id has no target and fails
        /// with Error.NotFound.
        /// </summary>
        public async Task<string> GetPublicLinkAsync(Entry entry)
        {
            if (string.IsNullOrEmpty(entry.Id))
            {
                if (entry is FileShortcut fs)
                    throw new Error.NotFound($"shortcut {fs.GetName()} has no target file");
                else if (entry is DirectoryShortcut ds)
                    throw new Error.NotFound($"shortcut {ds.GetName()} has no target directory");
            }
            var listRequest = service.Permissions.List(entry.Id);
            var list = await ExecuteAsync(listRequest).ConfigureAwait(false);
            bool isAnyonePermissionExists = false;
            foreach (var permission in list.Permissions)
            {
                // Any existing "anyone" permission, whatever its role, counts as already public,
                // so no reader permission is added.
                if (permission.Type == "anyone")
                {
                    isAnyonePermissionExists = true;
                    break;
                }
            }
            if (!isAnyonePermissionExists)
            {
                var permissionRequest = new Google.Apis.Drive.v3.Data.Permission { Role = "reader", Type = "anyone" };
                var createRequest = service.Permissions.Create(permissionRequest, entry.Id);
                await ExecuteAsync(createRequest).ConfigureAwait(false);
            }

            var fileRequest = service.Files.Get(entry.Id);
            fileRequest.Fields = "webViewLink";
            return (await ExecuteAsync(fileRequest).ConfigureAwait(false)).WebViewLink;
        }

        /// <summary>
        /// Builds the open link from the id without calling the service. For shortcuts,
        /// GetShortcutId supplies the id; for other entries it returns null and the entry's own id
        /// is used.
        /// </summary>
        public Task<string> GetWebViewLink(Entry source)
        {
            var id = GetShortcutId(source);
            id ??= source.Id;
            return Task.FromResult(string.Format("https://docs.google.com/open?id={0}", id));
        }

        public Directory GetRootDirectory()
        {
            // "root" is the Drive alias for the user's top folder, and the fixed name marks it for
            // GetChildren.
            var meta = Execute(service.Files.Get("root"));
            return Metafile_ToEntry.ToDirectory(meta, NAME_ROOT_FOLDER);
        }

        /// <summary>
        /// Creates a folder under parent; AsParents throws IsReadonly when the parent is a virtual
        /// shared directory.
        /// </summary>
        public Directory MakeDir(Directory parent, string name)
        {
            var request = service.Files.Create(new File_
            {
                MimeType = MimeType.DIRECTORY,
                Name = name,
                Parents = parent.AsParents(),
            });
            request.SupportsAllDrives = true;
            var meta = Execute(request);
            return Metafile_ToEntry.ToDirectory(meta);
        }

        /// <summary>
        /// Renames an entry and, when the parent changes, reparents it in one update request.
        /// Shared directories and read-only entries, GoogleDocFile items among them, are refused.
        /// </summary>
        public Entry Move(Directory sourceParent, Entry source, Directory destination, string name, bool replace)
        {
            if (source is SharedDirectory || source.IsReadOnly())
                throw new Error.Entry.IsReadonly(source, nameof(Move));

            var sourceId = GetShortcutId(source);
            sourceId ??= source.Id;
            // With replace set, an existing non-trashed item of the same name in the destination
            // is removed first.
            if (replace)
            {
                var listRequest = service.Files.List();
                // Backslashes and single quotes are escaped for the query string, e.g. it's.txt
                // becomes it\'s.txt.
                var escapedName = name?.Replace("\\", "\\\\").Replace("'", "\\'");
                listRequest.Q = $"'{destination.Id}' in parents and name = '{escapedName}' and trashed = false";
                listRequest.IncludeItemsFromAllDrives = true;
                listRequest.SupportsAllDrives = true;
                var metaChild = Execute(listRequest).Files.FirstOrDefault();
                if (metaChild != null)
                {
                    var oldChild = ToEntry(metaChild);
                    Remove(oldChild);
                }
            }
            var updateRequest = service.Files.Update(new File_
            {
                Name = name,
            }, sourceId);
            updateRequest.Fields = "id,kind,mimeType,name,modifiedTime,createdTime,size,shortcutDetails";
            // The parents are compared by reference, and the parent ids are swapped only when they
            // differ.
            if (sourceParent != destination)
            {
                updateRequest.AddParents = destination.Id;
                updateRequest.RemoveParents = sourceParent.Id;
            }
            updateRequest.SupportsAllDrives = true;
            try
            {
                var meta = Execute(updateRequest);
                // ToEntry uses this size only for plain files; directories and shortcuts ignore
                // it.
                return ToEntry(meta, source.GetFileSize());
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                throw new Error.NotFound(sourceId);
            }
        }

        /// <summary>
        /// Creates an empty binary file; its content is written later through SetFileContentAsync.
        /// </summary>
        public File NewFile(Directory parent, string name)
        {
            var request = service.Files.Create(new File_
            {
                MimeType = MimeType.BINARY_FILE,
                Name = name,
                Parents = parent.AsParents(),
            });
            request.SupportsAllDrives = true;
            var meta = Execute(request);
            return Metafile_ToEntry.ToFile(meta);
        }

        /// <summary>
        /// Creates the file, uploads the content, then reloads the metadata by id so the returned
        /// file reflects the upload.
        /// </summary>
        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default(CancellationToken))
        {
            var newFile = NewFile(parent, name);
            await SetFileContentAsync(newFile, content, cancellationToken).ConfigureAwait(false);
            return (File)Get(newFile.Id);
        }

        /// <summary>
        /// Deletes the item permanently. A 404 becomes Error.NotFound, and any other failure falls
        /// back to moving the item to the trash, whose own errors propagate.
        /// </summary>
        public void Remove(Entry source)
        {
            var fileId = GetShortcutId(source);
            fileId ??= source.Id;
            try
            {
                var deleteRequest = service.Files.Delete(fileId);
                deleteRequest.SupportsAllDrives = true;
                Execute(deleteRequest);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                throw new Error.NotFound(fileId);
            }
            catch (Exception)
            {
                var updateRequest = service.Files.Update(new File_ { Trashed = true }, fileId);
                updateRequest.SupportsAllDrives = true;
                Execute(updateRequest);
            }
        }

        public void Dispose()
        {
            service?.Dispose();
        }

        /// <summary>
        /// Fetches one item's metadata and converts it with ToEntry; folder and file shortcuts
        /// trigger a further Get for their target.
        /// </summary>
        public Entry Get(string id)
        {
            var getRequest = service.Files.Get(id);
            getRequest.Fields = "id,kind,mimeType,name,modifiedTime,createdTime,size,shortcutDetails";
            try
            {
                var meta = Execute(getRequest);
                return ToEntry(meta);
            }
            catch (GoogleApiException gae) when (gae.HttpStatusCode == HttpStatusCode.NotFound)
            {
                throw new Error.NotFound(id);
            }
        }

        /// <summary>
        /// Only a 403 whose error list includes a "rateLimitExceeded" reason counts as throttling;
        /// other 403s are ordinary failures.
        /// </summary>
        private static bool IsRateLimitError(GoogleApiException gae)
        {
            if (gae.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                return gae.Error?.Errors?.FirstOrDefault(err => err.Reason == "rateLimitExceeded") != null;
            }
            return false;
        }

        /// <summary>
        /// Runs a request synchronously, retrying after I/O errors and rate limits with the same
        /// growing random delay as the transfer loops and blocking the thread while it waits. Other
        /// API errors are logged and rethrown, and once the delay reaches 15000 ms it throws
        /// InvalidOperationException.
        /// </summary>
        private T Execute<T>(ClientServiceRequest<T> request)
        {
            var rnd = new Random();
            int timeout = 500 + rnd.Next(500);
            while (timeout < 15000)
            {
                try
                {
                    return request.Execute();
                }
                catch (IOException ex)
                {
                    logger.Warn(ex);
                }
                catch (GoogleApiException gae)
                {
                    if (!IsRateLimitError(gae))
                    {
                        logger.Warn((gae));
                        throw;
                    }
                }
                logger.InfoFormat("Throttling {0} ms", timeout);
                Thread.Sleep(timeout);
                timeout = timeout + rnd.Next(timeout);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Asynchronous twin of Execute: cancellation is checked before each attempt and also cuts
        /// the wait short.
        /// </summary>
        private async Task<T> ExecuteAsync<T>(ClientServiceRequest<T> request, CancellationToken cancellationToken = default(CancellationToken))
        {
            var rnd = new Random();
            int timeout = 500 + rnd.Next(500);
            while (timeout < 15000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    logger.Warn(ex);
                }
                catch (GoogleApiException gae)
                {
                    if (!IsRateLimitError(gae))
                    {
                        logger.Warn((gae));
                        throw;
                    }
                }
                logger.InfoFormat("Throttling {0} ms", timeout);
                await Task.Delay(timeout, cancellationToken).ConfigureAwait(false);
                timeout = timeout + rnd.Next(timeout);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Returns the changes since the last call, mapping each changed entry to true when it was
        /// removed. The first call fetches a start token, so it reports changes from that moment
        /// on. Pages are walked until no next-page token remains, and the new start token from the
        /// last page is kept for the next call.
        /// </summary>
        public IDictionary<Entry, bool> GetDelta()
        {
            ChangeList GetChanges(string pageToken)
            {
                var listRequest = service.Changes.List(pageToken);
                listRequest.PageSize = 1000;
                listRequest.IncludeRemoved = true;
                listRequest.IncludeTeamDriveItems = true;
                listRequest.SupportsTeamDrives = true;
                var list = Execute(listRequest);
                return list;
            }
            if (deltaToken == null)
                deltaToken = Execute(service.Changes.GetStartPageToken()).StartPageTokenValue;

            Dictionary<Entry, bool> ret = [];
            string pageToken = deltaToken;
            while (pageToken != null)
            {
                var changes = GetChanges(pageToken);
                foreach (var change in changes.Changes)
                {
                    // A removed file comes without its metadata, so only its id is known.
                    var entry = change.File != null ? ToEntry(change.File) : new File(change.FileId, "", 0);
                    // A later change to an entry that compares equal overwrites the earlier flag.
                    ret[entry] = change.Removed.GetValueOrDefault();
                }
                pageToken = changes.NextPageToken;
                if (changes.NewStartPageToken != null)
                    deltaToken = changes.NewStartPageToken;
            }
            return ret;
        }

        /// <summary>
        /// Returns the shortcut's own id and null for any other entry; callers then fall back to
        /// the entry's Id.
        /// </summary>
        private static string GetShortcutId(Entry entry)
        {
            return entry switch
            {
                DirectoryShortcut ds => ds.Id,
                FileShortcut fs => fs.Id,
                _ => null,
            };
        }

        /// <summary>
        /// Picks the entry kind by MIME type; a null MIME type maps to "-" and becomes a plain
        /// file. fileSize reaches only the plain-file case.
        /// </summary>
        private Entry ToEntry(File_ meta, long fileSize = 0)
        {
            Entry entry;
            switch ((meta.MimeType ?? "-"))
            {
                case MimeType.DIRECTORY:
                    entry = Metafile_ToEntry.ToDirectory(meta);
                    break;
                case MimeType.SHORTCUT:
                    entry = ToShortcut(meta);
                    break;
                default:
                    entry = Metafile_ToEntry.ToFile(meta, fileSize);
                    break;
            }
            return entry;
        }

        /// <summary>
        /// Resolves a shortcut by its target's MIME type. Folder and file targets are fetched by
        /// id; if the target is gone, the shortcut is kept without a target and takes its times
        /// from its own metadata.
        /// </summary>
        private Entry ToShortcut(File_ meta)
        {
            var shortcutDetails = meta.ShortcutDetails;
            Entry entry;
            if (shortcutDetails.TargetMimeType == MimeType.DIRECTORY)
            {
                try
                {
                    var targetDirectory = Get(shortcutDetails.TargetId) as Directory;
                    entry = new DirectoryShortcut(meta.Id, meta.Name, targetDirectory);
                }
                catch (Error.NotFound)
                {
                    entry = new DirectoryShortcut(meta.Id, meta.Name).FillTime(meta);
                }
            }
            else if (shortcutDetails.TargetMimeType.StartsWith(MimeType.GAPPS_PREFIX))
            {
                // Google-native targets become a GoogleDocFile for the target id, with the MIME
                // tail as the kind, e.g. "application/vnd.google-apps.document" gives "document".
                return new GoogleDocFile(shortcutDetails.TargetId, meta.Name,
                    shortcutDetails.TargetMimeType[MimeType.GAPPS_PREFIX.Length..]).FillTime(meta);
            }
            else
            {
                try
                {
                    var targetFile = Get(shortcutDetails.TargetId) as File;
                    entry = new FileShortcut(meta.Id, meta.Name, targetFile);
                }
                catch (Error.NotFound)
                {
                    entry = new FileShortcut(meta.Id, meta.Name).FillTime(meta);
                }
            }
            return entry;
        }
    }
}
