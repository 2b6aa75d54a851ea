using System;
using CloudMounter.Cloud;
using log4net;
using log4net.Core;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// Handle kept in the driver's file info; the id tells one open from another.
    /// </summary>
    public interface IContextHandle
    {
        long Id { get; }
    }

    public interface IFileOpenHandle : IContextHandle, IComparable { }

    public interface IFileInfo
    {
        object Context { get; set; }
        string ToLogString();
    }

    /// <summary>
    /// One call of the driver: its status is the result's, or the one given when there is none.
    /// </summary>
    public class Trace<T>
    {
        public readonly IFileInfo info;
        public readonly T status;
        public readonly string method;
        public string? path;
        public Result<T>? result;
        public Level level = Level.Debug;
        public string? parameters;

        public Trace(IFileInfo info, T status, string method)
        {
            this.info = info;
            this.status = status;
            this.method = method;
        }

        public Trace(IFileInfo info, string method) : this(info, default!, method) { }

        public T Status => result != null ? result.Status : status;
    }

    public sealed class Tracer(ILog log)
    {
        public T Add<T>(Trace<T> trace)
        {
            log.Logger.Log(typeof(Tracer), trace.level,
                $"{trace.method} {trace.info.ToLogString()} {trace.path} {trace.parameters} -> {trace.Status}",
                trace.result?.Exception);
            return trace.Status;
        }
    }
}
