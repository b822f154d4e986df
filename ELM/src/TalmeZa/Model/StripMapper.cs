/*
 * Converts a fixture's LED positions to integer pixel coordinates paired with their DMX addresses.
 * Positions outside the 0..maxX by 0..maxY grid are replaced by a marker point, and a flag records
 * that this happened. The fixture's UpdateVersion is read before the addresses and points are
 * fetched, and it is stored with the result.
 */
using System;
using System.Windows;

namespace TalmeZa.Model {
    public class StripMapper {

        public MappedString map(StripFixture fixture, int maxX, int maxY)
        {
            DMXAddress[] addresses;
            Point[] points;
            var thisFixtureVersion = fixture.UpdateVersion;
            fixture.getDMXAddressesAndPoints(out addresses, out points);
            var intPoints = new IntPoint[points.Length];
            if (points.Length != addresses.Length)
                throw new Exception("Different number of addresses and points. The fixture may be partially loaded.");
            int index = 0;
            var nonVisiblePoint = new IntPoint(0xFFFF,0xFFFF);
            bool isOutOfBound = false;
            foreach (Point p in points)
            {
                // Adds 0.5 and then truncates toward zero, so 3.5 becomes 4 and 3.4 becomes 3.
                // However, -0.7 also becomes 0 and counts as inside the grid.
                int x = (int)(p.X + 0.5);
                int y = (int)(p.Y + 0.5);
                if (x >= 0 && x <= maxX && y >= 0 && y <= maxY)
                    intPoints[index] = new IntPoint((UInt16)x, (UInt16)y);
                else {
                    intPoints[index] = nonVisiblePoint;
                    isOutOfBound = true;
                }
                ++index;
            }

            return new MappedString(thisFixtureVersion, fixture, intPoints, addresses,isOutOfBound);
        }
    }
}
