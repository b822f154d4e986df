/*
 * Edits the selected strips on one stage through EditFixturesCommand, then copies their resulting
 * configuration to matching strips on other stages. Matches are found once in the constructor,
 * before the edit, by comparing universe type and start and last universe and address. Each copy
 * runs as a MirrorFixtureConfigsCommand through that stage's view model. Undo reverts the edit and
 * then mirrors again, which pushes the restored settings out to the matched strips.
 */
#region
using TalmeZa.Model;
using TalmeZa.ViewModel.Stage;
using System;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace TalmeZa.Command.Stage
{
    using ViewModel = TalmeZa.View.Stage.EditStripsDialog.ViewModel;

    public class EditFixturesAcrossStagesCommand : Command
    {
        private TalmeZa.Model.Stage m_stage;
        private List<StageViewModel> m_otherStages;
        private List<StripFixture> m_fixtures;
        private ViewModel m_newConfig;
        private bool m_dmxBreakAfterEachStripUpdated;

        private EditFixturesCommand m_editFixtureCommand;
        private bool m_executed;
        /// <summary>
        /// For each other stage, the pairs of (edited strip, matching strip on that stage).
        /// </summary>
        private Dictionary<Model.Stage, List<Tuple<StripFixture, StripFixture>>> m_matches;

        public EditFixturesAcrossStagesCommand(TalmeZa.Model.Stage stage, IEnumerable<StageViewModel> otherStages, ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated)
        {
            m_stage = stage;
            m_otherStages = new List<StageViewModel>(otherStages);
            m_newConfig = newConfig;
            m_fixtures = new List<StripFixture>(fixtures);
            m_dmxBreakAfterEachStripUpdated = dmxBreakAfterEachStripUpdated;

            int nbMatchingStages, dummy;
            // Matching runs before any edit, so it uses the strips' original patch; the counts are
            // not used here.
            m_matches = enumerateMatchingFixtures(otherStages, fixtures, out nbMatchingStages, out dummy);
        }

        /// <summary>
        /// Every stage gets an entry, which may be empty. One strip can match several strips on a
        /// stage, and each pair counts once, e.g. two strips each matching one strip on two of
        /// three stages gives 2 matching stages and 4 matching fixtures.
        /// </summary>
        public static Dictionary<TalmeZa.Model.Stage, List<Tuple<StripFixture, StripFixture>>> enumerateMatchingFixtures(IEnumerable<StageViewModel> stages, List<StripFixture> fixtures, out int nbMatchingStages, out int nbMatchingFixtures)
        {
            nbMatchingStages = 0;
            nbMatchingFixtures = 0;

            Dictionary<Model.Stage, List<Tuple<StripFixture, StripFixture>>> result = new Dictionary<Model.Stage, List<Tuple<StripFixture, StripFixture>>>(stages.Count());

            foreach (StageViewModel stageViewModel in stages)
            {
                List<Tuple<StripFixture, StripFixture>> fixtureMatches = new List<Tuple<StripFixture, StripFixture>>(fixtures.Count);
                foreach (StripFixture fixture in fixtures)
                {
                    foreach (StripFixture stageFixture in stageViewModel.Model.Fixtures)
                    {
                        if (fixture.DMXUniverseType == stageFixture.DMXUniverseType && fixture.DMXStartUniverse == stageFixture.DMXStartUniverse && fixture.DMXStartAddress == stageFixture.DMXStartAddress && fixture.DMXLastUniverse == stageFixture.DMXLastUniverse && fixture.DMXLastAddress == stageFixture.DMXLastAddress)
                        {
                            fixtureMatches.Add(new Tuple<StripFixture, StripFixture>(fixture, stageFixture));
                            nbMatchingFixtures++;
                        }
                    }
                }
                result[stageViewModel.Model] = fixtureMatches;
                if (fixtureMatches.Count > 0)
                {
                    nbMatchingStages++;
                }
            }
            return result;
        }

        public bool execute()
        {
            try
            {
                // A new inner command is created on each execute, and undo and redo act on it.
                m_editFixtureCommand = new EditFixturesCommand(m_stage, m_newConfig, m_fixtures, m_dmxBreakAfterEachStripUpdated);

                if (m_editFixtureCommand.execute())
                {
                    m_executed = true;
                    // Mirroring runs only if the edit reported success, and m_executed records
                    // that it did.
                    mirrorConfigsOnOtherStages();
                }

                return m_fixtures.Count > 0;
            }
            catch (Exception)
            {
                // Reverts whatever was applied and rethrows with the original stack trace.
                undo();
                throw;
            }
        }

        public void undo()
        {
            if (m_editFixtureCommand != null)
            {
                m_editFixtureCommand.undo();
                if (m_executed)
                {
                    // After the inner undo the edited strips hold their original settings again,
                    // so mirroring copies those back to the other stages.
                    mirrorConfigsOnOtherStages();
                }
            }
        }

        public void redo()
        {
            if (m_editFixtureCommand != null)
            {
                m_editFixtureCommand.redo();
                mirrorConfigsOnOtherStages();
            }
        }

        public string Name
        {
            get
            {
                return "Edit strips";
            }
        }

        private void mirrorConfigsOnOtherStages()
        {
            foreach (StageViewModel stageViewModel in m_otherStages)
            {
                // The keys come from the same stages passed to the constructor, so the lookup
                // finds an entry; empty lists are skipped.
                List<Tuple<StripFixture, StripFixture>> matches = m_matches[stageViewModel.Model];
                if (matches != null && matches.Count > 0)
                {
                    MirrorFixtureConfigsCommand command = new MirrorFixtureConfigsCommand(matches);
                    stageViewModel.executeCommand(command);
                }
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
