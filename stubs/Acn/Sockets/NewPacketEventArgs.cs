// Stands in for the Acn library's event arguments that carry one received packet and its source.
using System.Net;

namespace Acn.Sockets
{
    public class NewPacketEventArgs<TPacket> : EventArgs
    {
        public NewPacketEventArgs(IPEndPoint source, TPacket packet)
        {
            Source = source;
            Packet = packet;
        }

        public IPEndPoint Source { get; }

        public TPacket Packet { get; }
    }
}
