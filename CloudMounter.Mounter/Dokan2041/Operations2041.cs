/*
 * Adapts Dokan file-system callbacks to a cloud drive object, impl. Each callback runs its work
 * through one of the Eval overloads, which turn thrown exceptions into NtStatus codes via Failure,
 * and then passes a Trace to tracer.Add, whose return value is the status handed back to Dokan.
 * CreateFile resolves metadata, builds a directory or file context and stores it in info.Context.
 * File contexts are also registered in OpenHandles and with their cached file until Cleanup
 * unregisters and closes them. Read, write and resize calls need such an OpenFileContext, Mounted
 * and Unmounted complete the awaited task sources, and authentication or network failures record
 * Exception and signal mreUnmount.
 */
using CloudMounter.Cloud;
using CloudMounter.Cloud.Error;
using CloudMounter.Mounter.Dokan;
using CloudMounter.Mounter.Dokan.Context;
using DokanNet;
using log4net;
using log4net.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using DriveInfo = CloudMounter.Cloud.DriveInfo;
using Entry = CloudMounter.Cloud.Entry;
using Directory = CloudMounter.Cloud.Directory;
using File = CloudMounter.Cloud.File;

namespace CloudMounter.Mounter.Dokan2041
{
    internal sealed class Operations2041 : IDokanOperations
    {
        /// <summary>
        /// A search name containing any of these characters is matched against every directory
        /// entry in FilterFiles; a name without them is looked up directly.
        /// </summary>
        private static readonly char[] WILDCARDS = "?*<>".ToCharArray();

        /// <summary>
        /// One factory builds every directory and file context that CreateFile stores in
        /// info.Context.
        /// </summary>
        private readonly ContextFactory contextFactory = new ContextFactory();
        private readonly DriveImpl impl;
        private readonly Tracer tracer;
        private readonly string fsType;
        private readonly TaskCompletionSource<DriveImpl> mountCompletion;
        private readonly TaskCompletionSource<bool> unmountCompletion;
        private readonly ManualResetEvent mreUnmount;
        /// <summary>
        /// Path and formatted result of the last GetFileInformation call, kept so that an identical
        /// repeat is logged at a quieter level.
        /// </summary>
        private string? lastFileInfoPath;
        private string? lastFileInfoParams;
        /// <summary>
        /// Limits the GetVolumeInformation trace to its first call; later calls return the same
        /// values silently.
        /// </summary>
        private bool volumeInfoTraced;

        /// <summary>
        /// fsType comes from the configured cloud's Kind and ends up in the file system name. The
        /// two completion sources are completed by Mounted and Unmounted.
        /// </summary>
        public Operations2041(Options options, DriveImpl drive, TaskCompletionSource<DriveImpl> mountCompletion, TaskCompletionSource<bool> unmountCompletion, ManualResetEvent mreUnmount, ILog logger)
        {
            Label = options.Label;
            impl = drive;
            tracer = new Tracer(logger);
            fsType = options.CloudOptions.GetCloud().Kind;
            this.mountCompletion = mountCompletion;
            this.unmountCompletion = unmountCompletion;
            this.mreUnmount = mreUnmount;
        }

        /// <summary>
        /// File contexts keyed by their Id, filled by RegisterContext and emptied by
        /// UnregisterContext; a second context with the same Id replaces the first entry. Directory
        /// contexts never enter it.
        /// </summary>
        public ConcurrentDictionary<long, OpenFileContext> OpenHandles { get; } = new ConcurrentDictionary<long, OpenFileContext>();
        public string Label { get; }
        /// <summary>
        /// Set by CheckAuthError to the latest authentication or network failure, just before
        /// mreUnmount is signalled.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Returns the same context, so CreateFile can register it and assign it to info.Context in
        /// one expression.
        /// </summary>
        private OpenFileContext RegisterContext(OpenFileContext context)
        {
            context.CachedFile.AddHandle(context);
            OpenHandles[context.Id] = context;
            return context;
        }

        private void UnregisterContext(OpenFileContext context)
        {
            context.CachedFile.RemoveHandle(context);
            OpenHandles.TryRemove(context.Id, out _);
        }

        /// <summary>
        /// Only OpenFileContext and DeleteFileContext are handled; a null context or a directory
        /// context leaves Cleanup doing nothing. Since Cleanup returns nothing, failures show up
        /// only in the trace.
        /// </summary>
        public void Cleanup(string fileName, IDokanFileInfo info)
        {
            var hasContext = info.Context != null;

            var fileContext = info.Context;
            switch (fileContext)
            {
                case OpenFileContext openFile:
                    // The handle is unregistered before the cached file removal is attempted. The
                    // file is then closed with its Entry metadata and the DeleteOnClose flag, so
                    // deletion on close is left to impl.CloseFile.
                    UnregisterContext(openFile);
                    var cachedFile = openFile.CachedFile;
                    impl.TryRemoveCachedFile(cachedFile);
                    var close = Eval(() => impl.CloseFile(fileName, (Entry)cachedFile.Meta, info.DeleteOnClose));
                    tracer.Add(new Trace(info, nameof(Cleanup)) { path = fileName, result = close, level = hasContext ? Level.Debug : Level.Verbose });
                    break;

                case DeleteFileContext:
                    // A delete context does nothing unless the file was marked for deletion on
                    // close; the context is cleared only after the delete has been tried.
                    if (!info.DeleteOnClose) return;
                    var delete = Eval(() => impl.DeleteFile(fileName));
                    tracer.Add(new Trace(info, nameof(Cleanup)) { path = fileName, result = delete, level = hasContext ? Level.Debug : Level.Verbose });
                    info.Context = null;
                    break;
            }

        }

        /// <summary>
        /// All release work happens in Cleanup; this only drops the context reference.
        /// </summary>
        public void CloseFile(string fileName, IDokanFileInfo info)
        {
            info.Context = null;
        }

        public NtStatus CreateFile(string path, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options,
                                   FileAttributes attributes, IDokanFileInfo info)
        {
            var t = Eval(() =>
            {
                // A null or empty path is rejected before any drive lookup.
                if (string.IsNullOrEmpty(path)) return DokanResult.InvalidParameter;

                // The root path skips the metadata lookup and opens as a directory.
                if (path == Path.DirectorySeparatorChar.ToString())
                    return OpenDirectoryOnly();

                var meta = impl.ResolveMeta(path, false);
                if (meta is Directory)
                    return OpenDirectoryOnly();

                // fileMeta is null both when nothing exists at the path and when the metadata is
                // of some other kind.
                var fileMeta = meta as File;

                if (fileMeta is null)
                {
                    // Missing entry: the opening modes report FileNotFound, while the creating
                    // modes create a directory or a file depending on info.IsDirectory. For
                    // example, OpenOrCreate with IsDirectory false on a missing path creates an
                    // empty file.
                    switch (mode)
                    {
                        case FileMode.Open:
                        case FileMode.Truncate:
                        case FileMode.Append:
                            return DokanResult.FileNotFound;

                        case FileMode.CreateNew:
                        case FileMode.Create:
                        case FileMode.OpenOrCreate:
                            return info.IsDirectory ? CreateDirectoryOnly() : CreateFileOnly();
                    }
                }
                else
                {
                    // Existing file: Create and Truncate both empty it, the opening modes keep its
                    // content, and CreateNew reports FileExists.
                    switch (mode)
                    {
                        case FileMode.Open:
                        case FileMode.OpenOrCreate:
                        case FileMode.Append:
                            return OpenFileOnly();

                        case FileMode.Create:
                        case FileMode.Truncate:
                            return TruncateFileOnly();

                        case FileMode.CreateNew:
                            return DokanResult.FileExists;
                    }
                }

                // Reached only for a mode value outside the six FileMode members.
                return DokanResult.NotImplemented;

                // Existing directories open for every mode except CreateNew; for example, Truncate
                // on a directory still opens it successfully.
                NtStatus OpenDirectoryOnly()
                {
                    // CreateNew on an existing directory reports FileExists, on the root too.
                    if (mode == FileMode.CreateNew) return DokanResult.FileExists;

                    var dir = impl.OpenDirectory(path);
                    // Directory contexts are not registered, so no handle is tracked for them in
                    // OpenHandles.
                    info.Context = contextFactory.OpenDirectory(dir);
                    info.IsDirectory = true;
                    return DokanResult.Success;
                }

                NtStatus CreateDirectoryOnly()
                {
                    var dir = impl.CreateDirectory(path);
                    info.Context = contextFactory.CreateDirectory(dir);
                    info.IsDirectory = true;
                    return DokanResult.Success;
                }

                NtStatus CreateFileOnly()
                {
                    var file = impl.CreateFile(path);
                    var createContext = contextFactory.CreateFile(file);
                    info.Context = RegisterContext(createContext);
                    return DokanResult.Success;
                }

                NtStatus TruncateFileOnly()
                {
                    var file = impl.TruncateFile(path);
                    var truncateContext = contextFactory.TruncateFile(file);
                    info.Context = RegisterContext(truncateContext);
                    return DokanResult.Success;
                }

                // Only the plain open passes the requested access, sharing and options into the
                // context; the create and truncate contexts take just the file.
                NtStatus OpenFileOnly()
                {
                    var file = impl.OpenFile(path, fileMeta);
                    var openContext = contextFactory.OpenFile(access, share, options, file);
                    info.Context = RegisterContext(openContext);
                    return DokanResult.Success;
                }
            });

            // A call that set no context, such as a FileNotFound or FileExists result, is logged
            // at Verbose instead of Debug.
            var inContext = info.Context != null;
            return tracer.Add(new Trace(info, nameof(CreateFile))
            {
                path = path,
                result = t,
                level = inContext ? Level.Debug : Level.Verbose,
                parameters = $"access=[{access.ToShortString()}] share=[{share.ToShortString()}] mode={mode} options=[{options}] attributes={attributes}"
            });
        }

        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info) => Delete(fileName, info, impl.DeleteDirectory);
        public NtStatus DeleteFile(string fileName, IDokanFileInfo info) => Delete(fileName, info, impl.DeleteFile);

        /// <summary>
        /// Shared by DeleteDirectory and DeleteFile, so both are traced under the name Delete. The
        /// impl method runs at once, and its exception becomes the returned status.
        /// </summary>
        private NtStatus Delete(string path, IDokanFileInfo info, Action<string> deleter)
        {
            var trace = new Trace(info, nameof(Delete))
            {
                path = path,
                result = Eval(() => deleter(path)),
                level = Level.Debug
            };
            return tracer.Add(trace);
        }

        public NtStatus FindFiles(string path, out IList<FileInformation> files, IDokanFileInfo info)
        {
            return FilterFiles(path, info, null, out files, "");
        }

        public NtStatus FindFilesWithPattern(string path, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
        {
            return FilterFiles(path, info, searchPattern, out files, $"searchPattern={searchPattern} ");
        }

        /// <summary>
        /// A null or "*" name lists the whole directory, a name with wildcards filters that listing
        /// case-insensitively through DokanIsNameInExpression, and any other name goes to
        /// FindEntry. For example, "*.txt" is filtered and "a.txt" is looked up directly. The
        /// caller's name is recorded as the trace method.
        /// </summary>
        private NtStatus FilterFiles(string path, IDokanFileInfo info, string? fileName, out IList<FileInformation> files, string pattern, [CallerMemberName] string method = "")
        {
            var t = Eval(() =>
            {
                var list = GetList();
                // A null listing from impl becomes a null value here, and later an empty list with
                // a success status.
                if (list is null) return null;
                return list.Select(ToFileInfo).ToList();

                IList<(Entry meta, long length)>? GetList()
                {
                    if (fileName is null || fileName == "*")
                    {
                        return impl.GetDirectoryContent(path);
                    }

                    if (fileName.IndexOfAny(WILDCARDS) >= 0)
                    {
                        return impl.GetDirectoryContent(path)
                            .Where(p => DokanNet.DokanHelper.DokanIsNameInExpression(fileName, p.meta.GetName(), true))
                            .ToList();
                    }

                    return impl.FindEntry(path, fileName);
                }
            });
            // After a failure the value is null, so Dokan gets an empty list together with the
            // error status.
            files = t.value ?? new List<FileInformation>();
            var trace = new Trace(info, method) { path = path, result = t.result, level = Level.Debug, parameters = pattern + files.ToShortString("* files=") };
            return tracer.Add(trace);
        }

        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            streams = new List<FileInformation>();
            return tracer.Add(new Trace(info, DokanResult.NotImplemented, nameof(FindStreams)) { path = fileName, level = Level.Verbose });
        }

        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
        {
            return tracer.Add(new Trace(info, DokanResult.NotImplemented, nameof(FlushFileBuffers)) { path = fileName });
        }

        /// <summary>
        /// If the drive info cannot be read or is null, all three sizes are reported as
        /// long.MaxValue. Free bytes available to the caller are always equal to total free bytes.
        /// </summary>
        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
        {
            var t = Eval(() => impl.GetDriveInfo());
            var di = t.value;
            freeBytesAvailable = totalNumberOfFreeBytes = di?.FreeBytes ?? long.MaxValue;
            totalNumberOfBytes = di?.TotalBytes ?? long.MaxValue;
            return tracer.Add(new Trace(info, nameof(GetDiskFreeSpace))
            {
                result = t.result,
                parameters = $"* free={freeBytesAvailable} total={totalNumberOfBytes}"
            });
        }

        public NtStatus GetFileInformation(string path, out FileInformation fileInfo, IDokanFileInfo info)
        {
            Result<NtStatus> r;
            (fileInfo, r) = Eval(() => ToFileInfo(impl.GetFileInformation(path)));
            var trace = $"*size={fileInfo.Length} *created=[{fileInfo.CreationTime}] *changed=[{fileInfo.LastAccessTime}] *attributes=[{fileInfo.Attributes}]";
            // Example: two consecutive queries for the same path with an identical result log the
            // second at Verbose. A query for any other path in between resets this, so the next
            // one logs at Trace again.
            Level level = (lastFileInfoPath == path && lastFileInfoParams == trace) ? Level.Verbose : Level.Trace;

            lastFileInfoPath = path;
            lastFileInfoParams = trace;
            return tracer.Add(new Trace(info, nameof(GetFileInformation)) { path = path, result = r, parameters = trace, level = level });
        }

        private static FileInformation ToFileInfo((Entry entry, long length) r) => r.entry.ToFileInformation(r.length);

        /// <summary>
        /// Returns an empty security object of the matching kind, directory or file, and traces it
        /// without a result.
        /// </summary>
        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
        {
            if (info.IsDirectory)
                security = new DirectorySecurity();
            else
                security = new FileSecurity();

            return tracer.Add(new Trace(info, nameof(GetFileSecurity)) { path = fileName, level = Level.Verbose });
        }

        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maxCompLen, IDokanFileInfo info)
        {
            volumeLabel = Label;
            // Search and names are case-sensitive and case-preserving; file names may be at most
            // 255 characters per component.
            features = FileSystemFeatures.CaseSensitiveSearch | FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk | FileSystemFeatures.SupportsRemoteStorage;
            fileSystemName = "CloudMounter/" + fsType;
            maxCompLen = 255;
            if (!volumeInfoTraced)
            {
                tracer.Add(new Trace(info, nameof(GetVolumeInformation))
                {
                    level = Level.Info,
                    parameters = $"* label={volumeLabel} features=[{features}] fileSystem={fileSystemName}"
                });
                volumeInfoTraced = true;
            }
            return DokanResult.Success;
        }

        /// <summary>
        /// Locking and unlocking are not supported; both report NotImplemented through LogLockFile.
        /// </summary>
        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info) => LogLockFile(fileName, info, offset, length);
        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
        {
            return tracer.Add(new Trace(info, nameof(MoveFile))
            {
                level = Level.Debug,
                path = oldName,
                result = Eval(() => impl.MoveFile(oldName, newName, replace)),
                parameters = $"newName={newName} replace={replace}"
            });
        }

        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            return FileIO(fileName, buffer, out bytesRead, offset, info, impl.ReadFile);
        }

        /// <summary>
        /// Allocation size and end of file both resize the cached file through the same
        /// SetFileSize; CallerMemberName keeps the Dokan callback name in the trace.
        /// </summary>
        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info) => SetFileSize(fileName, info, length);
        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info) => SetFileSize(fileName, info, length);

        private NtStatus SetFileSize(string fileName, IDokanFileInfo info, long length, [CallerMemberName] string member = "")
        {
            // Resizing needs the OpenFileContext created by CreateFile. A directory context, a
            // delete context or no context at all gives InvalidParameter, logged at Warn.
            if (info.Context is not OpenFileContext openedFileContext)
            {
                return tracer.Add(new Trace(info, DokanResult.InvalidParameter, member)
                {
                    path = fileName,
                    level = Level.Warn,
                    parameters = $"size={length} no open context"
                });
            }
            var cachedFile = openedFileContext.CachedFile;

            // impl receives the open handle's cached file along with the path.
            var r = Eval(() => impl.SetFileSize(fileName, length, cachedFile));
            return tracer.Add(new Trace(info, member) { path = fileName, level = Level.Debug, result = r, parameters = $"size={length}" });
        }

        /// <summary>
        /// Attribute and time changes are accepted and ignored, but only the security change
        /// reports NotImplemented.
        /// </summary>
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info) => tracer.Add(new Trace(info, nameof(SetFileAttributes)) { path = fileName, parameters = $"attributes=[{attributes}]", level = Level.Verbose });
        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info) => tracer.Add(new Trace(info, DokanResult.NotImplemented, nameof(SetFileSecurity)) { path = fileName, parameters = $"sections=[{sections}]", level = Level.Verbose });
        public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info) => tracer.Add(new Trace(info, nameof(SetFileTime)) { path = fileName, parameters = $"created={creationTime} lastAccess={lastAccessTime} lastWrite={lastWriteTime}" });

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info) => LogLockFile(fileName, info, offset, length);

        /// <summary>
        /// mreUnmount is signalled before impl is told about the unmount. A second completion would
        /// make SetResult throw, and Eval then turns that into an InternalError status.
        /// </summary>
        public NtStatus Unmounted(IDokanFileInfo info) => ChangeMountState(info, () =>
        {
            mreUnmount.Set();
            impl.Unmounted();
            unmountCompletion.SetResult(true);
        });

        /// <summary>
        /// mountCompletion is completed only after impl.Mounted returns; if that throws, the source
        /// stays incomplete and the error only reaches the trace.
        /// </summary>
        public NtStatus Mounted(string mountPoint, IDokanFileInfo info) => ChangeMountState(info, () =>
        {
            impl.Mounted();
            mountCompletion.SetResult(impl);
        });

        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
        {
            return FileIO(fileName, buffer, out bytesWritten, offset, info, impl.WriteFile);
        }

        /// <summary>
        /// Builds an explicit NotImplemented result, logged with the requested byte range.
        /// </summary>
        private NtStatus LogLockFile(string fileName, IDokanFileInfo info, long offset, long length, [CallerMemberName] string method = "")
        {
            return tracer.Add(new Trace(info, method)
            {
                path = fileName,
                result = new Result<NtStatus> { Status = DokanResult.NotImplemented },
                parameters = $"offset={offset} length={length}"
            });
        }

        /// <summary>
        /// Mount state changes are always logged at Info, whatever their outcome.
        /// </summary>
        private NtStatus ChangeMountState(IDokanFileInfo info, Action action, [CallerMemberName] string method = "")
        {
            var r = Eval(action);
            return tracer.Add(new Trace(info, method) { result = r, level = Level.Info });
        }

        /// <summary>
        /// Shared by ReadFile and WriteFile. bytes stays 0 when there is no open file context or
        /// when ioTask throws.
        /// </summary>
        private NtStatus FileIO(string fileName, byte[] buffer, out int bytes, long offset, IDokanFileInfo info,
                                Func<string, byte[], long, IFile, int> ioTask, [CallerMemberName] string method = "")
        {
            bytes = 0;
            if (info.Context is not OpenFileContext openedFileContext)
            {
                return tracer.Add(new Trace(info, DokanResult.InvalidParameter, method) { path = fileName, parameters = $"offset={offset} no open context", level = Level.Warn });
            }
            var cachedFile = openedFileContext.CachedFile;

            // The delegate receives the open handle's cached file, so reads and writes go through
            // the file registered in CreateFile.
            var t = Eval(() => ioTask(fileName, buffer, offset, cachedFile));
            bytes = t.value;
            var r = t.result;
            return tracer.Add(new Trace(info, method) { path = fileName, result = r, parameters = $"offset={offset} bytes={bytes}", level = Level.Debug });
        }

        /// <summary>
        /// Cases are tested from top to bottom, so the first matching type wins. The first six
        /// OpException cases return only a status, while the remaining ones also carry an exception
        /// for the trace.
        /// </summary>
        private Result<NtStatus> Failure(Exception e)
        {
            Result<NtStatus> convertException()
            {
                // Only one level of AggregateException is unwrapped. The reassignments also change
                // what CheckAuthError below receives.
                e = e is AggregateException ? e.InnerException! : e;
                switch (e)
                {
                    case OpException.IOTimeout: return new Result<NtStatus> { Status = DokanResult.Error };
                    case OpException.DirectoryNotEmpty: return new Result<NtStatus> { Status = DokanResult.DirectoryNotEmpty };
                    case OpException.FileExists: return new Result<NtStatus> { Status = DokanResult.AlreadyExists };
                    case OpException.FileNotFound: return new Result<NtStatus> { Status = DokanResult.FileNotFound };
                    case OpException.NotImplemented: return new Result<NtStatus> { Status = DokanResult.NotImplemented };
                    case OpException.PathNotFound: return new Result<NtStatus> { Status = DokanResult.PathNotFound };
                    case NotFound: return new Result<NtStatus> { Status = DokanResult.FileNotFound, Exception = e };
                    case HttpRequestException h: return new Result<NtStatus> { Status = DokanResult.FileNotFound, Exception = e = new Network(h) };
                    case OpException.AccessDenied: return new Result<NtStatus> { Status = NtStatus.PrivilegeNotHeld, Exception = e };
                    case CloudMounter.Cloud.Error.Entry.IsReadonly: return new Result<NtStatus> { Status = NtStatus.PrivilegeNotHeld, Exception = e };
                    case CloudMounter.Cloud.Error.Entry.MoveNotAllowed: return new Result<NtStatus> { Status = DokanResult.AccessDenied, Exception = e };
                    case MoveNotSupported: return new Result<NtStatus> { Status = NtStatus.NotSameDevice, Exception = e };
                    // For this case the inner exception, not the AccessDenied itself, is the one
                    // attached to the result.
                    case AccessDenied a: return new Result<NtStatus> { Status = NtStatus.PrivilegeNotHeld, Exception = a.InnerException };
                    default: return new Result<NtStatus> { Status = NtStatus.InternalError, Exception = e };
                }
            }

            // Must run before CheckAuthError, because convertException replaces e with the
            // unwrapped or wrapped exception that CheckAuthError tests.
            var r = convertException();

            CheckAuthError(e);

            return r;
        }

        /// <summary>
        /// Used when the work has no result; success maps to Result.Success.
        /// </summary>
        private Result<NtStatus> Eval(Action task)
        {
            try
            {
                task();
                return Result<NtStatus>.Success;
            }
            catch (Exception e)
            {
                return Failure(e);
            }
        }

        /// <summary>
        /// Chosen for lambdas returning NtStatus, as in CreateFile, so the callback's own status
        /// such as FileExists or NotImplemented passes through unchanged.
        /// </summary>
        private Result<NtStatus> Eval(Func<NtStatus> task)
        {
            try
            {
                return new Result<NtStatus> { Status = task() };
            }
            catch (Exception e)
            {
                return Failure(e);
            }
        }

        /// <summary>
        /// Pairs the produced value with Success, or a default value with the converted failure, so
        /// callers can use both parts of the tuple.
        /// </summary>
        private (T? value, Result<NtStatus> result) Eval<T>(Func<T> task)
        {
            try
            {
                return (task(), Result<NtStatus>.Success);
            }
            catch (Exception e)
            {
                return (default(T), Failure(e));
            }
        }

        /// <summary>
        /// Only Auth and Network failures stop the mount. Each one overwrites Exception with the
        /// latest error, and other exceptions leave the state unchanged.
        /// </summary>
        private void CheckAuthError(Exception e)
        {
            if (e is Auth || e is Network)
            {
                Exception = e;
                mreUnmount.Set();
            }
        }
    }
}
