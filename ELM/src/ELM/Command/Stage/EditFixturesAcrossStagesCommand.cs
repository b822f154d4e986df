/*
 * Applies a fixture configuration edit to one stage and copies it onto fixtures on other stages
 * that cover the same DMX range, as a single undoable step. The constructor pairs the edited
 * fixtures with their counterparts on each other stage once, up front. execute runs an
 * EditFixturesCommand on the main stage and, only if that succeeds, builds a composite command for
 * each other stage with matches and runs it through that stage's view model. undo and redo go
 * through the main command first, then act on each other stage only while that stage still has the
 * recorded command on top of its undo or redo stack.
 */
namespace ELM.Command.Stage
{
    using ELM.Model;
    using static ELM.View.Stage.EditStripsDialog;
    using ELM.ViewModel.Stage;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class EditFixturesAcrossStagesCommand : FixtureCommand, Command
    {
        #region Members
        private Stage m_stage;
        private List<StageViewModel> m_otherStages;
        private List<StripFixture> m_fixtures;
        /// <summary>
        /// One entry per other stage, in the same order as m_otherStages, with null for stages that
        /// had no matches; undo and redo pair entries with stages by index, so this order must
        /// hold.
        /// </summary>
        private List<Command> m_otherStagesCommands = new List<Command>();
        private ViewModel m_newConfig;
        private bool m_dmxBreakAfterEachStripUpdated;
        private EditFixturesCommand m_editFixtureCommand;

        private List<EditFixturesCommand> m_otherStageCommands = new List<EditFixturesCommand>();
        /// <summary>
        /// Built once in the constructor, so fixtures added or moved on other stages later are not
        /// matched again.
        /// </summary>
        private Dictionary<Stage, List<Tuple<StripFixture, StripFixture>>> m_matches;

        public IEnumerable<StripFixture> OriginalFixtures
        {
            get { return m_fixtures; }
        }

        public IEnumerable<StripFixture> ModifiedFixtures
        {
            // Falls back to the original list until execute has created the edit command.
            get { return m_editFixtureCommand?.ModifiedFixtures ?? m_fixtures; }
        }

        #endregion

        public EditFixturesAcrossStagesCommand(Stage stage, IEnumerable<StageViewModel> otherStages, ViewModel newConfig, List<StripFixture> fixtures, bool dmxBreakAfterEachStripUpdated)
        {
            m_stage = stage;
            m_otherStages = new List<StageViewModel>(otherStages);
            m_newConfig = newConfig;
            m_fixtures = new List<StripFixture>(fixtures);
            m_dmxBreakAfterEachStripUpdated = dmxBreakAfterEachStripUpdated;

            m_matches = enumerateMatchingFixtures(otherStages, fixtures, out var _, out var _);
        }

        /// <summary>
        /// A pair is made when a non-proxy fixture on the other stage has the same composite flag,
        /// universe type, start universe and address, and last universe and address. For example, a
        /// fixture spanning universe 1 address 1 to universe 1 address 510 matches only a fixture
        /// with exactly that span. Each stage gets a list even when it is empty, and
        /// nbMatchingFixtures counts pairs, so one fixture matching two others adds two.
        /// </summary>
        public static Dictionary<Stage, List<Tuple<StripFixture, StripFixture>>> enumerateMatchingFixtures(IEnumerable<StageViewModel> stages, List<StripFixture> fixtures, out int nbMatchingStages, out int nbMatchingFixtures)
        {
            nbMatchingStages = 0;
            nbMatchingFixtures = 0;

            Dictionary<Stage, List<Tuple<StripFixture, StripFixture>>> matches = new Dictionary<Stage, List<Tuple<StripFixture, StripFixture>>>(stages.Count());
            foreach (StageViewModel otherStage in stages)
            {
                List<Tuple<StripFixture, StripFixture>> matchingFixtures = new List<Tuple<StripFixture, StripFixture>>(fixtures.Count);
                foreach (StripFixture fixture in fixtures)
                {
                    foreach (StripFixture otherFixture in otherStage.Model.Fixtures)
                    {
                        if (otherFixture.IsProxy)
                            continue;
                        // Keeps an edited proxy from being paired with the fixture it stands for.
                        if (fixture.IsProxy && fixture.ProxiedFixture == otherFixture)
                            continue;

                        if (fixture.IsComposite == otherFixture.IsComposite &&
                            fixture.DMXUniverseType == otherFixture.DMXUniverseType &&
                            fixture.DMXStartUniverse == otherFixture.DMXStartUniverse &&
                            fixture.DMXStartAddress == otherFixture.DMXStartAddress &&
                            fixture.DMXLastUniverse == otherFixture.DMXLastUniverse &&
                            fixture.DMXLastAddress == otherFixture.DMXLastAddress)
                        {
                            matchingFixtures.Add(new Tuple<StripFixture, StripFixture>(fixture, otherFixture));
                            ++nbMatchingFixtures;
                        }
                    }
                }
                matches[otherStage.Model] = matchingFixtures;
                if (matchingFixtures.Count > 0)
                    ++nbMatchingStages;
            }

            return matches;
        }

        public bool execute()
        {
            try
            {
                // Apply to the current stage
                m_editFixtureCommand = new EditFixturesCommand(m_stage, m_newConfig, m_fixtures, m_dmxBreakAfterEachStripUpdated);

                if (m_editFixtureCommand.execute())
                {
                    mirrorConfigsOnOtherStages();
                }
                // The result depends only on whether fixtures were given, not on whether the edit
                // itself succeeded.
                return m_fixtures.Count > 0;
            }
            catch (Exception)
            {
                // Rolls back any partial work before rethrowing; undo does nothing if the edit
                // command was never created.
                undo();
                throw;
            }
        }
        public void undo()
        {
            if (m_editFixtureCommand != null)
            {
                m_editFixtureCommand.undo();

                // Check that we can undo the other stages only if they are currently at the same undo point.
                for (int i = 0; i < m_otherStagesCommands.Count; ++i)
                {
                    StageViewModel vm = m_otherStages[i];
                    Command cmdExecuted = m_otherStagesCommands[i];
                    // The identity check skips the stage when something else has been done there
                    // since, so a later command is not undone by mistake.
                    if (cmdExecuted != null && vm.peekUndo() == cmdExecuted)
                        vm.undo();
                }
            }
        }
        public void redo()
        {
            if (m_editFixtureCommand != null)
            {
                m_editFixtureCommand.redo();

                // Check that we can redo the other stages only if they are currently at the same redo point.
                for (int i = 0; i < m_otherStagesCommands.Count; ++i)
                {
                    StageViewModel vm = m_otherStages[i];
                    Command cmdExecuted = m_otherStagesCommands[i];
                    // Same guard as in undo, matched against the stage's redo stack.
                    if (cmdExecuted != null && vm.peekRedo() == cmdExecuted)
                        vm.redo();
                }
            }
        }
        public string Name { get { return "stage.undo.EditFixturesAcrossStages"; } }

        private void mirrorConfigsOnOtherStages()
        {
            foreach (StageViewModel otherStage in m_otherStages)
            {
                CompositeCommand cmd = null;

                // The lookup is keyed by the stage model, which is the key
                // enumerateMatchingFixtures used.
                List<Tuple<StripFixture, StripFixture>> matches = m_matches[otherStage.Model];

                // Execute an identical command on the other stage
                if (matches != null && matches.Count > 0)
                {
                    cmd = new CompositeCommand();
                    cmd.add(new MirrorFixtureConfigsCommand(matches));

                    // Reverse LEDs
                    if (m_newConfig.ReverseLEDs)
                    {
                        cmd.add(EditFixturesCommand.reverseControlPoints(matches.Select(a => a.Item2).ToList()));
                    }

                    // Mirroring and LED reversal run through the stage. The split and join steps
                    // run afterwards on the mirrored fixtures and are added to this same
                    // composite, so it holds every change made on that stage.
                    otherStage.executeCommand(cmd);

                    // Split strips
                    if (m_newConfig.SplitStrips)
                    {
                        Command splitStripsCommand = EditFixturesCommand.splitStrips(m_newConfig.SplitStripsLEDIndex, matches.Select(a => a.Item2).ToList(), otherStage.Model, out List<StripFixture> resultingStrips);
                        splitStripsCommand.execute();
                        cmd.add(splitStripsCommand);
                    }

                    // Join strips
                    if (m_newConfig.JoinStrips)
                    {
                        Command joinStripsCommand = EditFixturesCommand.joinStrips(matches.Select(a => a.Item2).ToList(), otherStage.Model, out List<StripFixture> resultingStrips);
                        joinStripsCommand.execute();
                        cmd.add(joinStripsCommand);
                    }
                }

                // null is added for stages without matches to keep the list aligned with
                // m_otherStages.
                m_otherStagesCommands.Add(cmd);
            }
        }

        public bool canMerge(Command other)
        {
            // Never merged, so each cross-stage edit stays its own undo step.
            return false;
        }
        public void merge(Command other) { }
    }
}
