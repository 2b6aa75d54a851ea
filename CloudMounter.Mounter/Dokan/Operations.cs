/*
 * Implements the Dokan file system callbacks for a mounted cloud drive by forwarding each request
 * to a DriveImpl. Every call runs inside one of the Eval overloads, which map thrown exceptions to
 * NtStatus codes through Failure, and the outcome passes through the Tracer, whose return value is
 * what Dokan receives. Opening a file puts an OpenFileContext in info.Context and registers it
 * both in OpenHandles and on its cached file; Cleanup unregisters and closes it, and CloseFile
 * only drops the context. Read, write and resize calls require that context. Mounted and Unmounted
 * complete the task sources given to the constructor, and an Auth or Network failure is stored in
 * Exception and sets the unmount event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DokanNet;
using FileAccess = DokanNet.FileAccess;
using FileOptions = System.IO.FileOptions;
using FileShare = System.IO.FileShare;
using FileMode = System.IO.FileMode;
using CloudMounter.Cloud;
using CloudMounter.Mounter.Dokan.Context;
using CloudMounter.Mounter.Dokan2041;
using log4net;
using log4net.Core;
using System.IO;
using System.Security.AccessControl;

namespace CloudMounter.Mounter.Dokan
{
    using static Error;

    internal sealed partial class Operations : IDokanOperations
    {
        private static readonly ILog log = LogManager.GetLogger("dokan");
        /// <summary>
        /// Open file contexts keyed by context Id; a second open of the same Id overwrites the
        /// entry, and OpenFile checks this map to detect an earlier open and to share one cached
        /// file.
        /// </summary>
        private readonly ConcurrentDictionary<long, OpenFileContext> OpenHandles = new ConcurrentDictionary<long, OpenFileContext>();
        private readonly ContextFactory contextFactory = new ContextFactory();
        private readonly DriveImpl impl;
        private readonly Tracer tracer;
        private readonly string fsType;
        private readonly TaskCompletionSource<DriveImpl> mountCompletion;
        private readonly TaskCompletionSource<bool> unmountCompletion;
        private readonly ManualResetEvent mreUnmount;
        /// <summary>
        /// The path and parameter text of the previous GetFileInformation trace, used to log an
        /// identical repeat at a lower level.
        /// </summary>
        private string? lastFileInfoPath;
        private string? lastFileInfoParams;
        /// <summary>
        /// Set after the first GetVolumeInformation call so the volume details are logged only
        /// once.
        /// </summary>
        private bool volumeInfoTraced;

        public string Label {get;}
        /// <summary>
        /// Set by CheckAuthError when a failure is of type Auth or Network, just before the unmount
        /// event is signalled.
        /// </summary>
        public Exception? Exception {get; private set;}

        public Operations(Options options, DriveImpl drive, TaskCompletionSource<DriveImpl> mountCompletion, TaskCompletionSource<bool> unmountCompletion, ManualResetEvent mreUnmount, ILog logger)
        {
            Label = options.Label;
            impl = drive;
            tracer = new Tracer(logger);
            // The cloud kind becomes part of the file system name reported by
            // GetVolumeInformation.
            fsType = options.CloudOptions.GetCloud().Kind;
            this.mountCompletion = mountCompletion;
            this.unmountCompletion = unmountCompletion;
            this.mreUnmount = mreUnmount;
        }

        /// <summary>
        /// Adds the context to the cached file's handle list and to OpenHandles, and returns it so
        /// callers can assign it to info.Context in one step.
        /// </summary>
        private OpenFileContext RegisterContext(OpenFileContext context)
        {
            context.CachedFile.AddHandle(context);
            OpenHandles[context.Id] = context;
            return context;
        }

        /// <summary>
        /// Reverses RegisterContext; a context missing from OpenHandles is ignored by TryRemove.
        /// </summary>
        private void UnregisterContext(OpenFileContext context)
        {
            context.CachedFile.RemoveHandle(context);
            OpenHandles.TryRemove(context.Id, out _);
        }

        // Actual commands

        public void Cleanup(string fileName, IDokanFileInfo info)
        {
            // Pattern cases match only non-null contexts, so both traced branches below see a
            // context here.
            var hasContext = info.Context != null;
            switch (info.Context)
            {
                // An open file: it is unregistered first, then dropped from the drive's cache,
                // then closed, with DeletePending telling the drive whether the close should also
                // delete it.
                case OpenFileContext ctx:
                    UnregisterContext(ctx);
                    var file = ctx.CachedFile;
                    impl.TryRemoveCachedFile(file);
                    var result = Eval(() => {
                        impl.CloseFile(fileName, file.Meta, info.DeletePending);
                    });
                    tracer.Add(new Trace(info, nameof(Cleanup))
                    {
                        path  = fileName,
                        result = result,
                        level = hasContext ? Level.Debug : Level.Verbose,
                    });
                    break;

                // A delete context deletes only when Dokan marked the file for deletion; without
                // DeletePending, and for any other context type, Cleanup does nothing.
                case DeleteFileContext _ when info.DeletePending:
                    var deleteResult = Eval(() => {
                        impl.DeleteFile(fileName);
                    });
                    tracer.Add(new Trace(info, nameof(Cleanup))
                    {
                        path  = fileName,
                        result = deleteResult,
                        level = hasContext ? Level.Debug : Level.Verbose,
                    });
                    // Cleared here so the later CloseFile sees no context; the OpenFileContext
                    // branch leaves clearing to CloseFile.
                    info.Context = null;
                    break;
            }
        }

        public void CloseFile(string fileName, IDokanFileInfo info) => info.Context = null;

        public NtStatus CreateFile(string path, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
            var result = Eval(() => {
                // An empty path is rejected before any lookup.
                if (string.IsNullOrEmpty(path))
                    return NtStatus.InvalidParameter;

                // The root has no metadata to resolve, so it is always opened as a directory.
                if (path == Path.DirectorySeparatorChar.ToString())
                    return OpenDirectory();

                // Existing directories are opened whatever the mode, except that CreateNew is
                // refused with a name collision inside OpenDirectory.
                var item = impl.ResolveMeta(path, false);
                if (item is CloudMounter.Cloud.Directory)
                    return OpenDirectory();

                var fileMeta = item as CloudMounter.Cloud.File;

                // Missing entry: the three creating modes make a directory or a file depending on
                // info.IsDirectory, and Open, Truncate or Append report ObjectNameNotFound. For
                // example, opening a missing path with FileMode.Open returns ObjectNameNotFound
                // without touching the drive.
                if (fileMeta == null)
                {
                    // These calls resolve to the local functions below, not to this method.
                    return mode switch
                    {
                        FileMode.CreateNew or FileMode.Create or FileMode.OpenOrCreate =>
                            info.IsDirectory ? CreateDirectory() : CreateFile(),
                        FileMode.Open or FileMode.Truncate or FileMode.Append =>
                            NtStatus.ObjectNameNotFound,
                        _ => NtStatus.NotImplemented
                    };
                }
                else
                {
                    // Existing file: Open, OpenOrCreate and Append open it, CreateNew collides,
                    // and Create or Truncate empty it; any other mode value gives NotImplemented.
                    return mode switch
                    {
                        FileMode.Open or FileMode.OpenOrCreate or FileMode.Append =>
                            OpenFile(fileMeta),
                        FileMode.CreateNew =>
                            NtStatus.ObjectNameCollision,
                        FileMode.Create or FileMode.Truncate =>
                            TruncateExisting(),
                        _ =>
                            NtStatus.NotImplemented
                    };
                }

                // Local functions

                NtStatus OpenDirectory()
                {
                    // If directory exists, only a new one is refused
                    if (mode == FileMode.CreateNew)
                        return NtStatus.ObjectNameCollision;

                    // Directories get a context from the factory but are never added to
                    // OpenHandles.
                    var directory = impl.OpenDirectory(path);
                    info.Context = contextFactory.OpenDirectory(directory);
                    info.IsDirectory = true;
                    return NtStatus.Success;
                }

                NtStatus CreateDirectory()
                {
                    var directory = impl.CreateDirectory(path);
                    info.Context = contextFactory.CreateDirectory(directory);
                    info.IsDirectory = true;
                    return NtStatus.Success;
                }

                NtStatus CreateFile()
                {
                    var file = impl.CreateFile(path);
                    var context = contextFactory.CreateFile(file);
                    // New files are registered so later read, write and size calls find their
                    // OpenFileContext.
                    info.Context = RegisterContext(context);
                    return NtStatus.Success;
                }

                NtStatus OpenFile(CloudMounter.Cloud.File fileMeta)
                {
                    var file = impl.OpenFile(path);
                    var context = contextFactory.OpenFile(file);
                    // Checked before the loop, which may add this Id to OpenHandles itself.
                    var openedPreviously = OpenHandles.ContainsKey(context.Id);
                    bool wasEmpty;

                    // The loop tries for a writeable copy. AccessDenied leads to creating a new
                    // writeable file from the original, and disposal or cancellation during that
                    // step retries from the start, recomputing wasEmpty. Any other error from that
                    // step is logged and rethrown to Eval, while any other error from the first
                    // attempt falls back to read-only.
                    do {
                        wasEmpty = file.IsEmpty();
                        try { impl.OpenWriteableFileIfExists(file, access); break; }
                        catch (AccessDenied) {
                            try {
                                impl.CreateNewWriteableFileFromOriginalFile(file);
                                break;
                            }
#pragma warning disable CA1031 // Do not catch general exception types
                            catch (ObjectDisposedException) { continue; }
                            catch (TaskCanceledException) { continue; }
                            catch (OperationCanceledException) { continue; }
                            catch (Exception e) { log.Error(e.ToFullString()); throw; }
#pragma warning restore CA1031 // Do not catch general exception types
                        }
                        catch (Exception) { impl.ProceedWithReadonlyFile(file); break; }
                    } while (true);

                    // The attempts filled a file that was empty before. The first context to claim
                    // this Id marks the state New. If another context already holds the Id, this
                    // open closes its own cached file, takes over the one already open and reports
                    // Retry.
                    if (wasEmpty && !file.IsEmpty())
                    {
                        var state = FileCreateState.New;
                        if (!OpenHandles.TryAdd(context.Id, context))
                        {
                            state = FileCreateState.Retry;
                            var opened = OpenHandles[context.Id];
                            impl.CloseFile(context.CachedFile.Path, context.CachedFile.Meta);
                            file = context.CachedFile = opened.CachedFile;
                        }
                        file.NotifyFileNotEmpty(state);
                    }

                    // RegisterContext then stores this context under the Id, replacing any entry
                    // added just above.
                    info.Context = RegisterContext(context);
                    // A context Id already present in OpenHandles before this open yields
                    // InvalidParameter even though the context is registered and assigned.
                    return openedPreviously ? NtStatus.InvalidParameter : NtStatus.Success;
                }

                NtStatus TruncateExisting()
                {
                    // The drive truncates the existing file and the resulting context is
                    // registered like any other open file.
                    var file = impl.TruncateFile(path);
                    var context = contextFactory.TruncateFile(file);
                    info.Context = RegisterContext(context);
                    return NtStatus.Success;
                }
            });
            // Read after Eval, so the trace is Debug when a context was set and Verbose when the
            // call ended without one.
            var hasContext = info.Context != null;
            return tracer.Add(new Trace(info, nameof(CreateFile))
            {
                path       = path,
                result     = result,
                level      = hasContext ? Level.Debug : Level.Verbose,
                parameters = $@"access=[{access.ToShortString()}] share=[{share.ToShortString()}] mode={mode} options=[{options}] attributes={attributes}",
            });
        }

        public NtStatus DeleteDirectory(string fileName, IDokanFileInfo info)
            => Delete(fileName, info, impl.DeleteDirectory);

        public NtStatus DeleteFile(string fileName, IDokanFileInfo info)
            => Delete(fileName, info, impl.DeleteFile);

        /// <summary>
        /// Shared by both delete callbacks; the deleter runs inside Eval, so a failure becomes the
        /// mapped NtStatus rather than an exception to Dokan.
        /// </summary>
        private NtStatus Delete(string path, IDokanFileInfo info, Action<string> deleter)
            => tracer.Add(new Trace(info, nameof(Delete))
            {
                path = path,
                result = Eval(() => {deleter(path);}),
                level = Level.Debug,
            });

        /// <summary>
        /// A search pattern that contains any of these characters is matched against each name; one
        /// without them is looked up directly as a single entry.
        /// </summary>
        public static readonly char[] WILDCARDS = @"?*<>".ToCharArray();

        public NtStatus FindFiles(string path, out IList<FileInformation> files, IDokanFileInfo info)
#pragma warning disable CS0618 // Type or member is obsolete
            => FilterFiles(path, info, null, out files);
#pragma warning restore CS0618 // Type or member is obsolete

        public NtStatus FindFilesWithPattern(string path, string searchPattern, out IList<FileInformation> files, IDokanFileInfo info)
            => FilterFiles(path, info, searchPattern, out files, $@"searchPattern={searchPattern} ");

        /// <summary>
        /// Chooses how to list the directory: a null pattern or "*" returns everything, a pattern
        /// with wildcards filters the full listing case-insensitively, and a plain name uses
        /// FindEntry. For example "*.txt" filters the listing, while "notes.txt" is looked up
        /// directly. The member name defaults to the calling callback for the trace.
        /// </summary>
        private NtStatus FilterFiles(string path, IDokanFileInfo info, string? fileName, out IList<FileInformation> files, string pattern = "", [CallerMemberName] string method = "")
        {
            var (fileInfos, result) = Eval(() =>
            {
                var dirContent = fileName switch
                {
                    null or "*" =>
                        impl.GetDirectoryContent(path),
                    _ when fileName.IndexOfAny(WILDCARDS) >= 0 =>
                        impl.GetDirectoryContent(path).Where(p => DokanHelper.DokanIsNameInExpression(fileName, p.Item1.GetName(), true)).ToList(),
                    _ =>
                        impl.FindEntry(path, fileName)
                };
                // A null listing gives null here, which is replaced by an empty list below.
                return dirContent?.Select(ToFileInfo)?.ToList();
            });
            // Dokan always receives a list, empty when the lookup failed.
            files = fileInfos ?? new List<FileInformation>();
            return tracer.Add(new Trace(info, method)
            {
                path       = path,
                result     = result,
                level      = Level.Debug,
                parameters = $@"{pattern}{FileInformation_ToShortString.ToShortString(files, "* files=")}",
            });
        }

        public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, IDokanFileInfo info)
        {
            streams = new List<FileInformation>();
            // Alternate data streams are not supported; an empty list is returned with
            // NotImplemented.
            return tracer.Add(new Trace(info, NtStatus.NotImplemented, nameof(FindStreams))
            {
                path       = fileName,
                level      = Level.Verbose,
            });
        }

        /// <summary>
        /// Nothing is flushed here; the call is only traced with NotImplemented.
        /// </summary>
        public NtStatus FlushFileBuffers(string fileName, IDokanFileInfo info)
            => tracer.Add(new Trace(info, NtStatus.NotImplemented, nameof(FlushFileBuffers)) {
                path       = fileName
            });

        public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, IDokanFileInfo info)
        {
            var (r, result) = Eval(impl.GetDriveInfo);
            // When drive info cannot be read, both free values and the total are reported as
            // long.MaxValue.
            freeBytesAvailable = totalNumberOfFreeBytes = r?.FreeBytes ?? long.MaxValue;
            totalNumberOfBytes = r?.TotalBytes ?? long.MaxValue;
            return tracer.Add(new Trace(info, nameof(GetDiskFreeSpace))
            {
                result     = result,
                parameters = $@"* free={freeBytesAvailable} total={totalNumberOfBytes}",
            });
        }

        public NtStatus GetFileInformation(string path, out FileInformation fileInfo, IDokanFileInfo info)
        {
            // On failure Eval yields the default FileInformation, so the logged size, times and
            // attributes come from that default.
            var (r, result) = Eval(() => ToFileInfo(impl.GetFileInformation(path)));
            fileInfo = r;
            var @params = $@"*size={fileInfo.Length} *created=[{fileInfo.CreationTime}] *changed=[{fileInfo.LastAccessTime}] *attributes=[{fileInfo.Attributes}]";
            // An identical repeat of the previous query, same path and same values, is logged at
            // Verbose instead of Trace to keep polling quieter.
            var level = lastFileInfoPath == path && lastFileInfoParams == @params
                ? Level.Verbose
                : Level.Trace;
            lastFileInfoPath = path;
            lastFileInfoParams = @params;


            return tracer.Add(new Trace(info, nameof(GetFileInformation))
            {
                path       = path,
                result     = result,
                parameters = @params,
                level      = level,
            });
        }

        /// <summary>
        /// Converts a drive entry and its size, as returned by the drive, into Dokan's
        /// FileInformation.
        /// </summary>
        private static FileInformation ToFileInfo((CloudMounter.Cloud.Entry entry, long size) r)
                => r.entry.ToFileInformation(r.size);

        public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity? security, AccessControlSections sections, IDokanFileInfo info)
        {
            // A new, empty security descriptor of the matching kind is returned for every path,
            // and nothing is read from the cloud.
            security = info.IsDirectory ? new DirectorySecurity() : new FileSecurity();
            return tracer.Add(new Trace(info, nameof(GetFileSecurity))
            {
                path       = fileName,
                level      = Level.Verbose,
            });
        }

        public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maxCompLen, IDokanFileInfo info)
        {
            volumeLabel = Label;
            // Reported as case-sensitive and case-preserving, with remote storage and Unicode
            // names.
            features =
                  FileSystemFeatures.CaseSensitiveSearch
                | FileSystemFeatures.CasePreservedNames
                | FileSystemFeatures.SupportsRemoteStorage
                | FileSystemFeatures.UnicodeOnDisk;
            fileSystemName = $"CloudMounter/{fsType}";
            // Maximum length of a single path component, in characters.
            maxCompLen = 255;

            // Only the first query is logged; the same values are returned on every call.
            if (!volumeInfoTraced)
            {
                tracer.Add(new Trace(info, nameof(GetVolumeInformation))
                {
                    level      = Level.Info,
                    parameters = $"* label={volumeLabel} features=[{features}] fileSystem={fileSystemName}",
                });
                volumeInfoTraced = true;
            }
            return NtStatus.Success;
        }

        public NtStatus LockFile(string fileName, long offset, long length, IDokanFileInfo info) =>
            LogLockFile(fileName, info, offset, length);

        public NtStatus MoveFile(string oldName, string newName, bool replace, IDokanFileInfo info)
            => tracer.Add(new Trace(info, nameof(MoveFile))
            {
                level      = Level.Debug,
                path       = oldName,
                result     = Eval(() => impl.MoveFile(oldName, newName, replace)),
                parameters = $"newName={newName} replace={replace}",
            });

        public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
            => FileIO(fileName, buffer, out bytesRead, offset, info, impl.ReadFile, nameof(ReadFile));

        /// <summary>
        /// Both allocation size and end of file go to the same drive call, so they set the file's
        /// length identically.
        /// </summary>
        public NtStatus SetAllocationSize(string fileName, long length, IDokanFileInfo info) => SetFileSize(fileName, info, length, nameof(SetAllocationSize));

        public NtStatus SetEndOfFile(string fileName, long length, IDokanFileInfo info) => SetFileSize(fileName, info, length, nameof(SetEndOfFile));

        private NtStatus SetFileSize(string fileName, IDokanFileInfo info, long length, [CallerMemberName] string member = "")
        {
            // Resizing requires an open file context; without one InvalidParameter is returned and
            // logged at Warn.
            if (info.Context is not OpenFileContext ctx)
                return tracer.Add(new Trace(info, NtStatus.InvalidParameter, member)
                {
                    path       = fileName,
                    level      = Level.Warn,
                    parameters = $"size={length} no open context",
                });

            var file = ctx.CachedFile;

            var result = Eval(() => impl.SetFileSize(fileName, length, file));
            return tracer.Add(new Trace(info, member)
            {
                path       = fileName,
                level      = Level.Debug,
                result     = result,
                parameters = $"size={length}",
            });
        }

        /// <summary>
        /// Attributes are not stored; the request is only traced.
        /// </summary>
        public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, IDokanFileInfo info)
            => tracer.Add(new Trace(info, nameof(SetFileAttributes))
            {
                path = fileName,
                parameters = $"attributes=[{attributes}]",
                level      = Level.Verbose,
            });

        public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, IDokanFileInfo info)
            => tracer.Add(new Trace(info, NtStatus.NotImplemented, nameof(SetFileSecurity))
            {
                path = fileName,
                parameters = $"sections=[{sections}]",
                level      = Level.Verbose,
            });

        /// <summary>
        /// Times are not applied to the file; the request is only traced with the three values.
        /// </summary>
        public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, IDokanFileInfo info)
            => tracer.Add(new Trace(info, nameof(SetFileTime))
            {
                path       = fileName,
                parameters = $"created={creationTime} lastAccess={lastAccessTime} lastWrite={lastWriteTime}",
            });

        public NtStatus UnlockFile(string fileName, long offset, long length, IDokanFileInfo info) =>
            LogLockFile(fileName, info, offset, length);

        /// <summary>
        /// The unmount event is set first, then the drive is told, then the completion task
        /// finishes; TaskCompletionSource.SetResult throws on a second call, which Eval turns into
        /// a failure status.
        /// </summary>
        public NtStatus Unmounted(IDokanFileInfo info) => ChangeMountState(info, () =>
        {
            mreUnmount.Set();
            impl.Unmounted();
            unmountCompletion.SetResult(true);
        });

        /// <summary>
        /// The mount task completes with the drive only after impl.Mounted has returned without
        /// throwing.
        /// </summary>
        public NtStatus Mounted(string mountPoint, IDokanFileInfo info) => ChangeMountState(info, () =>
        {
            impl.Mounted();
            mountCompletion.SetResult(impl);
        });

        public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, IDokanFileInfo info)
            => FileIO(fileName, buffer, out bytesWritten, offset, info, impl.WriteFile, nameof(WriteFile));

        // Utils

        private NtStatus LogLockFile(string fileName, IDokanFileInfo info, long offset, long length, [CallerMemberName] string method = "")
        {
            return tracer.Add(new Trace(info, method)
            {
                path       = fileName,
                result     = new Result<NtStatus>() { Status = NtStatus.NotImplemented },
                parameters = $"offset={offset} length={length}",
            });
        }

        /// <summary>
        /// Runs a mount-state change under Eval and logs it at Info under the calling callback's
        /// name.
        /// </summary>
        private NtStatus ChangeMountState(IDokanFileInfo info, Action action, [CallerMemberName] string method = "")
        {
            return tracer.Add(new Trace(info, method)
            {
                result     = Eval(action),
                level      = Level.Info,
            });
        }

        /// <summary>
        /// Common path for ReadFile and WriteFile: the drive function gets the name, buffer, offset
        /// and the context's cached file and returns the byte count.
        /// </summary>
        private NtStatus FileIO(string fileName, byte[] buffer, out int bytes, long offset, IDokanFileInfo info, Func<string, byte[], long, IFile, int> ioTask, [CallerMemberName] string method = "")
        {
            // The out value must be set before the early return below.
            bytes = 0;
            // Without an open file context, no I/O is attempted and zero bytes are reported with
            // InvalidParameter.
            if (info.Context is not OpenFileContext ctx)
                return tracer.Add(new Trace(info, NtStatus.InvalidParameter, method)
                {
                    path       = fileName,
                    parameters = $"offset={offset} no open context",
                    level      = Level.Warn,
                });

            var file = ctx.CachedFile;
            // A failed transfer yields the default count, so zero bytes are reported alongside the
            // mapped status.
            var (b, result) = Eval(() => ioTask(fileName, buffer, offset, file));
            bytes = b;
            return tracer.Add(new Trace(info, method)
            {
                path       = fileName,
                result     = result,
                parameters = $"offset={offset} bytes={bytes}",
                level      = Level.Debug,
            });
        }

        /// <summary>
        /// Maps an exception to the NtStatus returned to Dokan, then passes it to CheckAuthError.
        /// </summary>
        private Result<NtStatus> Failure(Exception e)
        {
            Result<NtStatus> ConvertException()
            {
                // Only one level of AggregateException is unwrapped. This local function reassigns
                // the captured parameter e, so CheckAuthError below sees the unwrapped exception.
                e = e is AggregateException ? e.InnerException! : e;
                // The first matching case wins. An HttpRequestException becomes ObjectNameNotFound
                // and is wrapped in a Network exception, which also reaches CheckAuthError through
                // e. AccessDenied keeps its inner exception, and anything unlisted becomes
                // InternalError.
                return e switch
                {
                    OpException.IOTimeout => new() { Status = NtStatus.Unsuccessful },
                    OpException.DirectoryNotEmpty => new() { Status = NtStatus.DirectoryNotEmpty },
                    OpException.FileExists => new() { Status = NtStatus.ObjectNameCollision },
#pragma warning disable CS0618
                    OpException.FileNotFound => new() { Status = NtStatus.ObjectNameNotFound },
#pragma warning restore CS0618
                    OpException.NotImplemented => new() { Status = NtStatus.NotImplemented },
                    OpException.PathNotFound => new() { Status = NtStatus.ObjectPathNotFound },
                    NotFound => new() { Status = NtStatus.ObjectNameNotFound, Exception = e },
                    HttpRequestException httpE => new() { Status = NtStatus.ObjectNameNotFound, Exception = e = new Network(httpE) },
                    OpException.AccessDenied => new() { Status = NtStatus.PrivilegeNotHeld, Exception = e },
                    Entry.IsReadonly => new() { Status = NtStatus.PrivilegeNotHeld, Exception = e },
                    Entry.MoveNotAllowed => new() { Status = NtStatus.AccessDenied, Exception = e },
                    MoveNotSupported => new() { Status = NtStatus.NotSameDevice, Exception = e },
                    AccessDenied dE => new() { Status = NtStatus.PrivilegeNotHeld, Exception = dE.InnerException },
                    _ => new() { Status = NtStatus.InternalError, Exception = e }
                };
            }
            // ConvertException has to run first because it replaces e, for example wrapping an
            // HttpRequestException in Network, and CheckAuthError then acts on that replacement.
            var result = ConvertException();
            CheckAuthError(e);
            return result;
        }

        /// <summary>
        /// Runs a void drive call: completion gives the Success result, and any exception goes
        /// through Failure.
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
        /// Runs a call that picks its own NtStatus, as CreateFile's branches do, and keeps that
        /// status unless an exception is thrown.
        /// </summary>
        private Result<NtStatus> Eval(Func<NtStatus> task)
        {
            try
            {
                return new Result<NtStatus>() { Status = task() };
            }
            catch (Exception e)
            {
                return Failure(e);
            }
        }

        /// <summary>
        /// Runs a call that returns a value and pairs it with the status.
        /// </summary>
        private (T? t, Result<NtStatus>) Eval<T>(Func<T> task)
        {
            try
            {
                return (task(), Result<NtStatus>.Success);
            }
            catch (Exception e)
            {
                // On failure the value is default, null for references and zeros for structs such
                // as FileInformation.
                return (default, Failure(e));
            }
        }

        /// <summary>
        /// Failures of type Auth or Network are stored in Exception and set the unmount event.
        /// </summary>
        private void CheckAuthError(Exception e)
        {
            if (e is Auth or Network)
            {
                Exception = e;
                mreUnmount.Set();
            }
        }
    }
}
