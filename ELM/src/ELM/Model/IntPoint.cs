/*
 * Pair of 16-bit coordinates compared by value; 65535 is reserved as the undefined-coordinate
 * marker.
 */
namespace ELM.Model
{
    public struct IntPoint
    {
        public const ushort UNDEFINED_COORD = 65535;

        public ushort X, Y;

        public IntPoint(ushort x, ushort y) { X = x; Y = y; }

        public bool Equals(IntPoint other) => X == other.X && Y == other.Y;

        public override bool Equals(object? obj) => obj is IntPoint && Equals((IntPoint)obj);

        /// <summary>
        /// Sums both halves, so (1,2) and (2,1) share a hash; Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() => X.GetHashCode() + Y.GetHashCode();
    }
}
