// Stands in for OSC.NET's packet base: OSC 1.0 decoding of messages and bundles from a datagram.
using System.Buffers.Binary;
using System.Text;

namespace OSC.NET
{
    /// <summary>
    /// An OSC packet: a message (address and arguments) or a bundle (time tag and elements).
    /// </summary>
    public abstract class OSCPacket
    {
        protected OSCPacket(string address)
        {
            Address = address;
        }

        /// <summary>The address pattern of a message, "#bundle" for a bundle.</summary>
        public string Address { get; }

        /// <summary>The arguments of a message, the elements (OSCPacket) of a bundle.</summary>
        public List<object> Values { get; } = new List<object>();

        public abstract bool IsBundle();

        /// <summary>
        /// Decodes one datagram; throws <see cref="FormatException"/> when it is not a well formed OSC packet.
        /// </summary>
        public static OSCPacket Unpack(byte[] data, int length)
        {
            int offset = 0;
            OSCPacket packet = Unpack(data, ref offset, Math.Min(length, data.Length));
            return packet;
        }

        private static OSCPacket Unpack(byte[] data, ref int offset, int end)
        {
            if (end - offset < 4 || (end - offset) % 4 != 0) throw new FormatException("An OSC packet is a non-empty multiple of 4 bytes.");
            if (data[offset] == (byte)'#') return unpackBundle(data, ref offset, end);
            if (data[offset] == (byte)'/') return unpackMessage(data, ref offset, end);
            throw new FormatException("An OSC packet starts with '/' or \"#bundle\".");
        }

        private static OSCBundle unpackBundle(byte[] data, ref int offset, int end)
        {
            if (readString(data, ref offset, end) != "#bundle") throw new FormatException("Bad OSC bundle tag.");
            OSCBundle bundle = new OSCBundle(readInt64(data, ref offset, end));
            while (offset < end)
            {
                int size = readInt32(data, ref offset, end);
                if (size < 0 || size > end - offset) throw new FormatException("OSC bundle element overruns the bundle.");
                int elementEnd = offset + size;
                bundle.Values.Add(Unpack(data, ref offset, elementEnd));
                offset = elementEnd;
            }
            return bundle;
        }

        private static OSCMessage unpackMessage(byte[] data, ref int offset, int end)
        {
            OSCMessage message = new OSCMessage(readString(data, ref offset, end));
            // A message without a type tag string (allowed by older senders) has no arguments.
            if (offset >= end) return message;
            string tags = readString(data, ref offset, end);
            if (tags.Length == 0 || tags[0] != ',') throw new FormatException("OSC type tag string must start with ','.");
            for (int i = 1; i < tags.Length; i++)
            {
                switch (tags[i])
                {
                    case 'i': message.Append(readInt32(data, ref offset, end)); break;
                    case 'f': message.Append(BitConverter.Int32BitsToSingle(readInt32(data, ref offset, end))); break;
                    case 's': case 'S': message.Append(readString(data, ref offset, end)); break;
                    case 'b': message.Append(readBlob(data, ref offset, end)); break;
                    case 'h': message.Append(readInt64(data, ref offset, end)); break;
                    // Time tags, colours, MIDI messages and Infinitum are arguments but no numbers.
                    case 't': message.Values.Add(readInt64(data, ref offset, end)); break;
                    case 'd': message.Append(BitConverter.Int64BitsToDouble(readInt64(data, ref offset, end))); break;
                    case 'c': message.Append((char)readInt32(data, ref offset, end)); break;
                    case 'r': case 'm': message.Values.Add(readInt32(data, ref offset, end)); break;
                    case 'T': message.Append(true); break;
                    case 'F': message.Append(false); break;
                    case 'N': message.Append(null); break;
                    case 'I': message.Values.Add(double.PositiveInfinity); break;
                    // Array brackets carry no data; their contents follow as plain arguments.
                    case '[': case ']': break;
                    default: throw new FormatException("Unknown OSC type tag '" + tags[i] + "'.");
                }
            }
            return message;
        }

        private static string readString(byte[] data, ref int offset, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, offset, end - offset);
            if (zero < 0) throw new FormatException("Unterminated OSC string.");
            string s = Encoding.ASCII.GetString(data, offset, zero - offset);
            offset = pad(zero + 1);
            if (offset > end) throw new FormatException("OSC string padding overruns the packet.");
            return s;
        }

        private static byte[] readBlob(byte[] data, ref int offset, int end)
        {
            int size = readInt32(data, ref offset, end);
            if (size < 0 || offset + size > end) throw new FormatException("OSC blob overruns the packet.");
            byte[] blob = data.AsSpan(offset, size).ToArray();
            offset = pad(offset + size);
            return blob;
        }

        private static int readInt32(byte[] data, ref int offset, int end)
        {
            if (end - offset < 4) throw new FormatException("OSC argument overruns the packet.");
            int v = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset));
            offset += 4;
            return v;
        }

        private static long readInt64(byte[] data, ref int offset, int end)
        {
            if (end - offset < 8) throw new FormatException("OSC argument overruns the packet.");
            long v = BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(offset));
            offset += 8;
            return v;
        }

        private static int pad(int n) => (n + 3) & ~3;
    }

    /// <summary>An OSC bundle: elements to apply together at the time tag.</summary>
    public class OSCBundle : OSCPacket
    {
        public OSCBundle(long timeTag) : base("#bundle")
        {
            TimeTag = timeTag;
        }

        /// <summary>NTP format; 1 means "immediately".</summary>
        public long TimeTag { get; }

        public override bool IsBundle() => true;
    }
}
