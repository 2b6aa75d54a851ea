using log4net;
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Mounter
{
    /// <summary>
    /// Answers the shell extension on its pipe: each connection brings one UTF-16 request
    /// "verb path". "menu" is answered with the context menu text, every other verb with one
    /// byte, 0 when the request has no path or its handling fails.
    /// </summary>
    public sealed class PipeServer : IDisposable
    {
        private const string MenuVerb = "menu";
        private static readonly ILog logger = LogManager.GetLogger(typeof(PipeServer));
        private readonly string pipeName;
        private readonly Func<string, Task<string>> getContextMenu;
        private readonly Func<string, string, Task<byte>> handleVerb;
        private readonly CancellationTokenSource cancellation = new();

        public PipeServer(string pipeName, Func<string, Task<string>> getContextMenu, Func<string, string, Task<byte>> handleVerb)
        {
            this.pipeName = pipeName;
            this.getContextMenu = getContextMenu;
            this.handleVerb = handleVerb;
        }

        public void Start() => Task.Run(() => ServeAsync(cancellation.Token));

        /// <summary>
        /// The next pipe waits before the last one is answered, so that a client never finds none.
        /// </summary>
        private async Task ServeAsync(CancellationToken cancellationToken)
        {
            var pipe = NewPipe();
            try
            {
                while (true)
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    var next = NewPipe();
                    _ = AnswerAsync(pipe, cancellationToken);
                    pipe = next;
                }
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
            }
        }

        private NamedPipeServerStream NewPipe() => new(pipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
        {
            using (pipe)
            {
                try
                {
                    var buffer = new byte[4096];
                    var count = await pipe.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    var reply = await ReplyAsync(Encoding.Unicode.GetString(buffer, 0, count)).ConfigureAwait(false);
                    await pipe.WriteAsync(reply, 0, reply.Length, cancellationToken).ConfigureAwait(false);
                    // On Windows the pipe stays open until the client has read the reply.
                    if (OperatingSystem.IsWindows())
                        pipe.WaitForPipeDrain();
                }
                catch (Exception e)
                {
                    logger.Error("pipe request failed", e);
                }
            }
        }

        private async Task<byte[]> ReplyAsync(string request)
        {
            var space = request.IndexOf(' ');
            var verb = space < 0 ? request : request.Substring(0, space);
            var path = space < 0 ? "" : request.Substring(space + 1);
            if (verb == MenuVerb)
                return Encoding.Unicode.GetBytes(path == "" ? "" : await getContextMenu(path).ConfigureAwait(false));
            try
            {
                return [path == "" ? (byte)0 : await handleVerb(verb, path).ConfigureAwait(false)];
            }
            catch (Exception e)
            {
                logger.Error($"verb '{verb}' failed", e);
                return [0];
            }
        }

        public void Dispose() => cancellation.Cancel();
    }
}
