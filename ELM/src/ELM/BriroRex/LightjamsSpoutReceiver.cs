namespace BriroRex
{
    /// <summary>
    /// The Spout receiver COM object's interface, as SpoutMediaSource calls it. The object is made
    /// from its CLSID; where that class is not registered, creation fails and the source has no
    /// receiver.
    /// </summary>
    public interface LightjamsSpoutReceiver
    {
        /// <summary>
        /// Connects to the named sender (an empty name picks one) and returns the name connected to.
        /// </summary>
        string Connect(string senderName, out int width, out int height);

        void Disconnect();

        int NbSenders();

        void GetSenderInfo(int index, out string name, out int width, out int height);

        /// <summary>
        /// Address of the last received frame's pixels, valid until UnmapImageBufferPtr.
        /// </summary>
        void MapImageBufferPtr(out long buffer);

        void UnmapImageBufferPtr();

        /// <summary>
        /// Starts receiving the next frame into the image buffer in the given byte order.
        /// </summary>
        void ReceiveImageBufferAsync(EPixelFormat format);
    }
}
