/*
 * Imports one or more CSV files of LED positions and DMX settings as a new stage. Each file's rows
 * are read, grouped into runs that become strip fixtures, and the runs are bundled by DMX sequence
 * and then per file. The stage is sized to the largest file extents and added to the console.
 * execute records the created stage and fixtures in shared fields, which undo and redo use to
 * remove or re-add that stage.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using ELM.Model;
using ELM.View;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using static ELM.Model.DMXPatcher;


namespace ELM.Command.Stage
{
    /// <summary>
    /// Undoable command that builds a whole stage from CSV files, exposing the created strips
    /// through the FixtureCommand properties.
    /// </summary>
    public class ImportCsvCommand : FixtureCommand, Command
    {
        IMainView m_view;
        private List<string> m_csvFiles;

        /// <summary>
        /// The file list is copied, so later changes to the caller's sequence do not affect the
        /// import.
        /// </summary>
        public ImportCsvCommand(IMainView view, IEnumerable<string> csvFiles)
        {
            m_view = view;
            m_csvFiles = csvFiles.ToList();
        }

        /// <summary>
        /// Nothing existed before the import, so there are no original fixtures to restore.
        /// </summary>
        public IEnumerable<StripFixture> OriginalFixtures
        {
            get { return new StripFixture[0]; }
        }

        /// <summary>
        /// Holds the strips only after execute has finished without being cancelled; before that it
        /// is null.
        /// </summary>
        public IEnumerable<StripFixture> ModifiedFixtures
        {
            get { return m_fixtures; }
        }

        public ELM.Model.Stage Stage
        {
            get { return m_stage; }
        }

        /// <summary>
        /// Returns true only when the work reported success and at least one strip was created. If
        /// anything throws, any stage already added is removed before the exception is passed on.
        /// </summary>
        public bool execute()
        {
            try
            {
                WorkProgress progress = new WorkProgress();

                bool result = ViewConstants.executeNowOrInThread(true, progress =>
                {
                    progress.Title = Localizer.T("D_StageCreation", "D_ImportingCSV");

                    List<CsvFileModel> models = new List<CsvFileModel>();

                    foreach (String filepath in m_csvFiles)
                    {
                        if (progress.IsCancelled)
                            return;

                        progress.SubTitle = Path.GetFileNameWithoutExtension(filepath) + Localizer.T("D_Creation");

                        // A bad file is skipped with a warning only when several files are
                        // imported. A single file's error is rethrown, so the import fails.
                        try
                        {
                            models.Add(loadCsvModel(filepath, progress));
                        }
                        catch (Exception ex)
                        {
                            if (m_csvFiles.Count > 1)
                                progress.logWarning("CSV file " + filepath + " ignored. " + Constants.formatException(ex, Localizer.T("D_Details")));
                            else
                                throw;
                        }

                        // Loading fills the first half of the bar. For example, with 2 files,
                        // after the first one the value is 1 / 2 * 100 * 0.5 = 25.
                        progress.Percent = (int)(((double)models.Count / m_csvFiles.Count) * 100 * 0.5);
                    }

                    if (!models.Any())
                        return;

                    // The stage must hold the widest and the tallest file, which need not be the
                    // same file.
                    int gridSize = models.Max(a => a.Width);
                    int gridSize2 = models.Max(a => a.Height);

                    List<StripFixture> strips = new List<StripFixture>();

                    int curModel = 0;

                    progress.SubTitle = Localizer.T("D_StageCreation", "D_CreatingFixtures");

                    foreach (CsvFileModel model in models)
                    {
                        if (progress.IsCancelled)
                            return;

                        model.Strips = createStripsForModel(model);
                        strips.AddRange(model.Strips);

                        curModel++;
                        // Fixture creation fills the second half, from 50 upward.
                        progress.Percent = 50 + (int)(((double)curModel / m_csvFiles.Count) * 100 * 0.5);
                    }

                    // Each dimension is clamped to between 2 and 50000 cells.
                    ELM.Model.Stage stage = new ELM.Model.Stage(
                        (int)Constants.restrainValue(gridSize, 2, 50000),
                        (int)Constants.restrainValue(gridSize2, 2, 50000));

                    // A single file names the stage after itself. Several files use a generic
                    // localized name. Either way the name is made unique among existing stages.
                    stage.Name = ViewConstants.findUniqueItemNameIfDuplicated(
                        m_csvFiles.Count == 1 ? models.First().Name : Localizer.T("D_StageCreation", "D_ImportedCSVStage"),
                        m_view.StagesViewModel.Stages.Select(a => a.Name), out _);

                    stage.addFixtures(strips, false);

                    progress.SubTitle = Localizer.T("D_StageCreation", "D_CreatingBundles");

                    foreach (CsvFileModel model in models)
                    {
                        createBundlesForModel(model, stage);
                    }

                    // Cancelling during bundling returns before the results are stored or the
                    // stage is added.
                    if (progress.IsCancelled)
                        return;

                    m_fixtures = strips;
                    m_view.Console.addStage(stage);
                    m_stage = stage;
                }, progress);

                if (progress.Warnings.Count > 0 && !progress.IsCancelled)
                {
                    WarningsWindow w = new WarningsWindow(
                        Localizer.T("D_StageCreation", "D_ImportingCSVStageError"),
                        progress.Warnings);
                    w.ShowDialog();
                }

                // A false result from the work, or an empty or unset fixture list, makes the
                // command report failure.
                return result ? m_fixtures != null && m_fixtures.Count > 0 : false;
            }
            catch (Exception)
            {
                undo();
                throw;
            }
        }
        /// <summary>
        /// Per-file result. Strips is filled later from StripsLeds in the same order, and
        /// createBundlesForModel relies on that index alignment.
        /// </summary>
        private class CsvFileModel
        {
            public String Name { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }

            public List<List<CsvRow>> StripsLeds { get; set; }
            public List<StripFixture> Strips { get; set; }
        }

        /// <summary>
        /// X and Y start at 0, so a file without those columns places points at 0. An empty cell
        /// makes them null, and grouping fills them in later. Other fields stay null when absent.
        /// </summary>
        private class CsvRow
        {
            public double? X = 0;
            public double? Y = 0;

            /// <summary>
            /// Index of the DMX-continuous run this row belongs to. It is raised whenever the
            /// addressing jumps.
            /// </summary>
            public int DMXSequence;
            public StripFixture.EDMXUniverseType? DMXUniverseType;
            public StripFixture.ELEDType? LEDType;
            public int? DMXAddress;
            public int? DMXUniverse;
            public String Group1;
            public String Group2;

            /// <summary>
            /// When set on a group's first row, the group becomes a points strip rather than a
            /// line.
            /// </summary>
            public bool IsPoint;
        }

        /// <summary>
        /// Width and Height are the ceiling of the largest coordinate plus 1. For example, a
        /// largest X of 9.2 gives 10.2, which becomes 11. A file with no readable rows makes Max
        /// throw, which execute treats as a failed file.
        /// </summary>
        CsvFileModel loadCsvModel(String path, WorkProgress progress)
        {
            List<CsvRow> rows = readAllRows(path, progress);
            List<List<CsvRow>> strips = groupRowsIntoLogicalStripsAndFillMissingAttributes(rows);

            if (strips.Count > 1000)
                progress.logWarning("There are " + strips.Count + " strips in " + path + ". Consider using a smaller number for better performances. Each strip is composed of primitives of a same group, multiple of 4 consecutive adresses, of a same universe, with no gap, no direction change, no direction switch and with the same type of LED.");

            String name = Path.GetFileNameWithoutExtension(path);
            double gs = rows.Max(a => a.X.Value) + 1;
            double gs2 = rows.Max(a => a.Y.Value) + 1;

            return new CsvFileModel
            { Name = name, Width = (int)Math.Ceiling(gs), Height = (int)Math.Ceiling(gs2), StripsLeds = strips };
        }

        /// <summary>
        /// The first record is taken as the header. Each following row is parsed on its own, and a
        /// failing row is logged with its raw row number and skipped.
        /// </summary>
        List<CsvRow> readAllRows(String path, WorkProgress progress)
        {
            List<CsvRow> result = new List<CsvRow>();

            using (var reader = new StreamReader(path))
            using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
            {
                csv.Read();
                csv.ReadHeader();

                while (csv.Read())
                {
                    try
                    {
                        result.Add(readNextRow(csv, progress, path));
                    }
                    catch (Exception ex)
                    {
                        progress.logWarning("Row " + csv.Context.Parser.RawRow + " of " + path + " ignored. " + Constants.formatException(ex, "Details:"));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Headers are matched after trimming and lowercasing, so "DMXAddress " and "dmxaddress"
        /// both match. Unknown columns are ignored. A value that cannot be converted is logged, and
        /// that field keeps its default.
        /// </summary>
        CsvRow readNextRow(CsvReader csv, WorkProgress progress, String path)
        {
            CsvRow row = new CsvRow();

            foreach (var header in csv.Context.Reader.HeaderRecord)
            {
                try
                {
                    String hdLower = header.Trim().ToLowerInvariant();

                    switch (hdLower)
                    {
                        case "x":
                            row.X = csv.GetField<double?>(header);
                            break;

                        case "y":
                            row.Y = csv.GetField<double?>(header);
                            break;

                        case "dmxuniversetype":
                            row.DMXUniverseType = csv.GetField<StripFixture.EDMXUniverseType?>(header);
                            break;

                        case "ledtype":
                            row.LEDType = csv.GetField<StripFixture.ELEDType?>(header);
                            break;

                        case "dmxaddress":
                            row.DMXAddress = csv.GetField<int?>(header);
                            break;

                        case "dmxuniverse":
                            row.DMXUniverse = csv.GetField<int?>(header);
                            break;

                        case "group1":
                            row.Group1 = csv.GetField<String>(header);
                            break;

                        case "group2":
                            row.Group2 = csv.GetField<String>(header);
                            break;
                    }
                }
                catch (TypeConverterException ex)
                {
                    progress.logWarning("Text value " + ex.Text + " (of column " + header + ") of row " + csv.Context.Parser.RawRow + " of " + path + " ignored.");
                }
            }

            return row;
        }

        /// <summary>
        /// Splits rows in file order into runs and fills missing values from earlier rows. "first"
        /// is actually the previous row, set at the end of each pass. A new run starts when a group
        /// or LED type changes, when the given DMX address, universe or type does not continue from
        /// the previous LED, or when the spacing between points changes sharply.
        /// </summary>
        List<List<CsvRow>> groupRowsIntoLogicalStripsAndFillMissingAttributes(List<CsvRow> rows)
        {
            List<List<CsvRow>> result = new List<List<CsvRow>>();

            double prevDist = -1;

            CsvRow first = null;
            List<CsvRow> curGroup = new List<CsvRow>();
            StripFixture.ELEDType prevLEDType = StripFixture.ELEDType.RGB;
            StripFixture.EDMXUniverseType prevDMXUniverseType = StripFixture.EDMXUniverseType.ArtNet;
            // Defaults when the file gives no values: RGB, ArtNet, the first displayed universe of
            // that type, and address 1.
            int prevDMXUniverse = firstDisplayUniverseNumberOf(prevDMXUniverseType);
            int prevDMXAddress = 1;

            String prevGroup1 = "";
            String prevGroup2 = "";
            double curPointDistFromFirst = 0;
            int curDMXSequence = 0;

            // Tolerance for spacing changes scales with the largest coordinate divided by 300,
            // clamped to 2.5 to 15. For example, a largest coordinate of 1500 gives 5, while 300
            // gives 1, which becomes 2.5.
            double threshold = Constants.restrainValue(Math.Max(rows.Max(a => a.X.GetValueOrDefault()),
                                        rows.Max(a => a.Y.GetValueOrDefault())) / 300, 2.5, 15);

            bool gapAppeared = false;

            foreach (CsvRow row in rows)
            {
                bool restart = false;

                if (first != null)
                {
                    if ((row.Group1 != null && row.Group1 != first.Group1) ||
                       (row.Group2 != null && row.Group2 != first.Group2) ||
                       (row.LEDType != null && row.LEDType != first.LEDType))
                    {
                        restart = true;
                    }

                    // prevDMXAddress already holds the address the next LED would take, so any
                    // explicit address other than that breaks continuity. This also starts a new
                    // DMX sequence for bundling.
                    if ((row.DMXAddress != null && row.DMXAddress != prevDMXAddress) ||
                       (row.DMXUniverse != null && row.DMXUniverse != prevDMXUniverse) ||
                       (row.DMXUniverseType != null && row.DMXUniverseType != prevDMXUniverseType))
                    {
                        restart = true;
                        curDMXSequence++;
                    }

                    // Distance from the previous row to this one. A missing coordinate uses the
                    // previous value, so it adds nothing to the distance.
                    curPointDistFromFirst = Constants.distanceBetweenTwoPoints(row.X ?? first.X.Value, row.Y ?? first.Y.Value, first.X.Value, first.Y.Value);

                    // Needs two earlier steps. It compares this step with the previous step, which
                    // starts at the third row of a run.
                    if (!restart && prevDist != -1)
                    {
                        double diff = Math.Abs(curPointDistFromFirst - prevDist); //Normally, curRow - prev = prevPrev - prev. (Symetry), so a litlle negative or positive.

                        if (diff > threshold)
                        {
                            // A first irregular step in a short run (under 5 rows) that is not too
                            // large marks the run as scattered points instead of breaking it.
                            if (!gapAppeared && curGroup.Count < 5 && diff <= 5 * threshold)
                            {
                                row.IsPoint = true;
                                gapAppeared = true;
                            }
                            else if (gapAppeared)
                            {
                                // Once a run is points, only jumps above 5 times the tolerance
                                // split it.
                                restart = diff > 5 * threshold; //4 is not too big gap. higher conciders a new line.
                            }
                            else
                            {
                                restart = true;
                            }
                        }
                    }
                }

                if (restart)
                {
                    // restart requires a previous row, so curGroup is never empty here. The flag
                    // goes on the first row, where createStripsForModel reads it.
                    curGroup.First().IsPoint = gapAppeared;

                    result.Add(curGroup);

                    curGroup = new List<CsvRow>();
                    gapAppeared = false;
                    first = null;
                    prevDist = -1;
                }

                row.DMXSequence = curDMXSequence;

                if (row.LEDType != null)
                    prevLEDType = row.LEDType.Value;
                else
                    row.LEDType = prevLEDType;

                // A new universe type resets the universe to that type's first displayed number
                // and the address to 1.
                if (row.DMXUniverseType != null && row.DMXUniverseType != prevDMXUniverseType)
                {
                    prevDMXUniverseType = row.DMXUniverseType.Value;
                    prevDMXUniverse = firstDisplayUniverseNumberOf(prevDMXUniverseType);
                    prevDMXAddress = 1;
                }
                else
                    row.DMXUniverseType = prevDMXUniverseType;

                if (row.DMXUniverse != null && row.DMXUniverse != prevDMXUniverse)
                {
                    prevDMXUniverse = row.DMXUniverse.Value;
                    prevDMXAddress = 1;
                }
                else
                    row.DMXUniverse = prevDMXUniverse;

                if (row.DMXAddress != null)
                    prevDMXAddress = row.DMXAddress.Value;
                else
                    row.DMXAddress = prevDMXAddress;

                if (row.Group1 != null)
                    prevGroup1 = row.Group1;
                else
                    row.Group1 = prevGroup1;

                if (row.Group2 != null)
                    prevGroup2 = row.Group2;
                else
                    row.Group2 = prevGroup2;

                // Missing X steps one unit past the previous row, and missing Y repeats it. The
                // first row of a run falls back to 0.
                if (row.X == null)
                    row.X = first == null ? 0 : first.X + 1;

                if (row.Y == null)
                    row.Y = first == null ? 0 : first.Y;

                // Advance to the next LED's address. If that LED's channels would run past 512, it
                // moves to address 1 of the next universe. For example, with a 3-channel type,
                // after address 508 comes 511, and 511 + 3 - 1 = 513, so the wrap happens. Rows
                // that leave the DMX fields empty therefore continue across universes without
                // starting a new run.
                int nbCh = DMXPatcher.nbChannelsFor(prevLEDType);
                prevDMXAddress += nbCh;

                if (prevDMXAddress + nbCh - 1 > 512)
                {
                    prevDMXUniverse++;
                    prevDMXAddress = 1;
                }

                curGroup.Add(row);

                // The first row of a run has no incoming step, so prevDist stays -1 until the
                // second row.
                if (first != null)
                    prevDist = curPointDistFromFirst;

                first = row;
            }

            // Flushes the last run, which no later row could close.
            if (curGroup.Any())
            {
                curGroup.First().IsPoint = gapAppeared;
                result.Add(curGroup);
            }

            return result;
        }

        /// <summary>
        /// The file's one-based address and displayed universe become zero-based patch values,
        /// clamped at 0. For example, address 1 becomes 0. Points runs keep every position, and
        /// line runs are reduced to the needed control points.
        /// </summary>
        List<StripFixture> createStripsForModel(CsvFileModel model)
        {
            return model.StripsLeds.Select(a =>
            {
                int address = a.First().DMXAddress.Value - 1;

                DMXPatcher.Config patcherConf = new DMXPatcher.Config()
                {
                    nbLeds = a.Count,
                    ledType = a.First().LEDType.Value,
                    startAddress = Math.Max(0, address),
                    startUniverse = Math.Max(0, (int)(a.First().DMXUniverse.Value - firstDisplayUniverseNumberOf(a.First().DMXUniverseType.Value))),
                };

                return new StripFixture(patcherConf,
                                            a.First().DMXUniverseType.Value,
                                            a.First().IsPoint ? a.Select(m => new Point(m.X.Value, m.Y.Value))
                                            .ToList() : ImportDxfCommand.removeUnneededControlPoints(a.Select(m => new Point(m.X.Value, m.Y.Value)).ToList()),
                                            a.First().IsPoint ? StripGeometry.EStripType.points : StripGeometry.EStripType.line,
                                            false)
                {
                    Group2 = a.First().Group1, //Because of StageFixtureTreeViewItemViewModelBase
                    Group = a.First().Group2,
                };
            }).ToList();
        }

        /// <summary>
        /// The same offset both fills default universes and converts them back in
        /// createStripsForModel, so the two stay consistent.
        /// </summary>
        int firstDisplayUniverseNumberOf(StripFixture.EDMXUniverseType a)
        {
            return ViewConstants.firstDisplayUniverseNumberOf(a, m_view.Console.OutputManager.ACNOutputServer.OutputUniverseOffset + m_view.Console.OutputManager.ACNOutputServer.FirstUniverseDisplayOffset);
        }

        void createBundlesForModel(CsvFileModel model, ELM.Model.Stage stage)
        {
            List<StripFixture> strips = new List<StripFixture>();

            // The strip's index is looked up to reach its source rows and DMX sequence. Sequences
            // with several strips become "Segment n", where n is the sequence plus 1. Single
            // strips stay as they are.
            if (model.Strips.Count > 1) // Group strips (usefull when no group
            {
                foreach (var sameSeq in model.Strips.GroupBy(a =>
                {
                    int i = model.Strips.IndexOf(a);
                    return model.StripsLeds[i].First().DMXSequence;
                }))
                {
                    if (sameSeq.Count() > 1)
                    {
                        strips.Add(bundle(sameSeq.ToList(), stage, String.Format(CultureInfo.InvariantCulture, "Segment {0}", sameSeq.Key + 1)));
                    }
                    else
                    {
                        strips.AddRange(sameSeq);
                    }
                }

                // The file-level bundle is made only when more than one item remains and all share
                // one universe type. Its name is the file name followed by a zero-width space.
                if (strips.Count > 1 && strips.All(a => a.DMXUniverseType == strips.First().DMXUniverseType))
                {
                    bundle(strips, stage, model.Name + " \u200b");
                }
            }
        }

        /// <summary>
        /// Groups the strips into a composite on the stage and names it. The first strip's Group
        /// value is saved before naming the composite and written back after.
        /// </summary>
        StripFixture bundle(List<StripFixture> strips, ELM.Model.Stage stage, String groupName)
        {
            GroupFixturesCommand gfc = new GroupFixturesCommand(stage, strips);
            gfc.execute();

            String old = strips.First().Group;
            gfc.Composite.Group = groupName;
            strips.First().Group = old;

            return gfc.Composite;
        }

        /// <summary>
        /// Removing the stage takes its fixtures with it. Before a successful execute, m_stage is
        /// null and nothing happens.
        /// </summary>
        public void undo()
        {
            if (m_stage != null)
                m_view.Console.deleteStage(m_stage);
        }

        public void redo()
        {
            if (m_stage != null)
                m_view.Console.addStage(m_stage);
        }

        public String Name
        {
            get { return Localizer.TransName("D_StageCreation", "D_ImportCSV"); }
        }

        public bool canMerge(Command other)
        {
            return false;
        }

        public void merge(Command other)
        {
        }

        /// <summary>
        /// Both are set together at the end of a successful, non-cancelled execute.
        /// </summary>
        List<StripFixture> m_fixtures;
        ELM.Model.Stage m_stage;
    }
}
