using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using ELM.Model;
using ELM.Model.KiNet;
using Xunit;

namespace ELM.Tests.Protocols
{
    /// <summary>
    /// The KiNet server's socket on 127.0.0.1. Its constructor and stop need the Windows Forms timer,
    /// which does not load here, so the server is built without them and its socket set up directly.
    /// </summary>
    public class KiNetServerTests
    {
        private static KiNetServer serverOn(string ip)
        {
            var server = (KiNetServer)RuntimeHelpers.GetUninitializedObject(typeof(KiNetServer));
            setField(server, "m_lockObject", new object());
            setField(server, "m_status", new SubsystemStatus());
            setField(server, "m_networkAdapter", new NetworkAdapter { ip = ip });
            return server;
        }

        private static void setField(KiNetServer server, string name, object value)
        {
            typeof(KiNetServer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(server, value);
        }

        [Fact]
        public void ASocketThatCannotBindOnABusyPortIsClosedAndTheErrorShown()
        {
            // Another program holds the KiNet port on this address without sharing it.
            using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6038));
            KiNetServer server = serverOn("127.0.0.1");

            object started = typeof(KiNetServer).GetMethod("initSocket", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(server, null);

            Assert.False((bool)started);
            Assert.Null(typeof(KiNetServer).GetField("m_socket", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server));
            Assert.True(server.Status.HasErrors);
        }
    }
}
