using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using ELM.Model.Artnet;
using Xunit;

namespace ELM.Tests.Protocols
{
    /// <summary>
    /// The Art-Net server's socket on 127.0.0.1. Its constructor needs the Windows Forms timer, which does
    /// not load here, so the server is built without it and its socket set up directly.
    /// </summary>
    public class ArtnetServerSocketTests
    {
        [Fact]
        public void StoppingFreesTheBoundPortOfTheUnconnectedSocket()
        {
            var server = (ArtnetServer)RuntimeHelpers.GetUninitializedObject(typeof(ArtnetServer));
            var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
            typeof(ArtnetServer).GetField("m_lockObject", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(server, new object());
            typeof(ArtnetServer).GetField("m_socket", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(server, socket);

            typeof(ArtnetServer).GetMethod("closeSocket", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(server, null);

            // The port can be bound again only once the server's socket is closed.
            using var again = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }
    }
}
