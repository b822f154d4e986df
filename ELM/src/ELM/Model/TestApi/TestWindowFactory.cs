/*
 * Keeps a fixed, name-keyed catalogue of WPF windows that a test harness can construct on demand,
 * each paired with a builder delegate and a few per-entry flags. BuildRegistry runs once during
 * static initialisation, and its list is indexed by name without regard to case. Contains,
 * TryGetEntry and TryGet look a name up in that index, while Entries and Keys return sorted
 * copies. Each builder receives the MainViewModel. Many builders also need the running
 * application's main window through MainView and throw InvalidOperationException with a
 * descriptive message when a prerequisite is missing. Builders create WPF windows, so they must
 * run on a thread that can own WPF UI objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ELM.Model.Devices;
using ELM.Model.Media;
using ELM.Model.RemoteAccess.Identity;
using ELM.Model.Voxel;
using ELM.View;
using ELM.View.Config;
using ELM.View.Devices;
using ELM.View.Licence;
using ELM.View.Media;
using ELM.View.Sentry;
using ELM.View.Stage;
using ELM.ViewModel;
using ELM.ViewModel.Devices;
using ELM.ViewModel.Sentry;
using ELM.ViewModel.Stage;

namespace ELM.Model.TestApi
{
    /// <summary>
    /// Every member is static, and the catalogue is fixed once the type is initialised; no code
    /// here adds or removes entries afterwards.
    /// </summary>
    public static class TestWindowFactory
    {
        /// <summary>
        /// Builds every entry in one list. Builders that need nothing from the environment are
        /// static lambdas. Those that read MainView or captured locals are not static.
        /// </summary>
        private static List<Entry> BuildRegistry()
        {
            // This local is captured by the ChangeDateWindow builder, which is why that lambda is
            // not marked static. DateTimeKind.Local keeps it a local calendar date.
            var fixedDate = new System.DateTime(2026, 1, 15, 0, 0, 0, DateTimeKind.Local);

#pragma warning disable CA1859
            // Every entry has GoldenEligible set to false. TolerateErrors is true only for the two
            // entries under Media Config Windows. A Name that repeats another, even differing only
            // in case, makes the dictionary built below throw when the type is initialised.
            var list = new System.Collections.Generic.List<Entry>
            {
                // Dialog Windows
                new Entry { Name = "CalculatorWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new CalculatorWindow(decimal.Zero, 2) },
                new Entry { Name = "WarningsWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new WarningsWindow("Warnings", new System.Collections.Generic.List<string> { "first warning", "second warning", "third warning" }) },
                new Entry { Name = "FatalErrorWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new FatalErrorWindow("Test fatal error message", new System.Exception("Test fatal error message")) },
                new Entry { Name = "VersionExpiredWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new VersionExpiredWindow("Test version expired message") },
                // Pin the date so the rendered calendar is date-stable.
                new Entry { Name = "ChangeDateWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a => new ChangeDateWindow(fixedDate) },
                new Entry { Name = "OffsetStripsWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new OffsetStripsWindow(200, 100) },
                new Entry { Name = "EnterANumberWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new EnterANumberWindow(new EnterANumberWindow.ViewModel { Value = 5, MinValue = 0, MaxValue = 100, SmallChange = 1, LargeChange = 5, DecimalPlaces = 0 }) },
                new Entry { Name = "DuplicateStripsDialog", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new DuplicateStripsDialog() },
                new Entry { Name = "SingleInstanceAppForm", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new SingleInstanceAppForm() },
                new Entry { Name = "RdmPollSettingsWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new RdmPollSettingsWindow(new RdmPollConfigStore()) },
                new Entry { Name = "ServiceUserWindow", Tier = "Dialog Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new ServiceUserWindow(ServiceUserWindowMode.AddUser, System.Array.Empty<ELM.Model.RemoteAccess.RemoteServiceDescriptor>(), null, null, ServiceRole.Viewer) },

                // Color Windows
                new Entry { Name = "ColorPickerWindow", Tier = "Color Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new ColorPickerWindow() },
                new Entry { Name = "OffsetMediaWindow", Tier = "Color Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new OffsetMediaWindow() },
                new Entry { Name = "TranscodeWindow", Tier = "Color Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new TranscodeWindow() },
                new Entry { Name = "RenameGridWindow", Tier = "Color Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new RenameGridWindow() },
                new Entry { Name = "ResizeGridWindow", Tier = "Color Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new ResizeGridWindow() },
                new Entry { Name = "DMXMapMediaSourceConfigWindow", Tier = "Color Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new DMXMapMediaSourceConfigWindow() },

                // Media Windows
                new Entry { Name = "MessageWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // MainView is null when there is no Application or its main window
                                // does not implement IMainView. Throwing here gives the harness a
                                // clear message instead of a failure deeper inside the window's
                                // constructor.
                                var view = MainView ?? throw new InvalidOperationException("MessageWindow requires a running ELM main window — the test API harness must launch with a configured Main.");
                                return new MessageWindow(view);
                            } },
                new Entry { Name = "NewCubeDialog", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a => new NewCubeDialog(MainView ?? throw new InvalidOperationException("NewCubeDialog requires a running ELM main window — the test API harness must launch with a configured Main.")) },
                new Entry { Name = "ServerWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a => new ServerWindow(
                                                MainView ?? throw new InvalidOperationException("ServerWindow requires a running ELM main window — the test API harness must launch with a configured Main."),
                                                a.Console?.Player ?? throw new InvalidOperationException("ServerWindow requires Console.Player — the test API harness must launch with a configured Console.")) },
                new Entry { Name = "StagesManagerWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // The window needs both the main view and the stages view model,
                                // and the checks run in that order. The first one missing decides
                                // which message is reported.
                                var view = MainView ?? throw new InvalidOperationException("StagesManagerWindow requires a running ELM main window — the test API harness must launch with a configured Main.");
                                var stages = a.StagesViewModel ?? throw new InvalidOperationException("StagesManagerWindow requires MainViewModel.StagesViewModel — the test API harness must launch with a configured Main.");
                                // A null Stages collection counts as zero through the ?? 0, so
                                // both null and empty are rejected before the window is
                                // constructed.
                                if ((stages.Stages?.Count ?? 0) == 0)
                                    throw new InvalidOperationException("StagesManagerWindow requires at least one Stage — the test API harness must launch with a configured stage.");
                                return new StagesManagerWindow(stages, view);
                            } },
                new Entry { Name = "MediaRemoteWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // Checks the main view before the media manager, so a missing main
                                // window is reported even when the Console is also absent.
                                var view = MainView ?? throw new InvalidOperationException("MediaRemoteWindow requires a running ELM main window — the test API harness must launch with a configured Main.");
                                var manager = a.Console?.MediaManager ?? throw new InvalidOperationException("MediaRemoteWindow requires Console.SharedMediaManager — the test API harness must launch with a configured Console.");
                                return new MediaRemoteWindow(manager, view);
                            } },
                new Entry { Name = "NewVoxelStageDialog", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a => new NewVoxelStageDialog(MainView ?? throw new InvalidOperationException("NewVoxelStageDialog requires a running ELM main window — the test API harness must launch with a configured Main.")) },
                new Entry { Name = "ImportVoxelCsvDialog", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // The dialog is constructed before any file work. The
                                // MainViewModel is passed straight through, and a missing main
                                // window throws before anything is written to disk.
                                var view = new ImportVoxelCsvDialog(MainView ?? throw new InvalidOperationException("ImportVoxelCsvDialog requires a running ELM main window — the test API harness must launch with a configured Main."), a);
                                // Preloading sample data is best effort. IOException and
                                // UnauthorizedAccessException while writing or loading the file
                                // are swallowed, so the dialog is still returned without that
                                // data. Any other exception type still propagates.
                                try
                                {
                                    // The file name is fixed, so each build overwrites the same
                                    // temp file.
                                    var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elm-vox-import.csv");
                                    System.IO.File.WriteAllText(path, VoxelCsvTemplate.build());
                                    // Loads the freshly written template CSV into the dialog's
                                    // Result, so the window opens populated.
                                    view.Result.load(path);
                                }
                                catch (System.IO.IOException) { }
                                catch (UnauthorizedAccessException) { }
                                return view;
                            } },
                new Entry { Name = "VoxelMonitorWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // The first three cubeStrips arguments, 8, 8 and 8, match the
                                // SliceCount of 8 set below. The next three, 100, 100 and 100,
                                // match the 100-unit extent of the stage Bounds. The axis is z in
                                // both the strips and the stage.
                                var fixtures = VoxelFixtureBuilder.buildFromStrips(
                                    VoxelArrangements.cubeStrips(8, 8, 8, 100, 100, 100, EVoxelAxis.z),
                                    EVoxelAxis.z, new VoxelDmxConfig(), serpentine: true, newUniversePerStrip: false);
                                // Axis, SliceCount and Bounds mirror the arrangement built above.
                                // Changing one side alone gives a stage whose settings disagree
                                // with its fixtures.
                                var stage = new VoxelStage(new object()) { Name = "Voxel C Monitor", Axis = EVoxelAxis.z, SliceCount = 8, Bounds = new System.Windows.Media.Media3D.Rect3D(0, 0, 0, 100, 100, 100) };
                                stage.addFixtures(fixtures);
                                // Unlike the other builders that use MainView, this one does not
                                // throw when the main window is absent. It passes a null Console
                                // to the window instead.
                                return new VoxelMonitorWindow(new VoxelStageViewModel(stage), MainView?.Console);
                            } },
                new Entry { Name = "EditVoxelArrangementDialog", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // Same construction as the VoxelMonitorWindow entry, reduced to 4
                                // on each count, with SliceCount 4 to match.
                                var fixtures = VoxelFixtureBuilder.buildFromStrips(
                                    VoxelArrangements.cubeStrips(4, 4, 4, 100, 100, 100, EVoxelAxis.z),
                                    EVoxelAxis.z, new VoxelDmxConfig(), serpentine: true, newUniversePerStrip: false);
                                var stage = new VoxelStage(new object()) { Name = "Edit Arrangement Test", Axis = EVoxelAxis.z, SliceCount = 4, Bounds = new System.Windows.Media.Media3D.Rect3D(0, 0, 0, 100, 100, 100) };
                                stage.addFixtures(fixtures);
                                return new EditVoxelArrangementDialog(stage);
                            } },
                new Entry { Name = "FoundationWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = static a => new FoundationWindow() },
                new Entry { Name = "DeviceInventoryWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // The device registry must exist before the view model is created,
                                // so a missing Console fails without allocating anything.
                                var reg = a.Console?.DeviceRegistry ?? throw new InvalidOperationException("DeviceInventoryWindow requires Console.Devices — the test API harness must launch with a configured Console.");
                                var vm = new ELM.ViewModel.Devices.DeviceInventoryViewModel(reg);
                                // If the window constructor throws, the view model created just
                                // above is disposed and the exception is rethrown unchanged. On
                                // success it is handed to the window and is not disposed here.
                                try
                                {
                                    return new DeviceInventoryWindow(vm);
                                }
                                catch
                                {
                                    vm.Dispose();
                                    throw;
                                }
                            } },
                new Entry { Name = "SentryWindow", Tier = "Media Windows", GoldenEligible = false, TolerateErrors = false,
                            Build = a =>
                            {
                                // A single Console supplies the rule store, the engine and the
                                // secret store, so only its absence is checked, not each member.
                                var c = a.Console ?? throw new InvalidOperationException("SentryWindow requires a Console — the test API harness must launch with a configured Console.");
                                var vm = new SentryViewModel(c.RuleStore, c.SentryEngine, c.SentrySecretStore);
                                // Same dispose-on-failure pattern as DeviceInventoryWindow, so a
                                // failed window construction does not leave the view model
                                // undisposed.
                                try
                                {
                                    return new SentryWindow(vm);
                                }
                                catch
                                {
                                    vm.Dispose();
                                    throw;
                                }
                            } },

                // Media Config Windows
                new Entry { Name = "SpoutMediaSourceConfigWindow", Tier = "Media Config Windows", GoldenEligible = false, TolerateErrors = true,
                            Build = static a => new SpoutMediaSourceConfigWindow() },
                new Entry { Name = "NDIMediaSourceConfigWindow", Tier = "Media Config Windows", GoldenEligible = false, TolerateErrors = true,
                            Build = a => new NDIMediaSourceConfigWindow(MainView ?? throw new InvalidOperationException("NDIMediaSourceConfigWindow requires a running ELM main window — the test API harness must launch with a configured Main.")) },
            };
#pragma warning restore CA1859

            return list;
        }

        /// <summary>
        /// Static readonly initialisers run in textual order. s_entries must stay declared above
        /// s_byName, or the dictionary would be built from a null list.
        /// </summary>
        private static readonly List<Entry> s_entries = BuildRegistry();
        /// <summary>
        /// Lookups ignore case, so "calculatorwindow" finds CalculatorWindow. ToDictionary throws
        /// ArgumentException on a duplicate key, which surfaces as a TypeInitializationException on
        /// first use of the class.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Entry> s_byName =
            s_entries.ToDictionary(a => a.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Each access sorts and copies into a new list, so callers cannot reorder or modify
        /// s_entries through it.
        /// </summary>
        public static IReadOnlyList<Entry> Entries => s_entries.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Goes through Entries, so names come out in the same case-insensitive sorted order.
        /// </summary>
        public static IEnumerable<string> Keys => Entries.Select(a => a.Name);

        /// <summary>
        /// Evaluated on every access rather than cached, so it reflects whatever main window exists
        /// at build time.
        /// </summary>
        private static IMainView? MainView => System.Windows.Application.Current?.MainWindow as IMainView;

        /// <summary>
        /// The empty check comes first because Dictionary.ContainsKey throws ArgumentNullException
        /// on null. Null and empty names both return false.
        /// </summary>
        public static bool Contains(string typeName)
        {
            return !string.IsNullOrEmpty(typeName) && s_byName.ContainsKey(typeName);
        }

        public static bool TryGetEntry(string typeName, out Entry? entry)
        {
            // Assigned before the guard so the out parameter is set even when a null or empty name
            // short-circuits the lookup.
            entry = null;
            return !string.IsNullOrEmpty(typeName) && s_byName.TryGetValue(typeName, out entry);
        }

        /// <summary>
        /// Returns only the builder delegate. Callers that also need the entry's flags use
        /// TryGetEntry instead.
        /// </summary>
        public static bool TryGet(string typeName, out Func<MainViewModel, Window> factory)
        {
            // On a false return the out value is null despite the non-nullable type, so callers
            // must check the result first.
            factory = null!;
            if (TryGetEntry(typeName, out var entry))
            {
                // The null-forgiving operator is sound here, because TryGetEntry returns true only
                // after the dictionary produced an entry.
                factory = entry!.Build;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Plain mutable fields set through object initialisers. Name is the dictionary key and
        /// must be unique without regard to case.
        /// </summary>
        public sealed class Entry
        {
            public string Name = null!;
            /// <summary>
            /// Tier groups entries under the headings used in the registry list, such as "Dialog
            /// Windows" or "Media Windows".
            /// </summary>
            public string Tier = null!;
            public bool GoldenEligible;
            public bool TolerateErrors;
            /// <summary>
            /// Receives the MainViewModel. Builders read Console and StagesViewModel from it and
            /// may throw InvalidOperationException when those are missing.
            /// </summary>
            public Func<MainViewModel, Window> Build = null!;
        }
    }
}
