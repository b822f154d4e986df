namespace ELM.Model.Output
{
    using ELM.Model.Output.Transport;

    public interface OutputServer
    {
        int FirstUniverseDisplayOffset { get; }
        int FirstOutputUniverseOffset { get; }
        /// <summary>Default IP for new SACN destinations.</summary>
        string DefaultOutputIP { get; }
        /// <summary>
        /// Status describes the output subsystem. retryOnErrors asks it to try again after
        /// failures.
        /// </summary>
        SubsystemStatus Status { get; }
        void retryOnErrors();

        /// <summary>
        /// route is passed by ref so it can be filled in place. The bool result tells whether a
        /// route was found.
        /// </summary>
        internal bool tryGetRoute(OutputManager.UniverseOutputConfig config, ref OutputRoute route);
        /// <summary>
        /// The returned int is the number of bytes written into packet. Pass it as length to
        /// sendPacket, so only that prefix of the buffer is sent.
        /// </summary>
        internal int buildPacket(OutputManager.UniverseOutputConfig config, UniverseBuffer buffer, byte[] packet);
        internal void sendPacket(OutputManager.UniverseOutputConfig config, byte[] packet, int length);
        internal ISyncSource SyncSource { get; }
    }
}
