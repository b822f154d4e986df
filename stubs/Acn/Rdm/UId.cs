// Stands in for the Acn library's RDM unique identifier (ANSI E1.20: 16 bit manufacturer ID, 32 bit device ID).
using System.Buffers.Binary;

namespace Acn.Rdm
{
    /// <summary>
    /// A 48 bit RDM UID, sent manufacturer ID first, both parts high byte first.
    /// </summary>
    public class UId : IEquatable<UId>
    {
        public UId(ushort manufacturerId, uint deviceId)
        {
            ManufacturerId = manufacturerId;
            DeviceId = deviceId;
        }

        public ushort ManufacturerId { get; }

        public uint DeviceId { get; }

        internal static UId Read(ReadOnlySpan<byte> data)
        {
            return new UId(BinaryPrimitives.ReadUInt16BigEndian(data), BinaryPrimitives.ReadUInt32BigEndian(data.Slice(2)));
        }

        internal void Write(Span<byte> data)
        {
            BinaryPrimitives.WriteUInt16BigEndian(data, ManufacturerId);
            BinaryPrimitives.WriteUInt32BigEndian(data.Slice(2), DeviceId);
        }

        public bool Equals(UId other) => other != null && other.ManufacturerId == ManufacturerId && other.DeviceId == DeviceId;

        public override bool Equals(object obj) => Equals(obj as UId);

        public override int GetHashCode() => HashCode.Combine(ManufacturerId, DeviceId);

        public override string ToString() => ManufacturerId.ToString("X4") + ":" + DeviceId.ToString("X8");
    }
}
