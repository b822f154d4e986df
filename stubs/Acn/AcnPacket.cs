// Stands in for the Acn library's ACN packet base and its serializer entry point (ANSI E1.17 root layer framing).
using Acn.IO;

namespace Acn
{
    /// <summary>
    /// A packet of the ACN family (here: the E1.31 data and sync packets), written through <see cref="WritePacket"/>.
    /// </summary>
    public abstract class AcnPacket
    {
        /// <summary>Writes the whole packet, preamble to last property value, in network byte order.</summary>
        public static void WritePacket(AcnPacket packet, AcnBinaryWriter data)
        {
            if (packet == null) throw new ArgumentNullException(nameof(packet));
            packet.WriteData(data);
            data.Flush();
        }

        protected abstract void WriteData(AcnBinaryWriter data);
    }
}
