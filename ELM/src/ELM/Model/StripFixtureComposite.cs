/*
 * Groups two or more strip fixtures into a single fixture that the rest of the model treats like
 * one strip. Setters push most values down to every inner fixture. Getters read the first fixture
 * or combine all of them as a minimum, maximum or first non-zero value. A composite geometry built
 * from the inner geometries supplies the path points, and its change event bumps the update
 * version. The DMX span is cached from the fixtures ordered by start channel and recomputed after
 * every patch change; for strips not patched back to back, their start addresses at grouping or
 * load time are kept, saved and reused so that moving the composite keeps their relative layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using ELM.View;

namespace ELM.Model
{
    public class StripFixtureComposite : StripFixture
    {
        public StripFixtureComposite()
        {
        }

        /// <summary>
        /// Group, Group2 and TagColor are copied from the first fixture, because the composite's
        /// own setters for them write only to the first fixture. Fewer than two fixtures throws
        /// before any state is set.
        /// </summary>
        public StripFixtureComposite(List<StripFixture> fixtures)
        {
            if (fixtures.Count < 2)
            {
                throw new Exception($"Composite must have at least two elements!");
            }

            setFixtures(fixtures);


            Group = m_fixtures.First().Group;
            Group2 = m_fixtures.First().Group2;
            base.TagColor = m_fixtures.First().TagColor;
        }

        public override List<StripFixture> InnerFixtures => m_fixtures;


        /// <summary>
        /// Builds the composite geometry only once, so reloading keeps the same geometry object and
        /// its event subscription. It then caches the path points, works out the patch mode,
        /// refreshes the DMX span and raises the change events.
        /// </summary>
        private void setFixtures(List<StripFixture> fixtures)
        {
            m_fixtures = fixtures;

            if (m_geometry == null)
            {
                m_geometry = new StripGeometryComposite(fixtures.Select(a => a.Geometry).ToList());
                m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
            }

            m_pointsOnPath = m_geometry.PointsOnPath;

            // This result decides whether the per-fixture initial start addresses are kept and
            // saved, or left empty.
            m_areAllStripsPatchedOneAfterAnother = areAllStripsPatchedOneAfterAnother(m_fixtures);

            updateDMXAddresses();

            // When load has already filled the initial lists from XML, they are kept instead of
            // being overwritten with the fixtures' current addresses.
            if (m_initialDMXStartUniverses.Count == 0)
            {
                updateInitialDMX();
            }

            // Called directly so the cached points and the update version match the new fixtures
            // even before the geometry fires its own event.
            m_geometry_PointsOnPathChanged(m_geometry);
        }



        /// <summary>
        /// For back-to-back patching the lists are emptied, because repatch rebuilds the chain and
        /// no layout needs keeping. Otherwise they hold one entry per fixture, in the same index
        /// order as m_fixtures.
        /// </summary>
        private void updateInitialDMX()
        {
            if (m_areAllStripsPatchedOneAfterAnother)
            {
                m_initialDMXStartAddresses = new List<int>();
                m_initialDMXStartUniverses = new List<int>();
            }
            else
            {
                m_initialDMXStartAddresses = m_fixtures.Select(a => a.DMXStartAddress).ToList();
                m_initialDMXStartUniverses = m_fixtures.Select(a => a.DMXStartUniverse).ToList();
            }
        }



        /// <summary>
        /// Writes one child element per inner fixture, in m_fixtures order. The initial start
        /// universe and address go on each child only when the strips are not patched back to back,
        /// since only then do the initial lists hold an entry per fixture.
        /// </summary>
        public override void save(XmlNode node, bool saveControlPoints = true)
        {
            XmlHelpers.setAttribute(node, constants.CompositeIdTag, true);
            XmlHelpers.setAttribute(node, constants.GroupTag, Group);
            XmlHelpers.setAttribute(node, constants.Group2Tag, Group2);
            XmlHelpers.setAttribute(node, constants.RotationTag, m_geometry.RotationDegrees);


            int idx = 0;
            foreach (var fixture in m_fixtures)
            {
                var child = XmlHelpers.createChild(node, constants.LineTag);


                if (!m_areAllStripsPatchedOneAfterAnother)
                {
                    XmlHelpers.setAttribute(child, constants.StartUniverseTag, m_initialDMXStartUniverses[idx]);
                    XmlHelpers.setAttribute(child, constants.StartAddressTag, m_initialDMXStartAddresses[idx]);
                }

                fixture.save(child, saveControlPoints);

                idx++;
            }
        }

        public override void load(XmlNode node, double scaleX, double scaleY)
        {
            load(node, scaleX, scaleY, 0, 0);
        }

        /// <summary>
        /// Runs under the same lock as getDMXAddressesAndPoints, so readers never see a half-loaded
        /// fixture list. Child elements are matched to existing fixtures by position. On an empty
        /// composite each child creates a new fixture and adds its initial start, which falls back
        /// to the fixture's own start when the attribute is absent. On a composite that already has
        /// fixtures, the element count must equal the fixture count, or the load throws.
        /// </summary>
        public override void load(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            lock (m_loadingLock)
            {
                // Works on a copy, so m_fixtures itself is untouched until the counts are checked
                // or setFixtures takes the new list.
                var newFixtures = new List<StripFixture>(m_fixtures);

                bool alreadyExisted = m_fixtures.Count > 0;

                int idx = 0;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == constants.LineTag)
                    {
                        if (newFixtures.Count > idx)
                        {
                            newFixtures[idx].load(child, scaleX, scaleY, offsetX, offsetY);
                        }
                        else
                        {
                            var fixture = StripFixture.create(child, scaleX, scaleY, offsetX, offsetY);

                            m_initialDMXStartUniverses.Add(XmlHelpers.getOptionalAttributeAsInt(child, constants.StartUniverseTag, fixture.DMXStartUniverse));
                            m_initialDMXStartAddresses.Add(XmlHelpers.getOptionalAttributeAsInt(child, constants.StartAddressTag, fixture.DMXStartAddress));

                            newFixtures.Add(fixture);
                        }

                        idx++;
                    }
                }

                if (alreadyExisted)
                {
                    if (m_fixtures.Count != newFixtures.Count)
                    {
                        throw new Exception($"Failed to load line into fixture in scene file");
                    }

                    // The existing fixtures were loaded in place, so only the geometry and the
                    // cached DMX span need recomputing; setFixtures is skipped so the geometry and
                    // its subscription are not rebuilt.
                    m_geometry.computePathGeometry();
                    updateDMXAddresses();
                }
                else
                {
                    setFixtures(newFixtures);
                }


                // The saved rotation is optional; without it the geometry's current rotation is
                // passed back unchanged.
                var rotationDeg = XmlHelpers.getOptionalAttributeAsDouble(node, constants.RotationTag, m_geometry.RotationDegrees);
                
                m_geometry.setRotationAfterLoad(rotationDeg);

                Group     = XmlHelpers.getOptionalAttributeAsString(node, constants.GroupTag,  Group);
                Group2    = XmlHelpers.getOptionalAttributeAsString(node, constants.Group2Tag, Group2);

                // Keeps the composite's tag colour in step with the first fixture after that
                // fixture reloads its own colour.
                TagColor = m_fixtures.First().TagColor;
            }
        }

        /// <summary>
        /// Copies by writing this composite into a temporary XML node and loading that into a new
        /// empty composite. The copy therefore gets freshly created fixtures, scaled and offset as
        /// it loads.
        /// </summary>
        public override StripFixture clone(double scaleX, double scaleY, double offsetX, double offsetY)
        {
            var xmlDocument = new XmlDocument();
            var node        = XmlHelpers.createChild(xmlDocument, constants.CompositeTag);
            save(node);
            var fixture = new StripFixtureComposite();
            fixture.load(node, scaleX, scaleY, offsetX, offsetY);
            return fixture;
        }

        public override bool IsComposite => true;


        /// <summary>
        /// Reads the type of the first fixture. A new type is accepted only when every fixture has
        /// the same channel count as the first fixture's current type and bit depth, and the new
        /// type at that bit depth keeps the same count, so no DMX address has to move.
        /// </summary>
        public override ELEDType LEDType
        {
            get { return m_fixtures.First().LEDType; }
            set
            {
                var curType = LEDType;

                if (curType == value) return;

                var curBitDepth = BitDepth;

                if (m_fixtures.Any(a => DMXPatcher.nbChannelsFor(a.LEDType, a. BitDepth) != DMXPatcher.nbChannelsFor(curType, curBitDepth)))
                {
                    throw new Exception(Localizer.T("It is not possible to change LED type because some strips in the composite use a different LED type!", constants.ImpossibleChangeToRecordedTL)); 
                }

                if (DMXPatcher.nbChannelsFor(curType, curBitDepth) != DMXPatcher.nbChannelsFor(value, curBitDepth))
                {
                    throw new Exception(Localizer.T("It is not possible to change LED type because the bit depth must match the channels in DMX.", constants.ChannelsAndBitsTL));
                }



                m_fixtures.ForEach(a => a.LEDType = value);

                UpdateVersionChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Changing the bit depth can change each fixture's channel usage, so the cached DMX span
        /// is read again from the fixtures afterwards.
        /// </summary>
        public override EBitDepth BitDepth
        {
            get { return m_fixtures.First().BitDepth; }
            set
            {
                if (BitDepth == value) return;

                m_fixtures.ForEach(a => a.BitDepth = value);
                updateDMXAddresses();

                UpdateVersionChanged?.Invoke(this);
            }
        }


        public override float IntensityMult
        {
            // Reports the lowest multiplier among the fixtures; setting it gives every fixture the
            // same value.
            get {
                return m_fixtures.Min(a => a.IntensityMult);
            }
            set
            {
                if (IntensityMult == value) return;

                m_fixtures.ForEach(a => a.IntensityMult = value);
            }
        }


        public override float TemperatureAdjust
        {
            // Reports the first non-zero adjustment in fixture order, or 0 when all are zero.
            get { return m_fixtures.FirstOrDefault(a => a.TemperatureAdjust != 0)?.TemperatureAdjust ?? 0; }
            set
            {
                if (TemperatureAdjust == value) return;
                m_fixtures.ForEach(a => a.TemperatureAdjust = value);
            }
        }


        public override float TintAdjust
        {
            get { return m_fixtures.FirstOrDefault(a => a.TintAdjust != 0)?.TintAdjust ?? 0; }
            set
            {
                if (TintAdjust == value) return;
                m_fixtures.ForEach(a => a.TintAdjust = value);
            }
        }


        public override byte Blur
        {
            // Reports the highest blur among the fixtures.
            get {
                return m_fixtures.Max(a => a.Blur);
            }
            set
            {
                if (Blur == value) return;
                m_fixtures.ForEach(a => a.Blur = value);
            }
        }


        /// <summary>
        /// The composite keeps its own tag colour in the base class and mirrors it only to the
        /// first fixture; the same holds for Group and Group2 below.
        /// </summary>
        public override Color? TagColor
        {
            get
            {
                return base.TagColor;
            }
            set
            {
                if (TagColor == value) return;
                base.TagColor = value;
                m_fixtures.First().TagColor = value;
            }
        }

        public override string Group
        {
            get
            {
                return base.Group;
            }
            set
            {
                if (Group == value) return;
                base.Group = value;
                m_fixtures.First().Group = value;
            }
        }

        public override string Group2
        {
            get
            {
                return base.Group2;
            }
            set
            {
                if (Group2 == value) return;
                base.Group2 = value;
                m_fixtures.First().Group2 = value;
            }
        }


        public override bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            // Selection is stored locally and also pushed to every inner fixture.
            set
            {
                m_isSelected = value;
                m_fixtures.ForEach(a => a.IsSelected = value);
            }
        }


        /// <summary>
        /// Concatenates each fixture's addresses and points in m_fixtures order, not DMX order, so
        /// the two arrays stay index-aligned across fixtures.
        /// </summary>
        public override void getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] points)
        {
            lock (m_loadingLock)
            {
                var addrs  = new List<DMXAddress>();
                var points_ = new List<Point>();

                foreach (var fixture in m_fixtures)
                {
                    fixture.getDMXAddressesAndPoints(out addresses, out points);
                    addrs.AddRange(addresses);
                    points_.AddRange(points);
                }

                addresses = addrs.ToArray();
                points = points_.ToArray();
            }
        }

        public override EDMXUniverseType DMXUniverseType
        {
            get { return m_fixtures.First().DMXUniverseType; }
            set
            {
                if (DMXUniverseType == value) return;
                foreach (var fixture in m_fixtures) fixture.DMXUniverseType = value;
                updateDMXAddresses();
            }
        }

        /// <summary>
        /// Chains the fixtures in DMX order: each one starts right after the previous one's last
        /// channel. For example, a fixture ending at universe 0, address 299 makes the next one
        /// start at universe 0, address 300. Each fixture keeps its own offset and next-universe
        /// start address.
        /// </summary>
        public override void repatch(int universe, int startAddress, int offset, int startAddressInNextUniverse)
        {
            var s_universe = universe;
            var s_address = startAddress;

            m_areAllStripsPatchedOneAfterAnother = true; // always reconfigure one after another

            foreach (var fixture in getFixturesOrderedByDMX().ToList())
            {
                fixture.repatch(s_universe, s_address, fixture.DMXAddressOffset, fixture.DMXStartAddressInNextUniverse);

                s_universe = fixture.DMXLastUniverse;
                s_address = fixture.DMXLastAddress + 1;
            }

            // The composite is now back to back, so the initial lists are cleared and the cached
            // span is refreshed.
            updateInitialDMX();
            updateDMXAddresses();
        }

        public override int DMXStartUniverse
        {
            get
            {
                return m_dmxStartUniverse;
            }
            // Shifts every fixture by the same number of universes. For example, a span from
            // universe 2 to 5 set to start at 4 moves each fixture by +2, so the span ends at 7.
            // The new span must stay within universes 0 to 32767.
            set
            {
                if (m_dmxStartUniverse == value) return;

                var diffUniverse = value - m_dmxStartUniverse;

                if (m_dmxStartUniverse + diffUniverse < 0) throw new Exception(Localizer.T("Start universe is negative.", constants.StartUniverseNegativeTL));
                if (m_dmxLastUniverse  + diffUniverse >= 32768) throw new DMXPatcher.DMXFullException(m_geometry.NbLeds - 1);

                foreach (var fixture in m_fixtures)
                {
                    fixture.DMXStartUniverse += diffUniverse;
                }

                updateDMXAddresses();
            }
        }

        public override int DMXStartAddress
        {
            get
            {
                return m_dmxStartAddress;
            }
            set
            {
                if (m_dmxStartAddress == value) return;

                // For back-to-back strips, moving the start simply rebuilds the chain from the new
                // address.
                if (m_areAllStripsPatchedOneAfterAnother)
                {
                    repatch(m_dmxStartUniverse, value, 0, m_fixtures.First().DMXStartAddressInNextUniverse);
                }
                else
                {
                    // diffUniverse is used only in the range checks; the actual universe carry for
                    // the other fixtures happens further down.
                    var diffAddress  = value - m_dmxStartAddress;

                    var diffUniverse = 0;

                    if (m_dmxStartAddress + diffAddress < 0)
                    {
                        diffUniverse = -1;
                    }

                    if (m_dmxLastAddress + diffAddress > 511)
                    {
                        diffUniverse = 1;
                    }

                    if (m_dmxStartUniverse + diffUniverse < 0) throw new Exception(Localizer.T("Start universe is negative.", constants.StartUniverseNegativeTL));
                    if (m_dmxLastUniverse  + diffUniverse >= 32768) throw new DMXPatcher.DMXFullException(m_geometry.NbLeds - 1);
                    
                    StripFixture first, last;
                    getFirstAndLastPatchedFixtures(out first, out last);

                    // Only the first patched fixture is moved by the requested amount. The others
                    // are placed from their initial addresses plus the first fixture's total shift
                    // from its own initial address. For example, with initial starts at 1 and 200
                    // in universe 0 and a new start of 101, the shift is 100, so the second
                    // fixture goes to address 300.
                    first.DMXStartAddress += diffAddress;
                    
                    var indexOfFix = m_fixtures.IndexOf(first);
                    var diffAddress2  = first.DMXStartAddress  - m_initialDMXStartAddresses[indexOfFix];
                    var diffUniverse2 = first.DMXStartUniverse - m_initialDMXStartUniverses[indexOfFix];

                    var i = 0;
                    foreach (var fixture in m_fixtures)
                    {
                        if (fixture != first)
                        {
                            var newAddress = diffAddress2 + m_initialDMXStartAddresses[i];

                            var newUniverse = diffUniverse2 + m_initialDMXStartUniverses[i];

                            // Carries overflow into later universes. For example, an address of
                            // 600 becomes universe +1, address 88.
                            if (newAddress > 511)
                            {
                                newUniverse += newAddress / 512;

                                newAddress %= 512;
                            }

                            fixture.DMXStartUniverse = newUniverse;
                            fixture.DMXStartAddress  = newAddress;
                        }

                        i++;
                    }

                    updateDMXAddresses();
                }
            }
        }



        public override int DMXLastUniverse
        {
            get
            {
                return m_dmxLastUniverse;
            }
        }

        public override int DMXLastAddress
        {
            get
            {
                return m_dmxLastAddress;
            }
        }

        public override int DMXAddressOffset
        {
            get
            {
                return m_fixtures.First().DMXAddressOffset;
            }
        }

        public override int DMXStartAddressInNextUniverse
        {
            get
            {
                return m_fixtures.First().DMXStartAddressInNextUniverse;
            }
        }


        public override int DMXBreakUniverseAfter
        {
            get
            {
                return m_fixtures.First().DMXBreakUniverseAfter;
            }
            set
            {
            }
        }

        public override event DMXChangedHandler DMXChanged;

        public override StripGeometry Geometry
        {
            get { return m_geometry; }
        }

        public override uint UpdateVersion
        {
            get
            {
                return m_updateVersion;
            }
        }
        public override event UpdateVersionChangedHandler UpdateVersionChanged;


        /// <summary>
        /// Refreshes the cached path points and bumps the update version whenever the composite
        /// geometry recomputes its points.
        /// </summary>
        void m_geometry_PointsOnPathChanged(StripGeometry strip)
        {
            m_pointsOnPath = m_geometry.PointsOnPath;

            m_updateVersion++;
            UpdateVersionChanged?.Invoke(this);
        }


        private void getFirstAndLastPatchedFixtures(out StripFixture first, out StripFixture last)
        {
            var fixturesOrdered = getFixturesOrderedByDMX();

            first = fixturesOrdered.First();
            last  = fixturesOrdered.Last();
        }

        /// <summary>
        /// Orders fixtures by absolute start channel, universe × 512 + address. For example,
        /// universe 1, address 10 gives 522, which sorts after universe 0, address 511 at 511.
        /// </summary>
        private IEnumerable<StripFixture> getFixturesOrderedByDMX()
        {
            return m_fixtures.OrderBy(a => a.DMXStartUniverse * 512 + a.DMXStartAddress);
        }

        /// <summary>
        /// Caches the span of the whole composite: the start comes from the earliest-starting
        /// fixture and the end from the last address of the latest-starting fixture. It then bumps
        /// the version and raises both change events.
        /// </summary>
        private void updateDMXAddresses()
        {
            StripFixture first, last;
            getFirstAndLastPatchedFixtures(out first, out last);

            m_dmxStartAddress  = first.DMXStartAddress;
            m_dmxStartUniverse = first.DMXStartUniverse;
            m_dmxLastAddress   = last. DMXLastAddress;
            m_dmxLastUniverse  = last. DMXLastUniverse;
            m_updateVersion++;
            DMXChanged?.Invoke(this);
            UpdateVersionChanged?.Invoke(this);
        }

        public override Point getFocusPoint()
        {
            return m_pointsOnPath.First();
        }


        private bool m_isSelected;

        /// <summary>
        /// Inner fixtures in saved order. The initial lists, the save order and the load order all
        /// index into this list.
        /// </summary>
        private List<StripFixture> m_fixtures = new List<StripFixture>();

        private bool m_areAllStripsPatchedOneAfterAnother;
        private StripGeometryComposite m_geometry;

        /// <summary>
        /// One entry per fixture, matched by index, when the strips are not back to back; empty
        /// otherwise.
        /// </summary>
        private List<int> m_initialDMXStartAddresses = new List<int>();
        private List<int> m_initialDMXStartUniverses = new List<int>();


        /// <summary>
        /// Cached DMX span of the whole composite, refreshed only by updateDMXAddresses.
        /// </summary>
        private int m_dmxStartUniverse;
        private int m_dmxStartAddress;

        private int m_dmxLastUniverse;
        private int m_dmxLastAddress;
        private uint m_updateVersion;

        private Point[] m_pointsOnPath = new Point[0];
        private object m_loadingLock = new object();
    }

    /// <summary>
    /// Attribute and node names of a composite in the project file, as the older version wrote
    /// them (createFromNode reads "isComposite"), and the default texts of its messages.
    /// </summary>
    internal static class constants
    {
        public const string CompositeIdTag = "isComposite";
        public const string CompositeTag = "composite";
        public const string GroupTag = "group";
        public const string Group2Tag = "group2";
        public const string RotationTag = "rotation";
        /// <summary>
        /// Element name of each inner fixture's child node in the saved composite.
        /// </summary>
        public const string LineTag = "fixture";
        /// <summary>
        /// Optional attributes on each child that hold its initial start position.
        /// </summary>
        public const string StartUniverseTag = "initialStartUniverse";
        public const string StartAddressTag = "initialStartAddress";
        public const string ImpossibleChangeToRecordedTL = "It is not possible to change LED type because some strips in the composite use a different LED type!";
        public const string ChannelsAndBitsTL = "It is not possible to change LED type because the bit depth must match the channels in DMX.";
        public const string StartUniverseNegativeTL = "Start universe is negative.";
    }
}
