/*
 * Rounds a strip fixture's floating pixel positions to integer canvas points. Each point stays
 * paired by index with its DMX address, and the result is wrapped with the fixture's update
 * version in a MappedString.
 */
using System.Collections.Concurrent;
using System;
using ELM.Model;
using System.Windows;

namespace ELM.Model
{
    public class StripMapper 
    {
        public MappedString map(StripFixture fixture, int maxX, int maxY)
        {
            // The version is read before the addresses and points are fetched, so the MappedString
            // carries the version that was current when the data was taken.
            uint updateVersion = fixture.UpdateVersion;
            fixture.getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] points);
            IntPoint[] intPoints = new IntPoint[points.Length];
            if (points.Length != addresses.Length)
            {
                throw new Exception("An error occurred mapping a string");
            }

            int i = 0;
            // A point off the canvas becomes this shared marker and sets the skipped flag instead
            // of being dropped, so points and addresses keep the same length and order.
            IntPoint offCanvasPoint = new IntPoint(ushort.MaxValue, ushort.MaxValue);
            bool skipped = false;
            foreach (Point p in points)
            {
                int x = (int)(p.X + 0.5);
                int y = (int)(p.Y + 0.5);
                // The range test uses the raw coordinate because truncation goes toward zero: -0.7
                // gives (int)(-0.2) = 0 and must be rejected, while -0.4 gives 0 and is kept.
                // Adding 0.5 then truncating rounds 3.5 up to 4.
                if (p.X > -0.5 && x <= maxX && p.Y > -0.5 && y <= maxY)
                {
                    intPoints[i] = new IntPoint((ushort)x, (ushort)y);
                }
                else
                {
                    intPoints[i] = offCanvasPoint;
                    skipped = true;
                }
                i++;
            }

            return new MappedString(updateVersion, fixture, intPoints, addresses, skipped);

        }
    }
}
