namespace ELM.Model.KiNet
{
    /// <summary>
    /// KiNet version 1 output for older power supplies: one DMXOUT packet per universe, on the same
    /// socket handling as the PortOut server, and no sync packet.
    /// </summary>
    public class KiNetV1Server : KiNetServer
    {
        /// <summary>
        /// The 21 bytes before the 512 channels: magic, version 1, DMXOUT, sequence, port, flags,
        /// timer, universe and start code.
        /// </summary>
        private const int DMXOUT_HEADER_SIZE = 21;
        private const int DMXOUT_PORT_OFFSET = 12;
        private const ushort OPCODE_DMXOUT = 0x0101;

        public override byte[] generateOutputHeader()
        {
            byte[] header = new byte[DMXOUT_HEADER_SIZE];
            fillHeader(header, OPCODE_DMXOUT);
            // Sequence, port, flags and timer stay 0. The universe is the wildcard, so the supply takes
            // the packet whatever universe it is set to.
            header[16] = 0xFF;
            header[17] = 0xFF;
            header[18] = 0xFF;
            header[19] = 0xFF;
            // The start code (20) stays 0.
            return header;
        }

        protected override int PortOffset
        {
            get { return DMXOUT_PORT_OFFSET; }
        }

        protected override bool SendsSync
        {
            get { return false; }
        }
    }
}
