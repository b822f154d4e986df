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

        public override byte[] generateOutputHeader()
        {
            byte[] header = new byte[DMXOUT_HEADER_SIZE];
            header[0] = 0x04;
            header[1] = 0x01;
            header[2] = 0xDC;
            header[3] = 0x4A;
            // Version 1 and the DMXOUT type 0x0101, both low byte first like the PortOut header.
            header[4] = 0x01;
            header[5] = 0x00;
            header[6] = 0x01;
            header[7] = 0x01;
            // Sequence (8..11), port, flags and timer stay 0. The universe is the wildcard, so the
            // supply takes the packet whatever universe it is set to.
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
