// Stands in for the Acn library's holder of one received Art-Net datagram.
namespace Acn.ArtNet.IO
{
    /// <summary>
    /// A received datagram: the buffer and how many of its bytes were received.
    /// </summary>
    public class ArtNetRecieveData
    {
        public byte[] buffer;

        public int DataLength;
    }
}
