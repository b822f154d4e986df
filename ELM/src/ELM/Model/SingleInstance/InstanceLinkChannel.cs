using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows;
using ELM.Model.Diagnostics;
using ELM.Model.PixelDesigner;

namespace ELM.Model.SingleInstance;

/// <summary>
/// Forwards <c>elm://import</c> links from a second instance to the instance that already
/// runs, over a named pipe that only the current user can open.
/// </summary>
public sealed class InstanceLinkChannel : IDisposable
{
    public static readonly TimeSpan ClientTimeout = TimeSpan.FromSeconds(5);
    private const int MaxMessageBytes = 2048; // far above any legal link, rejects garbage early

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private const int ASFW_ANY = -1;

    private const byte Accepted = 1;
    private const byte Rejected = 0;

    private readonly string m_pipeName;
    private readonly Action<ElmImportLink> m_onLink;
    private readonly CancellationTokenSource m_stop = new();
    private Task? m_loop;

    private InstanceLinkChannel(string pipeName, Action<ElmImportLink> onLink)
    {
        m_pipeName = pipeName;
        m_onLink = onLink;
    }

    /// <summary>
    /// The preview and stable builds, and each Windows user, get separate pipe names, so one build
    /// never forwards links to the other.
    /// </summary>
    public static string DefaultPipeName =>
        $"ELM.Link.v1.{(Constants.IS_PREVIEW ? "preview" : "stable")}"
      + $".{System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "nouser"}";

    /// <summary>
    /// Starts listening on <paramref name="pipeName"/>; every accepted link is passed to
    /// <paramref name="onLink"/>.
    /// </summary>
    public static InstanceLinkChannel Listen(string pipeName, Action<ElmImportLink> onLink)
    {
        ArgumentNullException.ThrowIfNull(onLink);

        var channel = new InstanceLinkChannel(pipeName, onLink);

        // The first server is created here, on the calling thread, so an IOException from an owned
        // or busy pipe name reaches the caller instead of the background loop.
        var first = channel.CreateServer();
        channel.m_loop = Task.Run(() => channel.ServeAsync(first));

        return channel;
    }

    /// <summary>
    /// True only when the first instance explicitly accepted <paramref name="link"/>.
    /// </summary>
    public static bool TrySend(string pipeName, ElmImportLink link)
    {
        ArgumentNullException.ThrowIfNull(link);

        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.CurrentUserOnly
            );

            client.Connect((int)ClientTimeout.TotalMilliseconds);
            // Message mode on the client matches the server's transmission mode, which the server
            // relies on to detect a complete link through IsMessageComplete.
            client.ReadMode = PipeTransmissionMode.Message;

            //Lets the first instance bring its window to the foreground.
            AllowSetForegroundWindow(ASFW_ANY);

            var message = Encoding.UTF8.GetBytes(link.ToUri());
            client.Write(message, 0, message.Length);
            client.Flush();

            var ack = new byte[1];
            var read = client.ReadAsync(ack, 0, 1);
            // Succeeds only when exactly one byte arrives within ClientTimeout and it equals
            // Accepted; a timeout, a closed pipe or a Rejected byte all return false.
            return read.Wait(ClientTimeout) && read.Result == 1 && ack[0] == Accepted;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
                                    or UnauthorizedAccessException or AggregateException)
        {
            //The pipe is closed, a foreign process owns this pipe name, or the remote
            //is too slow.
            return false;
        }
    }

    private NamedPipeServerStream CreateServer() =>
        new(
            m_pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            transmissionMode: PipeTransmissionMode.Message,
            options: PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
            inBufferSize: MaxMessageBytes,
            outBufferSize: 16
        );

    private async Task ServeAsync(NamedPipeServerStream server)
    {
        while (!m_stop.IsCancellationRequested)
        {
            try
            {
                //Single-use server instance so a half-read message or a second queued client
                //can never leak into the next one.
                using (server)
                {
                    await server.WaitForConnectionAsync(m_stop.Token).ConfigureAwait(false);

                    var raw = await ReadMessageAsync(server, m_stop.Token).ConfigureAwait(false);
                    ElmImportLink? link = null;
                    // A null raw (peer disconnected early or sent too much) is rejected without
                    // parsing, and the client still receives the Rejected byte.
                    var accepted = raw is not null && ElmImportLink.TryParse(raw, out link, out _);

                    await server
                        .WriteAsync(new[] { accepted ? Accepted : Rejected }, 0, 1, m_stop.Token)
                        .ConfigureAwait(false);

                    if (accepted)
                    {
                        Log.Info($"Instance link received: {link}");
                        // Runs on the listener's thread pool task, not the UI thread, and only
                        // after the ack is written, so the sending instance is not kept waiting
                        // while the link is handled.
                        m_onLink(link!);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                //A client gave up or the stream broke mid-message. The pipe is recreated
                //below, so the channel keeps serving.
            }

            // Stops here without creating another pipe once Dispose has cancelled during a
            // connection.
            if (m_stop.IsCancellationRequested) break;

            try
            {
                // A fresh server is needed for each client because the previous one was disposed
                // by the using block; with one allowed instance, the name is free again once it
                // closes.
                server = CreateServer();
            }
            catch (IOException ex)
            {
                Log.Error("Instance link channel stopped: could not re-create its pipe.", ex);
                break;
            }
        }
    }

    private static async Task<string?> ReadMessageAsync(NamedPipeServerStream server, CancellationToken cancellation)
    {
        var buffer = new byte[MaxMessageBytes];
        var filled = 0;

        while (true)
        {
            var read = await server.ReadAsync(buffer, filled, buffer.Length - filled, cancellation).ConfigureAwait(false);
            if (read == 0) break; //Peer disconnected before sending a complete message.

            filled += read;
            // A buffer filled with the message still incomplete means the sender wrote more than
            // MaxMessageBytes, so the read stops and the message counts as rejected.
            if (filled == buffer.Length && !server.IsMessageComplete) return null; //Oversized garbage from a foreign peer.
            if (server.IsMessageComplete) break;
        }

        return Encoding.UTF8.GetString(buffer, 0, filled);
    }

    public void Dispose()
    {
        m_stop.Cancel();
        // The wait is bounded so that a listener stuck inside m_onLink cannot block shutdown
        // indefinitely.
        try { m_loop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        m_stop.Dispose();
    }
}
