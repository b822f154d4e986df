/*
 * Applies one edit-dialog configuration to a set of strip fixtures and keeps enough state to undo
 * and redo it. execute first snapshots every fixture to XML, then copies each field the dialog
 * flagged as updated and patches DMX addresses, then snapshots again. Reversing, splitting or
 * joining strips run afterwards as separate sub-commands. undo and redo replay those snapshots and
 * sub-commands in opposite orders. Splitting and joining build replacement fixtures by cloning a
 * fixture through XML and refitting control points along its path, with curves simplified by
 * sampling the path and widening point spacing until the fit error grows too large.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using ELM.Model;

namespace ELM.Command.Stage
{
    /// <summary>
    /// Holds the fixtures being edited, the fixtures a split or join produced, and the two XML
    /// snapshots that undo and redo switch between.
    /// </summary>
    public class EditFixturesCommand : FixtureCommand, Command
    {
        private ELM.Model.Stage m_stage;
        /// <summary>
        /// Fixtures being edited, with any proxy replaced by the fixture it proxies, so edits and
        /// snapshots land on the real fixture.
        /// </summary>
        private List<ELM.Model.StripFixture> m_fixtures;
        /// <summary>
        /// Stays empty unless a split or join ran; it then holds the fixtures that split or join
        /// produced.
        /// </summary>
        private List<ELM.Model.StripFixture> m_newFixtures = new List<ELM.Model.StripFixture>();
        private ELM.View.Stage.EditStripsDialog.ViewModel m_newConfig;
        /// <summary>
        /// Supplied by the caller and read only when deciding whether strips are re-patched one
        /// after another.
        /// </summary>
        private bool m_dmxBreakAfterEachStripUpdated;

        public EditFixturesCommand(ELM.Model.Stage stage, ELM.View.Stage.EditStripsDialog.ViewModel newConfig, IEnumerable<ELM.Model.StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated)
        {
            m_stage = stage;
            m_newConfig = newConfig;
            m_fixtures = new List<StripFixture>(fixtures.Select(a => a.IsProxy ? a.ProxiedFixture : a));
            m_dmxBreakAfterEachStripUpdated = dmxBreakAfterEachStripUpdated;
        }

        public IEnumerable<StripFixture> OriginalFixtures => m_fixtures;

        /// <summary>
        /// Falls back to the edited fixtures when neither split nor join produced new ones.
        /// </summary>
        public IEnumerable<StripFixture> ModifiedFixtures => m_newFixtures.Count == 0 ? m_fixtures : m_newFixtures;

        public bool execute()
        {
            // Snapshot taken before any change, so the catch below and undo can restore every
            // field.
            m_originalConfigNode = backupFixtures(m_fixtures);
            // Start universe relative to the dialog's lowest allowed universe, and a zero-based
            // address from the dialog's one-based address; the sequential patch path uses both as
            // its running position.
            int dmxUniverseDiff = m_newConfig.DMXStartUniverse - m_newConfig.MinStartUniverse;
            int dmxAddressDiff = m_newConfig.DMXStartAddress - 1;

            // Shift from the first fixture's current start to the new start, added to every
            // fixture when patches are kept relative. Example: first fixture at universe 2,
            // address 10, and a dialog start giving normalised universe 3, address 21, yield a
            // shift of 1 universe and 10 channels.
            int dmxStartUniverseDiff = m_newConfig.DMXStartUniverse - m_newConfig.MinStartUniverse - m_fixtures.First().DMXStartUniverse;
            int dmxStartAddressDiff = m_newConfig.DMXStartAddress - m_fixtures.First().DMXStartAddress - 1;

            // Flags are copied into locals because joining can force the strip-type flag on below
            // without touching the dialog's own flag.
            bool updateTagColor = m_newConfig.TagColorUpdated;
            bool updateGroup = m_newConfig.GroupUpdated;
            bool updateGroup2 = m_newConfig.Group2Updated;
            bool updateStripType = m_newConfig.StripTypeUpdated;
            bool updateLoop = m_newConfig.LoopUpdated;
            bool updateLEDStartOffset = m_newConfig.LEDStartOffsetUpdated;
            bool updateNbLEDs = m_newConfig.NbLedsUpdated;
            bool updateLEDType = m_newConfig.LEDTypeUpdated;
            bool updateBitDepth = m_newConfig.BitDepthUpdated;
            bool updateDMXUniverseType = m_newConfig.DMXUniverseTypeUpdated;
            bool updateDMXAddressOffset = m_newConfig.DMXAddressOffsetUpdated;
            bool updateDMXBreakUniverseAfter = m_newConfig.DMXBreakUniverseAfterUpdated;

            // Joining keeps each fixture's current address; a mix of point-type and other strips
            // forces the strip type to points, which the loop below applies to the non-point
            // fixtures.
            if (m_newConfig.JoinStrips)
            {
                dmxStartUniverseDiff = dmxStartAddressDiff = 0;
                if (m_fixtures.Any(a => a.Geometry.StripType == StripGeometry.EStripType.points) && m_fixtures.Any(a => a.Geometry.StripType != StripGeometry.EStripType.points))
                {
                    updateStripType = true;
                    m_newConfig.StripType = StripGeometry.EStripType.points;
                }
            }

            int nbChannels = DMXPatcher.nbChannelsFor(m_newConfig.LEDType, m_newConfig.BitDepth);
            int increment = 1;
            int firstAddress = 0;

            // An address offset only counts when it exceeds the channels per LED; otherwise 1 is
            // used. Example: 3 channels and an offset of 4 give an increment of 2 from one strip's
            // last address to the next start, and a start address of 9 gives firstAddress 9 % 4 =
            // 1.
            int offset = m_newConfig.DMXAddressOffset > nbChannels ? m_newConfig.DMXAddressOffset : 1;
            if (offset > nbChannels)
            {
                increment += offset - nbChannels;
                firstAddress = dmxAddressDiff % offset;
            }

            // Strips are patched one after another from the dialog's start when a re-patch is
            // requested, when several strips are edited and a universe-break setting changed, when
            // the start moves and the first strip's address in the next universe differs from
            // firstAddress, or when the strips already sit back to back; otherwise each keeps its
            // own patch, shifted.
            bool independentStrips = m_newConfig.RePatch
                                     || !(m_fixtures.Count <= 1 || (!updateDMXBreakUniverseAfter && !m_dmxBreakAfterEachStripUpdated))
                                     || !((dmxStartAddressDiff == 0) || (m_fixtures.First().DMXStartAddressInNextUniverse == firstAddress))
                                     || StripFixture.areAllStripsPatchedOneAfterAnother(m_fixtures);
            // A shifted strip needs a full repatch only when its channel footprint can change:
            // channels per LED differ from the first fixture's, the LED count changed, or the
            // address offset changed.
            bool needActualRepatch = (DMXPatcher.nbChannelsFor(m_newConfig.LEDType, m_newConfig.BitDepth) != DMXPatcher.nbChannelsFor(m_fixtures.First().LEDType, m_fixtures.First().BitDepth))
                                     || updateNbLEDs || updateDMXAddressOffset;

            try
            {
                // Position in the selection, used for group auto-sequencing and for universe
                // breaks counted in strips.
                int fixtureIndexInSelection = 0;
                foreach (StripFixture fixture in m_fixtures)
                {
                    if (updateTagColor)
                        fixture.TagColor = m_newConfig.TagColor;
                    if (updateGroup)
                    {
                        string groupName = m_newConfig.Group;
                        // Auto-sequenced groups get a name built from the base name and the
                        // fixture's position.
                        if (m_newConfig.AutoSequenceGroup)
                            groupName = View.ViewConstants.generateSequenceItemName(m_newConfig.Group, fixtureIndexInSelection);
                        fixture.Group = groupName;
                    }
                    if (updateGroup2)
                    {
                        string groupName = m_newConfig.Group2;
                        if (m_newConfig.AutoSequenceGroup2)
                            groupName = View.ViewConstants.generateSequenceItemName(m_newConfig.Group2, fixtureIndexInSelection);
                        fixture.Group2 = groupName;
                    }
                    // The dialog gives the offset as a percentage and the geometry stores a
                    // fraction, so 25 becomes 0.25.
                    if (updateLEDStartOffset)
                        fixture.Geometry.LEDStartOffset = m_newConfig.LEDStartOffsetPercent / 100.0;
                    if (updateNbLEDs)
                        fixture.Geometry.NbLeds = m_newConfig.NbLeds;
                    if (updateLoop)
                        fixture.Geometry.Loop = m_newConfig.Loop;
                    // Point-type strips are never switched to another type here.
                    if (updateStripType)
                    {
                        if (fixture.Geometry.StripType != StripGeometry.EStripType.points)
                            fixture.Geometry.StripType = (StripGeometry.EStripType)m_newConfig.StripType;
                    }
                    if (updateDMXUniverseType)
                        fixture.DMXUniverseType = m_newConfig.DMXUniverseType;
                    // The per-LED break count is kept only in LED mode; any other mode resets it
                    // to 0.
                    if (updateDMXBreakUniverseAfter)
                    {
                        fixture.DMXBreakUniverseAfter = m_newConfig.DMXBreakUniverseMode == ELM.View.Stage.NewStripDialog.ViewModel.EDMXBreakUniverseMode.LEDs
                            ? m_newConfig.DMXBreakUniverseAfter
                            : 0;
                    }
                    if (updateLEDType)
                        fixture.LEDType = m_newConfig.LEDType;
                    if (updateBitDepth)
                        fixture.BitDepth = m_newConfig.BitDepth;

                    // White emitter temperatures are copied only when the dialog supplies one per
                    // emitter of this LED type, and the array is cloned so the fixture does not
                    // share it with the dialog model; dim behaviour is set whenever the LED type
                    // or white settings changed.
                    if (StripFixture.isMultiEmitterWhite(fixture.LEDType))
                    {
                        if (updateLEDType || m_newConfig.WhiteConfigUpdated)
                        {
                            if (m_newConfig.WhiteEmitterCCTs.Length == StripFixture.whiteEmitterCount(fixture.LEDType))
                                fixture.WhiteEmitterCCTs = (float[]) m_newConfig.WhiteEmitterCCTs.Clone();
                            fixture.WhiteDimBehaviour = m_newConfig.WhiteDimBehaviour;
                        }
                    }

                    if (m_newConfig.IntensityMultUpdated)
                        fixture.IntensityMult = m_newConfig.IntensityMult;
                    if (m_newConfig.TemperatureAdjustUpdated)
                        fixture.TemperatureAdjust = m_newConfig.TemperatureAdjust;
                    if (m_newConfig.TintAdjustUpdated)
                        fixture.TintAdjust = m_newConfig.TintAdjust;
                    if (m_newConfig.BlurUpdated)
                        fixture.Blur = m_newConfig.Blur;

                    // Keeps the fixture's own offset unless the dialog changed it.
                    int dmxAddressOffset = updateDMXAddressOffset ? offset : fixture.DMXAddressOffset;

                    if (independentStrips)
                    {
                        // Patches this fixture at the running position; the branches below move
                        // that position past it for the next fixture.
                        fixture.repatch(dmxUniverseDiff, dmxAddressDiff, dmxAddressOffset, firstAddress);

                        // Strip-count mode starts a fresh universe at firstAddress after every
                        // N-th fixture. With N = 2, fixtures 0 and 1 share a run and fixture 2
                        // starts in the universe after fixture 1's last.
                        if (m_newConfig.DMXBreakUniverseMode == ELM.View.Stage.NewStripDialog.ViewModel.EDMXBreakUniverseMode.strips && m_newConfig.DMXBreakUniverseAfter > 0 && (fixtureIndexInSelection % m_newConfig.DMXBreakUniverseAfter) == (m_newConfig.DMXBreakUniverseAfter - 1))
                        {
                            dmxUniverseDiff = fixture.DMXLastUniverse + 1;
                            dmxAddressDiff = firstAddress;
                        }
                        else if (m_newConfig.DMXBreakUniverseMode == ELM.View.Stage.NewStripDialog.ViewModel.EDMXBreakUniverseMode.LEDs && m_newConfig.DMXBreakUniverseAfter > 0 && (fixture.Geometry.NbLeds % m_newConfig.DMXBreakUniverseAfter) == 0)
                        {
                            // LED mode moves the next fixture to a new universe when this
                            // fixture's LED count divides evenly by the break count.
                            dmxUniverseDiff = fixture.DMXLastUniverse + 1;
                            dmxAddressDiff = firstAddress;
                        }
                        else
                        {
                            // Otherwise the next fixture follows in the same universe, after the
                            // gap set by increment.
                            dmxUniverseDiff = fixture.DMXLastUniverse;
                            dmxAddressDiff = fixture.DMXLastAddress + increment;
                        }
                    }
                    else
                    {
                        // Adding the same shift to every fixture keeps their patches relative to
                        // each other.
                        int dmxStartUniverse = fixture.DMXStartUniverse + dmxStartUniverseDiff;
                        int dmxStartAddress = fixture.DMXStartAddress + dmxStartAddressDiff;
                        // Carries an address shifted past the 512-channel universe into the next
                        // one. Universe 1 address 600 becomes universe 2 address 88. An address
                        // shifted below 0 is taken from the previous universe the same way.
                        if (dmxStartAddress > 511 || dmxStartAddress < 0)
                        {
                            int universeCarry = (int)Math.Floor(dmxStartAddress / 512.0);
                            dmxStartUniverse += universeCarry;
                            dmxStartAddress -= universeCarry * 512;
                        }
                        // A shift below universe 0 pins the fixture at universe 0, address 0.
                        if (dmxStartUniverse < 0)
                        {
                            dmxStartUniverse = 0;
                            dmxStartAddress = 0;
                        }

                        // When the footprint may change, repatch recomputes from the shifted
                        // start; otherwise only the start fields move.
                        if (needActualRepatch)
                            fixture.repatch(dmxStartUniverse, dmxStartAddress, dmxAddressOffset, firstAddress);
                        else
                        {
                            fixture.DMXStartUniverse = dmxStartUniverse;
                            fixture.DMXStartAddress = dmxStartAddress;
                        }
                    }
                    fixtureIndexInSelection++;
                }
                // Second snapshot, taken before reverse, split or join, which redo replays through
                // their own commands.
                m_modifiedConfigNode = backupFixtures(m_fixtures);
            }
            catch (Exception)
            {
                // A failure partway through restores all fixtures from the first snapshot before
                // the exception propagates.
                undo();
                throw;
            }

            // Reversal runs after the second snapshot, so redo reapplies it through
            // m_reverseCommand rather than through the snapshot.
            if (m_newConfig.ReverseLEDs)
            {
                m_reverseCommand = EditFixturesCommand.reverseControlPoints(m_fixtures);
                m_reverseCommand.execute();
            }

            // Split wins when both split and join are set; either one fills m_newFixtures.
            if (m_newConfig.SplitStrips)
            {
                m_newStripsCommand = EditFixturesCommand.splitStrips(m_newConfig.SplitStripsLEDIndex, m_fixtures, m_stage, out m_newFixtures);
                m_newStripsCommand.execute();
            }
            else if (m_newConfig.JoinStrips)
            {
                m_newStripsCommand = EditFixturesCommand.joinStrips(m_fixtures, m_stage, out m_newFixtures);
                m_newStripsCommand.execute();
            }

            // Reports success only when at least one fixture was edited.
            return m_fixtures.Count > 0;
        }

        /// <summary>
        /// Reverses each strip's direction by reversing its control points in place; the command is
        /// built before the change and returned for the caller to execute. Strips with one LED or
        /// one control point are left alone.
        /// </summary>
        public static Command reverseControlPoints(List<StripFixture> fixtures)
        {
            EditStripsGeometryCommand command = new EditStripsGeometryCommand(fixtures);
            foreach (var fixture in fixtures)
            {
                StripGeometry geometry = fixture.Geometry;
                if (geometry.NbLeds > 1 && geometry.ControlPoints.Count > 1)
                {
                    List<Point> newControlPoints = new List<Point>(Enumerable.Reverse(geometry.ControlPoints));
                    // A loop keeps its first point first and runs the other way: [A,B,C,D]
                    // reverses to [D,C,B,A], gains A at the front and loses the trailing A, giving
                    // [A,D,C,B]. The start offset is mirrored, so 0.25 becomes 0.75 and 0 stays 0.
                    if (geometry.Loop)
                    {
                        newControlPoints.Insert(0, geometry.ControlPoints.First());
                        newControlPoints.RemoveAt(newControlPoints.Count - 1);
                        geometry.LEDStartOffset = (1 - geometry.LEDStartOffset) % 1;
                    }
                    geometry.ControlPoints = newControlPoints;
                }
            }
            return command;
        }

        /// <summary>
        /// Merges all fixtures into one open strip cloned from the first fixture through XML, with
        /// the summed LED count and the concatenated control points. The returned composite deletes
        /// the originals and adds the joined strip; it is not executed here.
        /// </summary>
        public static Command joinStrips(List<StripFixture> fixtures, ELM.Model.Stage stage, out List<StripFixture> newFixtures)
        {
            StripFixture firstFixture = fixtures.First();
            XmlNode xml = ELM.Model.XmlHelpers.createChild(new XmlDocument(), "TempConfig");
            firstFixture.save(xml, true);
            StripFixture templateFixture = StripFixture.create(xml, 1, 1);
            templateFixture.Geometry.Loop = false;
            templateFixture.Geometry.LEDStartOffset = 0;
            templateFixture.Geometry.NbLeds = fixtures.Sum(a => a.Geometry.NbLeds);
            var controlPoints = new List<Point>();
            foreach (StripFixture fixture in fixtures)
            {
                bool skipFirstPoint = false;
                // For non-point strips, a first point within 1 unit of the previous strip's last
                // point is dropped so the seam is not doubled.
                if (controlPoints.Any())
                {
                    skipFirstPoint = fixture.Geometry.StripType != StripGeometry.EStripType.points && (controlPoints.Last() - fixture.Geometry.ControlPoints.First()).Length < 1;
                }
                // A single-LED fixture adds just its first control point.
                if (fixture.Geometry.NbLeds > 1)
                    controlPoints.AddRange(skipFirstPoint ? fixture.Geometry.ControlPoints.Skip(1) : fixture.Geometry.ControlPoints);
                else if (!skipFirstPoint)
                    controlPoints.Add(fixture.Geometry.ControlPoints.First());
            }
            templateFixture.Geometry.ControlPoints = controlPoints;

            CompositeCommand command = new CompositeCommand();
            command.add(new DeleteFixturesCommand(stage, fixtures));
            newFixtures = new List<StripFixture>();
            newFixtures.Add(templateFixture);
            command.add(new AddFixturesRawCommand(stage, newFixtures));

            return command;
        }

        /// <summary>
        /// Splits each fixture after LED ledIndex, skipping fixtures too short to have LEDs on both
        /// sides; newFixtures collects only the second half of each split. Example: ledIndex 9 on a
        /// 30-LED strip gives halves of 10 and 20 LEDs, while a 10-LED strip is left whole.
        /// </summary>
        public static Command splitStrips(int ledIndex, List<StripFixture> fixtures, ELM.Model.Stage stage, out List<StripFixture> newFixtures)
        {
            newFixtures = new List<StripFixture>(fixtures.Count);
            CompositeCommand command = new CompositeCommand();
            foreach (StripFixture fixture in fixtures)
                if (fixture.Geometry.NbLeds > ledIndex + 1)
                {
                    command.add(EditFixturesCommand.splitStrip(ledIndex, fixture, stage, out var newFixture));
                    newFixtures.Add(newFixture.Last());
                }

            return command;
        }

        private static Command splitStrip(int ledIndex, StripFixture fixture, ELM.Model.Stage stage, out List<StripFixture> newFixtures)
        {
            List<Point> controlPoints1;
            List<Point> controlPoints2;
            // A path no larger than 1x1 is treated as a single spot, so both halves keep all its
            // control points.
            if (fixture.Geometry.PathGeometry.Bounds.Width <= 1 && fixture.Geometry.PathGeometry.Bounds.Height <= 1)
            {
                controlPoints1 = new List<Point>(fixture.Geometry.ControlPoints);
                controlPoints2 = new List<Point>(fixture.Geometry.ControlPoints);
            }
            else if (fixture.Geometry.StripType == StripGeometry.EStripType.points)
            {
                // Point strips are split by count, one control point per LED.
                controlPoints1 = fixture.Geometry.ControlPoints.Take(ledIndex + 1).ToList();
                controlPoints2 = fixture.Geometry.ControlPoints.Skip(ledIndex + 1).ToList();
            }
            else if (fixture.Geometry.Loop)
                EditFixturesCommand.computeControlPointsToFitSplitLoop(fixture.Geometry, ledIndex, out controlPoints1, out controlPoints2);
            else
                EditFixturesCommand.computeControlPointsToFitSplit(fixture.Geometry, ledIndex, out controlPoints1, out controlPoints2);

            int ledCount1 = ledIndex + 1;
            int ledCount2 = fixture.Geometry.NbLeds - ledCount1;
            XmlNode xml = ELM.Model.XmlHelpers.createChild(new XmlDocument(), "TempConfig");
            // Both halves are created from one saved copy, so they inherit all other settings and
            // the first half keeps the original DMX start.
            fixture.save(xml, true);
            StripFixture templateFixture1 = StripFixture.create(xml, 1, 1);
            templateFixture1.Geometry.NbLeds = ledCount1;
            templateFixture1.Geometry.Loop = false;
            templateFixture1.Geometry.LEDStartOffset = 0;
            templateFixture1.Geometry.StripType = fixture.Geometry.StripType;
            templateFixture1.Geometry.ControlPoints = controlPoints1;
            // The second half starts at the DMX address at index ledCount1, the first LED after
            // the split, so the channel layout is unchanged.
            fixture.getDMXAddressesAndPoints(out var dmxAddresses, out var points);
            StripFixture templateFixture2 = StripFixture.create(xml, 1, 1);
            templateFixture2.Geometry.NbLeds = ledCount2;
            templateFixture2.Geometry.Loop = false;
            templateFixture2.Geometry.LEDStartOffset = 0;
            templateFixture2.Geometry.StripType = fixture.Geometry.StripType;
            templateFixture2.Geometry.ControlPoints = controlPoints2;
            templateFixture2.DMXStartUniverse = dmxAddresses[ledCount1].Universe;
            templateFixture2.DMXStartAddress = dmxAddresses[ledCount1].Address;

            // Deletes the original and adds both halves as one composite command.
            CompositeCommand command = new CompositeCommand();
            List<StripFixture> fixtures = new List<StripFixture>();
            fixtures.Add(fixture);
            command.add(new DeleteFixturesCommand(stage, fixtures));
            newFixtures = new List<StripFixture>();
            newFixtures.Add(templateFixture1);
            newFixtures.Add(templateFixture2);
            command.add(new AddFixturesRawCommand(stage, newFixtures));
            return command;
        }

        /// <summary>
        /// For an open strip the code takes LED i at fraction i/(N-1) of the path. Example: 11 LEDs
        /// split at index 4 give a first half over 0..0.4 ending at LED 4's point and a second half
        /// over 0.5..1 ending at the last control point.
        /// </summary>
        private static void computeControlPointsToFitSplit(ELM.Model.StripGeometry template, int ledIndex, out List<Point> controlPoints1, out List<Point> controlPoints2)
        {
            Point pointOnPath = template.PointsOnPath[ledIndex];
            double percentage1 = (double)ledIndex / (template.NbLeds - 1);
            double percentage2 = (double)(ledIndex + 1) / (template.NbLeds - 1);
            controlPoints1 = (int)template.StripType == (int)StripGeometry.EStripType.line
                ? EditFixturesCommand.computeControlPointsBetweenForLines(template, 0.0, percentage1, pointOnPath)
                : EditFixturesCommand.computeControlPointsBetweenForCurves(template, 0.0, percentage1, pointOnPath);
            controlPoints2 = (int)template.StripType == (int)StripGeometry.EStripType.line
                ? EditFixturesCommand.computeControlPointsBetweenForLines(template, percentage2, 1.0, template.ControlPoints.Last())
                : EditFixturesCommand.computeControlPointsBetweenForCurves(template, percentage2, 1.0, template.ControlPoints.Last());
        }

        /// <summary>
        /// For a loop, LED i is taken at i/N plus the start offset, with a negative offset moved up
        /// by 1. Example: 10 LEDs, offset 0.1, split at index 3 give a first half over 0.1..0.4 and
        /// a second over 0.5..1.0 ending at the last point on the path; the samplers wrap fractions
        /// above 1.
        /// </summary>
        private static void computeControlPointsToFitSplitLoop(ELM.Model.StripGeometry template, int ledIndex, out List<Point> controlPoints1, out List<Point> controlPoints2)
        {
            Point pointOnPath = template.PointsOnPath[ledIndex];
            Point lastPointOnPath = template.PointsOnPath[template.PointsOnPath.Length - 1];
            double iOffset = template.LEDStartOffset;
            if (iOffset < 0)
                ++iOffset;
            double percentage1 = (double)ledIndex / template.NbLeds + iOffset;
            double percentage2 = (double)(ledIndex + 1) / template.NbLeds + iOffset;
            double percentage3 = (double)(template.NbLeds - 1) / template.NbLeds + iOffset;
            // Point-type loops use the straight-line fit as well.
            controlPoints1 = (int)template.StripType == (int)StripGeometry.EStripType.line || template.StripType == StripGeometry.EStripType.points
                ? EditFixturesCommand.computeControlPointsBetweenForLines(template, iOffset, percentage1, pointOnPath)
                : EditFixturesCommand.computeControlPointsBetweenForCurves(template, iOffset, percentage1, pointOnPath);
            controlPoints2 = (int)template.StripType == (int)StripGeometry.EStripType.line || template.StripType == StripGeometry.EStripType.points
                ? EditFixturesCommand.computeControlPointsBetweenForLines(template, percentage2, percentage3, lastPointOnPath)
                : EditFixturesCommand.computeControlPointsBetweenForCurves(template, percentage2, percentage3, lastPointOnPath);
        }

        /// <summary>
        /// Walks the span in steps of about one length unit and records a point whenever the
        /// tangent changes, so a polyline yields its corners: the first sample is kept as is, later
        /// ones snap to the nearest original control point, and endPoint closes the list.
        /// </summary>
        private static List<Point> computeControlPointsBetweenForLines(ELM.Model.StripGeometry template, double percentageFrom, double percentageTo, Point endPoint)
        {
            List<Point> pointOnPath1 = new List<Point>(template.ControlPoints.Count);
            double totalLength = template.computeLength();
            // Compute an increment for a distance of 1 unit
            double increment = ELM.Model.Constants.scale(1.0, 0.0, totalLength, 0.0, 1.0);
            double position = percentageFrom;
            // Holds the last tangent, not a position; starting at (0,0) makes the first sample
            // always count.
            Point previousPoint = new Point(0.0, 0.0);
            for (; position < percentageTo; position += increment)
            {
                Point point;
                Point tangent;
                double pos = position;
                // Loop spans can run past 1; wrapping keeps the lookup on the path.
                if (pos > 1.0)
                    pos %= 1.0;
                template.PathGeometry.GetPointAtFractionLength(pos, out point, out tangent);
                if ((previousPoint - tangent).Length > 0.0)
                {
                    if (pointOnPath1.Count > 0)
                    {
                        double distance;
                        Point controlPoint = EditFixturesCommand.findNearestControlPoint(point, template.ControlPoints, out distance);
                        pointOnPath1.Add(controlPoint);
                        previousPoint = tangent;
                    }
                    else
                    {
                        pointOnPath1.Add(point);
                        previousPoint = tangent;
                    }
                }
            }
            pointOnPath1.Add(endPoint);
            return pointOnPath1;
        }

        /// <summary>
        /// Starts from a spacing of 5% of the bounding-box diagonal, clamped to 1..100, then widens
        /// it by 10% per round while the coarser curve stays within maxError of the first fit.
        /// Example: a 300x400 box gives diagonal 500, spacing 25, and maxError 2.5 clamped to 2.
        /// </summary>
        private static List<Point> computeControlPointsBetweenForCurves(ELM.Model.StripGeometry template, double percentageFrom, double percentageTo, Point endPoint)
        {
            // Try to fit the curve as best as possible. To do that, try to reduce the number of control points with a minimum error and a maximum distance between points
            double offsetAngle = 0.7;
            double distanceBetweenPoints = ELM.Model.Constants.restrainValue(0.05 * Math.Sqrt(Math.Pow(template.PathGeometry.Bounds.Width, 2.0) + Math.Pow(template.PathGeometry.Bounds.Height, 2.0)), 1.0, 100.0);
            double maxError = ELM.Model.Constants.restrainValue(distanceBetweenPoints * 0.1, 0.1, 2.0);
            List<Point> pointOnPath1 = EditFixturesCommand.computeControlPointsBetweenForCurves(template, percentageFrom, percentageTo, endPoint, offsetAngle, distanceBetweenPoints);
            ELM.Model.StripGeometry geometry1 = new ELM.Model.StripGeometry(3, pointOnPath1, StripGeometry.EStripType.curve, false);
            ELM.Model.StripGeometry strip = geometry1;
            // Fits of two points or fewer skip the widening loop.
            if (pointOnPath1.Count > 2)
            {
                while (true)
                {
                    distanceBetweenPoints *= 1.1;
                    List<Point> pointOnPath2 = EditFixturesCommand.computeControlPointsBetweenForCurves(template, percentageFrom, percentageTo, endPoint, offsetAngle, distanceBetweenPoints);
                    ELM.Model.StripGeometry geometry2 = new ELM.Model.StripGeometry(3, pointOnPath2, StripGeometry.EStripType.curve, false);
                    // Stops at the first spacing whose error reaches maxError, whose fit drops to
                    // 4 points or fewer, or once spacing reaches 500; that candidate is discarded
                    // and the previous one kept. Each candidate is compared with the first fit,
                    // not with the previous one.
                    if (EditFixturesCommand.computeCurveError(geometry1, geometry2) >= (double)maxError || pointOnPath2.Count <= 4 || distanceBetweenPoints >= 500.0)
                        break;
                    strip = geometry2;
                }
            }
            return strip.ControlPoints;
        }

        /// <summary>
        /// Samples the span in one-unit steps and keeps a sample when the tangent has turned by
        /// more than offsetAngle since the last kept point or the sample lies farther than the
        /// spacing from it.
        /// </summary>
        private static List<Point> computeControlPointsBetweenForCurves(ELM.Model.StripGeometry template, double percentageFrom, double percentageTo, Point endPoint, double offsetAngle, double distanceBetweenPoints)
        {
            List<Point> pointOnPath = new List<Point>(template.ControlPoints.Count);
            double totalLength = template.computeLength();
            // Compute an increment for a distance of 1 unit
            double increment = ELM.Model.Constants.scale(1.0, 0.0, totalLength, 0.0, 1.0);
            double position = percentageFrom;
            Point previousTangent = new Point(0.0, 0.0);
            Point point;
            // Seeds previousTangent at the span start so the first turn is measured from there.
            template.PathGeometry.GetPointAtFractionLength(position, out point, out previousTangent);
            for (; position < percentageTo; position += increment)
            {
                Point tangent;
                double pos = position;
                if (pos > 1.0)
                    pos %= 1.0;
                template.PathGeometry.GetPointAtFractionLength(pos, out point, out tangent);
                if (pointOnPath.Count == 0)
                {
                    pointOnPath.Add(point);
                }
                else
                {
                    if (!((previousTangent - tangent).Length > (double)offsetAngle) && !((point - pointOnPath.Last()).Length > distanceBetweenPoints))
                        continue;
                    pointOnPath.Add(point);
                    previousTangent = tangent;
                }
            }
            // A last sample closer than half the spacing to endPoint is replaced by endPoint,
            // avoiding a near-duplicate final point.
            if (pointOnPath.Count > 0 && (pointOnPath.Last() - endPoint).Length < distanceBetweenPoints / 2.0)
                pointOnPath.RemoveAt(pointOnPath.Count - 1);
            pointOnPath.Add(endPoint);
            return pointOnPath;
        }

        /// <summary>
        /// Samples both curves at fractions 0, 0.01, 0.02 and so on below 1, and returns the square
        /// of the summed point distances divided by the sample count. Example: 100 samples each 0.1
        /// apart give sum 10 and error 10 * 10 / 100 = 1.
        /// </summary>
        private static double computeCurveError(ELM.Model.StripGeometry geometry1, ELM.Model.StripGeometry geometry2)
        {
            int samples = 0;
            double sum = 0.0;
            for (double fraction = 0.0; fraction < 1.0; fraction += 0.01)
            {
                Point point1;
                Point tangent1;
                geometry1.PathGeometry.GetPointAtFractionLength(fraction, out point1, out tangent1);
                Point point2;
                Point tangent2;
                geometry2.PathGeometry.GetPointAtFractionLength(fraction, out point2, out tangent2);
                sum += (point1 - point2).Length;
                ++samples;
            }
            return sum * sum / samples;
        }

        /// <summary>
        /// Linear scan for the closest point; distance receives its length, and the query point
        /// itself is returned if no distance beat the initial maximum.
        /// </summary>
        private static Point findNearestControlPoint(Point point, List<Point> points, out double distance)
        {
            Point point1 = points.First();
            distance = double.MaxValue;
            foreach (Point point2 in points)
            {
                double length = (point2 - point).Length;
                if (length < distance)
                {
                    point1 = point2;
                    distance = length;
                }
            }
            if (distance == double.MaxValue)
                point1 = point;
            return point1;
        }

        /// <summary>
        /// Undoes in the reverse order of execute: split or join first, then reversal, then the
        /// original field values from the first snapshot.
        /// </summary>
        public void undo()
        {
            m_newStripsCommand?.undo();
            m_reverseCommand?.undo();
            loadConfigNode(m_originalConfigNode);
        }

        /// <summary>
        /// Mirrors undo: edited values first, then reversal, then split or join.
        /// </summary>
        public void redo()
        {
            loadConfigNode(m_modifiedConfigNode);
            m_reverseCommand?.redo();
            m_newStripsCommand?.redo();
        }

        public string Name => $"Edit strip";

        /// <summary>
        /// Children are matched to m_fixtures by position, relying on backupFixtures writing one
        /// child per fixture in list order.
        /// </summary>
        private void loadConfigNode(XmlNode node)
        {
            int index = 0;
            foreach (XmlNode childNode in node.ChildNodes)
            {
                m_fixtures[index].load(childNode, 1, 1);
                ++index;
            }
        }

        /// <summary>
        /// Each child element holds one fixture's saved settings; the container node is returned,
        /// not the document.
        /// </summary>
        private XmlNode backupFixtures(List<StripFixture> fixtures)
        {
            XmlNode document = new XmlDocument();
            XmlNode xmlNode = ELM.Model.XmlHelpers.createChild(document, "Strips");
            foreach (var fixture in fixtures)
                fixture.save(ELM.Model.XmlHelpers.createChild(xmlNode, "BluescreenMask"), true);

            return xmlNode;
        }

        private Command? m_reverseCommand;
        private Command? m_newStripsCommand;
        private XmlNode m_originalConfigNode;
        private XmlNode m_modifiedConfigNode;

        /// <summary>
        /// This command is never merged with another.
        /// </summary>
        public bool canMerge(Command other)
        {
            return false;
        }

        public void merge(Command other)
        {}
    }
}
