using System;
using System.Net;
using System.Net.Sockets;

namespace ELM.Model.Output.Transport;

/// <summary>
/// Sends the lanes' datagrams through one UDP socket, to addresses already serialised once per route.
/// </summary>
internal sealed class SocketDatagramSender : IDatagramSender
{
    private readonly Socket m_socket;

    public SocketDatagramSender(Socket socket)
    {
        m_socket = socket ?? throw new ArgumentNullException(nameof(socket));
    }

    public void Send(byte[] datagram, int length, SocketAddress destination)
    {
        m_socket.SendTo(datagram.AsSpan(0, length), SocketFlags.None, destination);
    }

    /// <summary>
    /// True when the send failed because its socket was closed under it (the server restarted on another
    /// card), which is no network fault to count.
    /// </summary>
    public static bool IsRetiredSocket(Exception e)
    {
        if (e is ObjectDisposedException)
            return true;
        return e is SocketException se
            && (se.SocketErrorCode == SocketError.OperationAborted || se.SocketErrorCode == SocketError.Interrupted
                || se.SocketErrorCode == SocketError.NotSocket || se.SocketErrorCode == SocketError.Shutdown);
    }
}
