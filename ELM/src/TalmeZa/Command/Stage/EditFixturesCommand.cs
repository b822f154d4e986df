/*
 * Applies edit-dialog settings to a list of strips and records XML snapshots of every strip before
 * and after the change. Undo and redo reload a snapshot onto the same strip objects. Each property
 * is written only if the dialog differs from the first strip. DMX patching is either rebuilt so
 * the strips follow one another, or shifted by the distance between the dialog's start and the
 * first strip's start.
 */
#region
using TalmeZa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
#endregion

namespace TalmeZa.Command.Stage
{
    using ViewModel = TalmeZa.View.Stage.EditStripsDialog.ViewModel;

    public class EditFixturesCommand : Command
    {
        private TalmeZa.Model.Stage m_stage;
        private List<StripFixture> m_fixtures;
        private ViewModel m_newConfig;
        private bool m_dmxBreakAfterEachStripUpdated;

        private XmlNode m_originalConfigNode;
        /// <summary>
        /// Each snapshot has one child per strip, in the order of m_fixtures, which loadConfigNode
        /// relies on.
        /// </summary>
        private XmlNode m_modifiedConfigNode;

        public EditFixturesCommand(TalmeZa.Model.Stage stage, ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated)
        {
            m_stage = stage;
            m_newConfig = newConfig;
            m_fixtures = new List<StripFixture>(fixtures);
            m_dmxBreakAfterEachStripUpdated = dmxBreakAfterEachStripUpdated;
        }

        public bool execute()
        {
            // Taken before any change so both undo and the failure path can restore the original
            // state.
            m_originalConfigNode = backupFixtures(m_fixtures);

            int currentStartUniverse = m_newConfig.DMXStartUniverse - m_newConfig.MinStartUniverse;
            int currentStartAddress = m_newConfig.DMXStartAddress - 1;
            // The shift between the dialog start and the first strip's start, e.g. dialog universe
            // 3 with minimum 1 and first strip universe 0 gives 2; dialog address 10 and first
            // strip address 4 gives 10-4-1=5.
            int spaceUniverse = m_newConfig.DMXStartUniverse - m_newConfig.MinStartUniverse - m_fixtures.First().DMXStartUniverse;
            int spaceAddress = m_newConfig.DMXStartAddress - m_fixtures.First().DMXStartAddress - 1;
            // Each flag compares the dialog with the first strip only, so a field is written to
            // all strips only when it differs from that strip's value.
            bool groupUpdated = m_newConfig.Group != m_fixtures.First().Group;
            bool group2Updated = m_newConfig.Group2 != m_fixtures.First().Group2;
            bool stripTypeUpdated = m_newConfig.StripType != m_fixtures.First().Geometry.StripType;
            bool nbLedsUpdated = m_newConfig.NbLeds != m_fixtures.First().Geometry.NbLeds;
            bool ledTypeUpdated = m_newConfig.LEDType != m_fixtures.First().LEDType;
            bool dmxUniverseTypeUpdated = m_newConfig.DMXUniverseType != m_fixtures.First().DMXUniverseType;
            // True in LED break mode with a different count, or in strip break mode while the
            // first strip still has a per-LED break.
            bool dmxBreakAfterLedsUpdated = (m_newConfig.DMXBreakUniverseMode == ViewModel.EDMXBreakUniverseMode.LEDs && m_newConfig.DMXBreakUniverseAfter != m_fixtures.First().DMXBreakUniverseAfter) || (m_newConfig.DMXBreakUniverseMode == ViewModel.EDMXBreakUniverseMode.strip && m_fixtures.First().DMXBreakUniverseAfter != 0);
            // Re-patching happens when channels per LED change, the LED count changes, break
            // settings change across several strips, the caller reports a per-strip break change,
            // or a re-patch is requested.
            bool patchingUpdated = DMXPatcher.nbChannelsFor(m_newConfig.LEDType) != DMXPatcher.nbChannelsFor(m_fixtures.First().LEDType) || nbLedsUpdated || (m_fixtures.Count > 1 && (dmxBreakAfterLedsUpdated || m_dmxBreakAfterEachStripUpdated)) || m_newConfig.RePatch;

            try
            {
                int stripnum = 0;
                foreach (StripFixture strip in m_fixtures)
                {
                    if (groupUpdated)
                    {
                        strip.Group = m_newConfig.Group;
                    }
                    if (group2Updated)
                    {
                        strip.Group2 = m_newConfig.Group2;
                    }
                    if (stripTypeUpdated)
                    {
                        strip.Geometry.StripType = m_newConfig.StripType;
                    }
                    if (dmxUniverseTypeUpdated)
                    {
                        strip.DMXUniverseType = m_newConfig.DMXUniverseType;
                    }
                    if (dmxBreakAfterLedsUpdated)
                    {
                        strip.DMXBreakUniverseAfter = m_newConfig.DMXBreakUniverseMode == ViewModel.EDMXBreakUniverseMode.LEDs ? m_newConfig.DMXBreakUniverseAfter : 0;
                    }
                    if (nbLedsUpdated)
                    {
                        strip.Geometry.NbLeds = m_newConfig.NbLeds;
                    }
                    if (ledTypeUpdated)
                    {
                        strip.LEDType = m_newConfig.LEDType;
                    }
                    // LED count and type are assigned above, before this step, so the last
                    // universe and address read here reflect those changes. Chaining follows the
                    // same per-strip universe break rule as strip creation.
                    if (patchingUpdated)
                    {
                        strip.DMXStartUniverse = currentStartUniverse;
                        strip.DMXStartAddress = currentStartAddress;
                        if (m_newConfig.DMXBreakUniverseMode == ViewModel.EDMXBreakUniverseMode.strip && m_newConfig.DMXBreakUniverseAfter > 0 && (stripnum % m_newConfig.DMXBreakUniverseAfter == m_newConfig.DMXBreakUniverseAfter - 1))
                        {
                            currentStartUniverse = strip.DMXLastUniverse + 1;
                            currentStartAddress = 0;
                        }
                        else
                        {
                            currentStartUniverse = strip.DMXLastUniverse;
                            currentStartAddress = strip.DMXLastAddress + 1;
                        }
                    }
                    else
                    {
                        int dmxStartUniverse = strip.DMXStartUniverse + spaceUniverse;
                        int dmxStartAddress = strip.DMXStartAddress + spaceAddress;
                        // An address shifted below 0 is taken from the previous universe; below
                        // universe 0 the strip starts at universe 0, address 0.
                        if (dmxStartAddress < 0)
                        {
                            // e.g. an address of -5 gives a carry of -1, so the universe drops by
                            // one and the address becomes 507; -600 gives a carry of -2 and
                            // address 424.
                            int universeCarry = (int)Math.Floor(dmxStartAddress / 512.0);
                            dmxStartUniverse += universeCarry;
                            dmxStartAddress -= universeCarry * 512;
                        }
                        if (dmxStartUniverse < 0)
                        {
                            dmxStartUniverse = 0;
                            dmxStartAddress = 0;
                        }
                        strip.DMXStartUniverse = dmxStartUniverse;
                        strip.DMXStartAddress = dmxStartAddress;
                    }
                    stripnum++;
                }

                // The after-edit snapshot is what redo reloads.
                m_modifiedConfigNode = backupFixtures(m_fixtures);
            }
            catch (Exception)
            {
                // Restores the original snapshot onto every strip and rethrows.
                undo();
                throw;
            }

            return m_fixtures.Count > 0;
        }

        public void undo()
        {
            loadConfigNode(m_originalConfigNode);
        }

        public void redo()
        {
            loadConfigNode(m_modifiedConfigNode);
        }

        public string Name
        {
            get
            {
                return "Edit strips";
            }
        }

        /// <summary>
        /// Reloads the snapshot by position, so the strip list must still have the same order it
        /// had when the snapshot was taken.
        /// </summary>
        private void loadConfigNode(XmlNode node)
        {
            int strip = 0;
            foreach (XmlNode fixtureNode in node.ChildNodes)
            {
                m_fixtures[strip].load(fixtureNode, 1, 1);
                strip++;
            }
        }

        private XmlNode backupFixtures(List<StripFixture> fixtures)
        {
            // A new root under a fresh document, with one fixture child saved per strip in list
            // order.
            XmlNode root = new XmlDocument().createChild("root");
            foreach (StripFixture fixture in fixtures)
            {
                fixture.save(root.createChild("fixture"), true);
            }
            return root;
        }

        public bool canMerge(Command other)
        {
            return false;
        }

        public void merge(Command other)
        {
        }
    }
}
