/*
 * Creates a batch of LED strip fixtures on a stage from the new-strip dialog settings and lays
 * them out evenly over a rectangle. execute first picks a start position and spacing from the
 * strip count and direction. It then builds each strip's points: an 8-point circle for loops,
 * otherwise two end points, with a midpoint added for curves. Each new strip is patched right
 * after the previous one's last DMX address, and the whole set is then mirrored about its common
 * center to match the chosen start corner. undo and redo remove and re-add the same fixture
 * objects; on failure, every strip added so far is removed before the error is rethrown.
 */
#region
using TalmeZa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static TalmeZa.Model.StripGeometry;
#endregion

namespace TalmeZa.Command.Stage
{
    using ViewModel = TalmeZa.View.Stage.NewStripDialog.ViewModel;

    public class AddFixturesCommand : Command
    {
        private TalmeZa.Model.Stage m_stage;
        /// <summary>
        /// Holds the fixtures created by the latest execute; undo, redo and the Fixtures property
        /// all work on this list.
        /// </summary>
        private List<StripFixture> m_fixtures;
        private ViewModel m_newConfig;
        /// <summary>
        /// execute replaces this rectangle for several strips and narrows it in place for a single
        /// strip, so it holds the final layout area afterwards.
        /// </summary>
        private Rect m_viewRect;

        public AddFixturesCommand(TalmeZa.Model.Stage stage, ViewModel newConfig, Rect viewRect)
        {
            m_stage = stage;
            m_newConfig = newConfig;
            m_viewRect = viewRect;
        }

        public bool execute()
        {
            // Starting from a fresh list keeps undo limited to the fixtures created by this run.
            m_fixtures = new List<StripFixture>();

            double x, y;
            // The steps default to 1 and change only in the multi-strip branches below; with a
            // single strip the loop runs once, so the step is never used.
            double dx = 1;
            double dy = 1;
            ViewModel.ECreationOrderStart origin = m_newConfig.CreationOrderStart;
            ViewModel.ECreationOrderDirection direction = m_newConfig.CreationOrderDirection;
            bool snake = m_newConfig.CreationOrderSnake;
            // Subtracted from the dialog's universe to make the patch zero-based, e.g. universe 1
            // with a minimum of 1 becomes universe 0.
            int universeBase = m_newConfig.MinStartUniverse;

            if (m_newConfig.NbStrips > 1)
            {
                // With several strips the layout spans the whole stage and ignores the passed view
                // rectangle.
                m_viewRect = new Rect(0, 0, m_stage.Width, m_stage.Height);
            }

            if (m_newConfig.NbLeds == 1)
            {
                // A one-LED strip has no length to run along, so the direction is swapped: e.g.
                // horizontal becomes vertical, which steps x between strips and centers y. Snaking
                // is turned off because there is no run to reverse.
                direction = mapCreationOrderForOneLEDOnly(direction);
                snake = false;
            }

            if (direction == ViewModel.ECreationOrderDirection.horizontal)
            {
                if (m_newConfig.NbStrips > 1)
                {
                    y = m_viewRect.Y;
                    // The minus 1 keeps the last strip inside the rectangle, e.g. Y=0, height 101,
                    // 3 strips gives dy=50 and rows at 0, 50 and 100 (Bottom-1).
                    dy = (m_viewRect.Height - 1) / (m_newConfig.NbStrips - 1);
                }
                else
                {
                    // A lone strip is centered vertically and keeps a 5% margin on each side, e.g.
                    // X=0, width 200 becomes X=10, width 180.
                    y = m_viewRect.Y + m_viewRect.Height / 2;
                    m_viewRect.X = (m_viewRect.Width * 0.05) + m_viewRect.X;
                    m_viewRect.Width *= 0.9;
                }
                // Multi-LED strips start at the left edge; single-LED strips sit at the horizontal
                // center.
                x = m_newConfig.NbLeds > 1 ? m_viewRect.X : m_viewRect.X + m_viewRect.Width / 2;
            }
            else
            {
                if (m_newConfig.NbStrips > 1)
                {
                    x = m_viewRect.X;
                    dx = (m_viewRect.Width - 1) / (m_newConfig.NbStrips - 1);
                }
                else
                {
                    x = m_viewRect.X + m_viewRect.Width / 2;
                    m_viewRect.Y = (m_viewRect.Height * 0.05) + m_viewRect.Y;
                    m_viewRect.Height *= 0.9;
                }
                // Vertical strips start at Bottom-1 and run up to Top, so the unflipped layout
                // begins at the bottom-left.
                y = m_newConfig.NbLeds > 1 ? m_viewRect.Bottom - 1 : m_viewRect.Y + m_viewRect.Height / 2;
            }

            // The dialog's 1-based address becomes 0-based, and breakUniverseAfter is non-zero
            // only in per-LED break mode. The loop below rewrites startAddress and startUniverse
            // after each strip.
            DMXPatcher.Config patchConfig = new DMXPatcher.Config()
            {
                startAddress = m_newConfig.DMXStartAddress - 1,
                startUniverse = m_newConfig.DMXStartUniverse - universeBase,
                ledType = m_newConfig.LEDType,
                nbLeds = m_newConfig.NbLeds,
                breakUniverseAfter = m_newConfig.DMXBreakUniverseMode == ViewModel.EDMXBreakUniverseMode.LEDs ? m_newConfig.DMXBreakUniverseAfter : 0
            };

            // Declared outside the try so the catch can report which strip failed, numbered from
            // 1.
            int stripNumber = 0;

            try
            {
                for (stripNumber = 0; stripNumber < m_newConfig.NbStrips; stripNumber++)
                {
                    List<Point> points = new List<Point>();

                    if (m_newConfig.StripType == StripGeometry.EStripType.loop)
                    {
                        Rect bounds = new Rect(m_viewRect.X, m_viewRect.Y, m_viewRect.Width, m_viewRect.Height);

                        // Loops are nested inward, each inset by maxOffset more than the previous
                        // one, e.g. a 200x100 rectangle with 5 strips gives maxOffset 10, so strip
                        // 2 is inset by 20 per side to 160x60.
                        double maxOffset = Math.Min(m_viewRect.Width, m_viewRect.Height) * 0.5 / m_newConfig.NbStrips;

                        bounds.Inflate(-maxOffset * stripNumber, -maxOffset * stripNumber);

                        addPointsForCircle(bounds, 8, points);
                    }
                    else
                    {
                        points.Add(new Point(x, y));
                        if (direction == ViewModel.ECreationOrderDirection.horizontal && !snake)
                        {
                            points.Add(new Point(m_viewRect.Right - 1, y));
                            y += dy;
                        }
                        else if (direction == ViewModel.ECreationOrderDirection.horizontal && snake)
                        {
                            // The snake alternates ends: strip 0 runs Left to Right-1, and strip 1
                            // starts at Right-1 and runs back to Left. The equality test works
                            // because x starts exactly at Left when there are several LEDs.
                            double nextX = x == m_viewRect.Left ? m_viewRect.Right - 1 : m_viewRect.Left;
                            points.Add(new Point(nextX, y));
                            x = nextX;
                            y += dy;
                        }
                        else if (direction == ViewModel.ECreationOrderDirection.vertical && !snake)
                        {
                            points.Add(new Point(x, m_viewRect.Top));
                            x += dx;
                        }
                        else if (direction == ViewModel.ECreationOrderDirection.vertical && snake)
                        {
                            // Here y starts at Bottom-1, so strip 0 runs up to Top and strip 1
                            // runs back down to Bottom-1.
                            double nextY = y == m_viewRect.Top ? m_viewRect.Bottom - 1 : m_viewRect.Top;
                            points.Add(new Point(x, nextY));
                            x += dx;
                            y = nextY;
                        }

                        if (m_newConfig.StripType == EStripType.curve)
                        {
                            // Curves get a control point halfway between the two ends, e.g.
                            // (0,0)-(100,0) becomes (0,0),(50,0),(100,0).
                            points.Insert(1, new Point((points[0].X + points[1].X) / 2, (points[0].Y + points[1].Y) / 2));
                        }
                    }

                    StripFixture newFixture = new StripFixture(patchConfig, m_newConfig.DMXUniverseType, points, m_newConfig.StripType);
                    // A blank or whitespace-only group falls back to the LED type's name.
                    newFixture.Group = m_newConfig.Group.Trim() != "" ? m_newConfig.Group : m_newConfig.LEDType.ToString();
                    newFixture.Group2 = m_newConfig.Group2;
                    // Each strip is added to the stage at once and recorded, so the catch can
                    // remove exactly the strips added so far.
                    m_stage.addFixture(newFixture);
                    m_fixtures.Add(newFixture);

                    // In per-strip break mode the universe changes after every N strips, e.g. N=2
                    // breaks after strips 1, 3, 5, and the next strip starts at address 0 of the
                    // next universe. Otherwise the next strip starts one address after this
                    // strip's last address.
                    if (m_newConfig.DMXBreakUniverseMode == ViewModel.EDMXBreakUniverseMode.strip && m_newConfig.DMXBreakUniverseAfter > 0 && (stripNumber % m_newConfig.DMXBreakUniverseAfter == m_newConfig.DMXBreakUniverseAfter - 1))
                    {
                        patchConfig.startAddress = 0;
                        patchConfig.startUniverse = newFixture.DMXLastUniverse + 1;
                    }
                    else
                    {
                        patchConfig.startAddress = newFixture.DMXLastAddress + 1;
                        patchConfig.startUniverse = newFixture.DMXLastUniverse;
                    }

                }
                // Orientation runs after all strips exist because it mirrors them about the center
                // of the whole set.
                orientStrips(m_fixtures, origin, direction);
            }
            catch (Exception e)
            {
                // Rollback removes the strips added so far and clears the list so later undo and
                // redo do nothing. The error is rethrown with the 1-based strip number and the
                // original as inner exception.
                undo();
                m_fixtures = new List<StripFixture>();
                throw new Exception(string.Format("Error creating strip {0}", stripNumber + 1), e);
            }
            // Returns false only when no strips were requested.
            return m_fixtures.Count > 0;
        }

        /// <summary>
        /// The base layout starts top-left for horizontal strips and bottom-left for vertical
        /// strips. Each case flips on the axes needed to move that start to the requested corner,
        /// e.g. topLeft with vertical needs only a vertical flip.
        /// </summary>
        private void orientStrips(List<StripFixture> strips, ViewModel.ECreationOrderStart start, ViewModel.ECreationOrderDirection direction)
        {
            Point center = StripGeometry.computeCenter(StripGeometry.computeBounds(strips.Select(s => s.Geometry)));
            bool flipHorizontal = false;
            bool flipVertical = false;

            switch (start)
            {
                case ViewModel.ECreationOrderStart.topLeft:
                    flipVertical = direction == ViewModel.ECreationOrderDirection.vertical;
                    break;

                case ViewModel.ECreationOrderStart.topRight:
                    flipHorizontal = true;
                    flipVertical = direction == ViewModel.ECreationOrderDirection.vertical;
                    break;

                case ViewModel.ECreationOrderStart.bottomRight:
                    flipHorizontal = true;
                    flipVertical = direction == ViewModel.ECreationOrderDirection.horizontal;
                    break;

                case ViewModel.ECreationOrderStart.bottomLeft:
                    flipVertical = direction == ViewModel.ECreationOrderDirection.horizontal;
                    break;
            }

            if (flipHorizontal || flipVertical)
            {
                foreach (StripFixture strip in strips)
                {
                    // Using the group's shared center mirrors strip positions across the set;
                    // flipping each strip about its own center would leave the order unchanged.
                    strip.Geometry.TransformCenter = center;
                    if (flipHorizontal) { strip.Geometry.flipHorizontal(); }
                    if (flipVertical) { strip.Geometry.flipVertical(); }
                }
            }
        }

        /// <summary>
        /// Swaps horizontal and vertical; used only for one-LED strips.
        /// </summary>
        private ViewModel.ECreationOrderDirection mapCreationOrderForOneLEDOnly(ViewModel.ECreationOrderDirection order)
        {
            if (order == ViewModel.ECreationOrderDirection.vertical)
            {
                return ViewModel.ECreationOrderDirection.horizontal;
            }
            else
            {
                return ViewModel.ECreationOrderDirection.vertical;
            }
        }

        private void addPointsForCircle(Rect bounds, int nbPoints, List<Point> points)
        {
            Point center = StripGeometry.computeCenter(bounds);
            // The radius is half the smaller side less one pixel, e.g. 101x51 bounds gives radius
            // 25.
            double radius = Math.Min((bounds.Width - 1) / 2, (bounds.Height - 1) / 2);

            for (Int32 pIndex = 0; pIndex < nbPoints; pIndex++)
            {
                // Points are spaced evenly from angle 0, to the right of the center, e.g. 8 points
                // sit 45 degrees apart.
                double angle = pIndex * 2 * Math.PI / nbPoints;
                double px = radius * Math.Cos(angle) + center.X;
                double py = radius * Math.Sin(angle) + center.Y;

                points.Add(new Point(px, py));
            }
        }

        /// <summary>
        /// Removes the fixtures created by the last execute; redo re-adds the same objects, so
        /// references held elsewhere stay valid.
        /// </summary>
        public void undo()
        {
            foreach (StripFixture strip in m_fixtures)
            {
                m_stage.deleteFixture(strip);
            }
        }

        public void redo()
        {
            foreach (StripFixture strip in m_fixtures)
            {
                m_stage.addFixture(strip);
            }
        }

        public string Name
        {
            get
            {
                return "Add strips";
            }
        }

        public List<StripFixture> Fixtures
        {
            get
            {
                return m_fixtures;
            }
        }

        /// <summary>
        /// Add commands never merge with other commands.
        /// </summary>
        public bool canMerge(Command other)
        {
            return false;
        }

        public void merge(Command other)
        {
        }
    }
}
