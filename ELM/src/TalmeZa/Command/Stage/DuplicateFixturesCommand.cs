/*
 * Adds NbDuplicates copies of a set of source strips to the stage, each copy moved by the
 * configured offset, re-patched by fixed universe and address offsets, and optionally rotated.
 * Each round after the first clones the previous round's copies, so offsets add up: round k lies k
 * times the offset from the originals. Every round gets its own secondary group name. undo and
 * redo remove and re-add the same created fixtures; on failure, every copy added so far is removed
 * before the error is rethrown.
 */
#region
using TalmeZa.Model;
using TalmeZa.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using static TalmeZa.Model.StripGeometry;
#endregion

namespace TalmeZa.Command.Stage
{
    using ViewModel = TalmeZa.View.Stage.DuplicateStripsDialog.ViewModel;

    public class DuplicateFixturesCommand : Command
    {
        private TalmeZa.Model.Stage m_stage;
        private List<StripFixture> m_fixtures;
        private ViewModel m_newConfig;
        /// <summary>
        /// The list is copied, so later changes to the caller's list do not alter which strips are
        /// duplicated.
        /// </summary>
        private List<StripFixture> m_sourcefixtures;

        public DuplicateFixturesCommand(TalmeZa.Model.Stage stage, ViewModel newConfig, List<StripFixture> sourcefixtures)
        {
            m_stage = stage;
            m_newConfig = newConfig;
            m_sourcefixtures = new List<StripFixture>(sourcefixtures);
        }

        public bool execute()
        {
            m_fixtures = new List<StripFixture>();

            double rotate = m_newConfig.Rotation;
            int universeOffset = m_newConfig.DMXUniverseOffset;
            int addressOffset = m_newConfig.DMXAddressOffset;
            // "duplicate" is the default secondary group name when none is given.
            string fixtureGroup = m_newConfig.Group2 != "" ? m_newConfig.Group2 : "duplicate";

            int duplicate = 0;

            try
            {
                for (duplicate = 0; duplicate < m_newConfig.NbDuplicates; duplicate++)
                {
                    int fixtureIndex = 0;
                    List<StripFixture> newFixtures = new List<StripFixture>();

                    int id;
                    string usedGroup = fixtureGroup;

                    if (m_newConfig.NbDuplicates > 1)
                    {
                        // With several rounds, each round asks for a name based on fixtureGroup
                        // that is not yet used as a Group2 on the stage. Earlier rounds' strips
                        // are already on the stage, so each round gets a different name.
                        usedGroup = ViewConstants.findUniqueItemName(fixtureGroup, m_stage.Fixtures.Select(f => f.Group2), out id);
                    }

                    foreach (StripFixture originalStrip in m_sourcefixtures)
                    {
                        StripFixture source = originalStrip;
                        if (duplicate > 0)
                        {
                            // At the start of round k the list holds k*n copies, so this index
                            // points at the copy in the same position in round k-1, e.g. n=3 in
                            // round 2 reads indices 3, 4 and 5 as each new copy is added.
                            source = m_fixtures[m_fixtures.Count - m_sourcefixtures.Count];
                        }

                        StripFixture newStrip = source.clone(1, 1, m_newConfig.OffsetX, m_newConfig.OffsetY);
                        // An empty group keeps the group copied from the source.
                        if (m_newConfig.Group != "")
                        {
                            // we use a group if we specify one
                            // else we keep the fixture group
                            newStrip.Group = m_newConfig.Group;
                        }
                        newStrip.Group2 = usedGroup;
                        // The offsets are added to the source's patch, so round k is shifted by k
                        // times each offset from the originals.
                        newStrip.DMXStartUniverse += universeOffset;
                        newStrip.DMXStartAddress += addressOffset;

                        Model.Stage stage = (Model.Stage)m_stage;
                        stage.addFixture(newStrip);
                        m_fixtures.Add(newStrip);
                        newFixtures.Add(newStrip);

                        fixtureIndex++;
                    }

                    if (rotate != 0)
                    {
                        Point center = new Point(0, 0);
                        // With no positional offset the copies start where the originals are, so
                        // the originals supply the center; otherwise this round's copies do.
                        List<StripFixture> stripsForCenter = m_newConfig.OffsetX == 0 && m_newConfig.OffsetY == 0 ? m_sourcefixtures : newFixtures;
                        if (m_newConfig.RotationCenter == ViewModel.ERotationCenter.center)
                        {
                            center = StripGeometry.computeCenter(StripGeometry.computeBounds(stripsForCenter.Select(s => s.Geometry)));
                        }
                        else if (m_newConfig.RotationCenter == ViewModel.ERotationCenter.start)
                        {
                            center = stripsForCenter.First().Geometry.PointsOnPath.First();
                        }
                        else if (m_newConfig.RotationCenter == ViewModel.ERotationCenter.end)
                        {
                            // If none of the three center modes matches, the center stays at (0,0)
                            // before the offset below is added.
                            center = stripsForCenter.Last().Geometry.PointsOnPath.Last();
                        }
                        center.Offset(m_newConfig.RotateOffsetCenterX, m_newConfig.RotateOffsetCenterY);

                        foreach (StripFixture strip in newFixtures)
                        {
                            strip.Geometry.TransformCenter = center;
                            // Rotation is added to the existing angle, and every strip of the
                            // round turns about the same center.
                            strip.Geometry.RotationDegrees += rotate;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rollback removes every copy added so far, clears the list, and rethrows with the
                // 1-based round number.
                undo();
                m_fixtures = new List<StripFixture>();
                throw new Exception(string.Format("Error creating duplicate #{0}", duplicate + 1), e);
            }
            return m_fixtures.Count > 0;
        }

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
                return "Duplicate strips";
            }
        }

        public List<StripFixture> Fixtures
        {
            get
            {
                return m_fixtures;
            }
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
