using System.Net;
using Acn.Rdm;

namespace ELM.Model.Devices
{
    /// <summary>
    /// A device's answer to a request, with the gateway it came through.
    /// </summary>
    public sealed class RdmResponse
    {
        /// <summary>
        /// The gateway address is kept because the same device may be reached through more than one
        /// gateway.
        /// </summary>
        public RdmResponse(RdmUid uid, RdmParameters pid, RdmPacket packet, IPEndPoint from)
        {
            Uid = uid;
            Pid = pid;
            Packet = packet;
            From = from;
        }

        public RdmUid Uid { get; }

        public RdmParameters Pid { get; }

        public RdmPacket Packet { get; }

        public IPEndPoint From { get; }
    }
}
