/*
 * Drives the main window: start builds the Model.Console, the licence manager and the workspace
 * view models, and onMainWindowLoaded then runs the update check, the licence prompt and the
 * startup project load. A project is a single XML file, with a console root that holds a model
 * node written by the console and a view node that lists the open big preview windows. Loading
 * parses and fills the model on a background thread while a modal progress form holds the UI
 * thread, then restores the preview windows on the dispatcher. Application settings such as recent
 * projects, dialog folders, startup options and model preferences are read in init and written by
 * stop and by every project save. The licence status starts or stops a cooldown timer and sets the
 * feature flags and the demo banner, and stop tears everything down in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading;
using GalaSoft.MvvmLight;
using ELM.Model;
using ELM.Model.Update;
using ELM.Model.Voxel;
using ELM.ViewModel.DeviceManager;
using ELM.ViewModel.Sentry;
using ELM.ViewModel.Sequences;
using ELM.ViewModel.Stage;
using System.Xml;
using System.Windows;
using System.Windows.Forms;
using ELM.Properties;
using System.Threading.Tasks;
using ELM.View;
using ELM.View.Live;
using ELM.View.Licence;
using ELM.Model.Licence;
using ELM.Licensing;

namespace ELM.ViewModel {
    /// <summary>
    /// Most members dereference m_console, m_stagesViewModel or m_licenceManager, which stay null
    /// until start has run init, so the constructor alone leaves the object only partly usable.
    /// </summary>
    public class MainViewModel : ViewModelBase {

        /// <summary>
        /// Copied to StagesViewModel by the property setter, and written both to the application
        /// settings and to each saved project's view node.
        /// </summary>
        private bool m_displayArtnetHexadecimal = false;

        /// <summary>
        /// Workspace flags. The setters below keep at most one of them true, though all may be
        /// false at once; the constructor starts in Stage mode.
        /// </summary>
        private bool m_isInStageMode;
        private bool m_isInStage3DMode;
        private bool m_isInVoxelMode;
        private bool m_isInMediaMode = false;
        private bool m_isInSettingsMode;
        private bool m_isInLiveMode;
        private bool m_isInPerformMode;
        private bool m_isInSentryMode;
        private bool m_isInDeviceManagerMode;

        private bool m_runAtStartup;
        private ERunAtStartupMode m_runAtStartupMode = ERunAtStartupMode.normal;

        /// <summary>
        /// Every open big preview window. OpenBigLivePreview adds to it, bigLivePreview_Closed
        /// removes from it, and saveView writes one preview element per entry into the project.
        /// </summary>
        private List<BigLivePreviewWindow> m_bigLivePreviews = new List<BigLivePreviewWindow>();

        #region Variables declaration

        /// <summary>
        /// Written as the version attribute of each saved project. loadProjectXml refuses any file
        /// whose version is higher, and reads a missing attribute as 1.
        /// </summary>
        private const int SUPPORTED_FILE_VERSION = 1;
        private Model.Console m_console;
        private LicenceManager m_licenceManager;

        /// <summary>
        /// Index 0 is the most recently opened or saved project; addRecentProject keeps each path
        /// at most once, compared without regard to case.
        /// </summary>
        private List<String> m_recentProjects = new List<String>();
        /// <summary>
        /// An empty string means an unsaved new project: save then opens the Save As dialog, and
        /// the title reads New Project.
        /// </summary>
        private string m_projectPath = "";

        /// <summary>
        /// Both dialogs live as long as the view model so their InitialDirectory carries over
        /// between uses; using one of them points the other at the same folder.
        /// </summary>
        private OpenFileDialog m_openFileDlg = new OpenFileDialog();
        private SaveFileDialog m_saveFileDlg = new SaveFileDialog();

        private View.IMainView m_mainView;

        private StagesViewModel m_stagesViewModel;

        /// <summary>
        /// Created in init; IsVelopackInstall guards against it still being null.
        /// </summary>
        private VelopackUpdateClient m_updater;

        /// <summary>
        /// Read from the settings; when true, onMainWindowLoaded runs a silent check at startup.
        /// </summary>
        private bool m_checkForUpdate;

        private bool m_isUpdateAvailable;
        private string m_availableUpdateVersion;
        private bool m_showDemoBanner;
        private bool m_needsServerLicence;
        /// <summary>
        /// Both licence flags stay true until updateLicence copies the real status during init.
        /// </summary>
        private bool m_isSentryLicensed = true;
        private bool m_isDeviceManagerLicensed = true;

        private SequenceManagerViewModel m_sequenceManagerViewModel;
        private SequencesRecorderViewModel m_sequencesRecorderViewModel;
        private SentryWorkspaceViewModel m_sentryWorkspace;
        private DeviceManagerWorkspaceViewModel m_deviceManagerWorkspace;

        /// <summary>
        /// A WinForms timer ticks on the UI thread, so the tick handler can open a modal window
        /// directly. updateLicence runs it only while the licence is a demo.
        /// </summary>
        System.Windows.Forms.Timer m_coolDownTimer = new System.Windows.Forms.Timer();

        #endregion

        /// <summary>
        /// Stores the view and window only; no model exists until start is called.
        /// </summary>
        public MainViewModel(View.IMainView mainView)
        {
            m_mainView = mainView;
            window = mainView.MainWindow;

            m_isInStageMode = true;

            // 15 * 60 * 1000 = 900,000 ms, so one cooldown every fifteen minutes.
            m_coolDownTimer.Interval = 15 * 60 * 1000;
            m_coolDownTimer.Tick += new EventHandler(m_coolDownTimer_Tick);
        }

        /// <summary>
        /// init throws a wrapped exception on any failure, so the console is started only when
        /// every piece was built.
        /// </summary>
        public void start()
        {
            init();
            m_console.start();
        }

        /// <summary>
        /// Returns at once when start never built a console. The order matters: preview windows
        /// close first, settings are saved while the console and licence manager still exist, and
        /// only then are those stopped and cleared. Exceptions are caught so shutdown carries on.
        /// </summary>
        public void stop()
        {
            if (m_console == null)
            {
                return;
            }

            try
            {
                // Close all big preview windows to prevent .Net Art-Net check or DMX reception code to run
                foreach (BigLivePreviewWindow window in new List<BigLivePreviewWindow>(m_bigLivePreviews))
                {
                    // Each Close raises Closed, whose handler removes the window from
                    // m_bigLivePreviews, so the loop walks a copy of the list.
                    window.Close();
                }

                m_coolDownTimer.Stop();

                try
                {
                    // saveApplicationSettings can throw a LicenceSystemException before it writes
                    // anything; catching it here still lets the console and licence manager stop.
                    saveApplicationSettings();
                }
                catch (Exception)
                {
                }

                if (m_console != null)
                {
                    m_console.stop();
                    m_console = null;
                }
                if (m_licenceManager != null)
                {
                    m_licenceManager.stop();
                    m_licenceManager = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Closed handler is hooked before Show so the list stays in step with the open
        /// windows; the window is returned so loadView can set its position and size.
        /// </summary>
        public BigLivePreviewWindow OpenBigLivePreview(StageViewModel viewModel, string view)
        {
            BigLivePreviewWindow window = new BigLivePreviewWindow(viewModel, view);
            window.Closed += bigLivePreview_Closed;
            m_bigLivePreviews.Add(window);
            window.Show();
            return window;
        }

        /// <summary>
        /// Shows or hides the open big previews of one stage without closing them.
        /// </summary>
        public void SetBigLivePreviewVisible(string stageID, bool visible)
        {
            // Matches on the stage ID string, so every open preview of that stage is toggled,
            // including several views of the same stage.
            foreach (BigLivePreviewWindow window in m_bigLivePreviews.Where(p => p.ViewModel.Model.ID == stageID))
            {
                window.SetIsVisibleTemporarily(visible);
            }
        }

        public bool DisplayArtnetHexadecimal
        {
            get { return m_displayArtnetHexadecimal; }
            set
            {
                // Raises no PropertyChanged. It pushes the value to StagesViewModel, so setting it
                // before init has built that view model would fail on null.
                if (m_displayArtnetHexadecimal == value) { return; }
                m_displayArtnetHexadecimal = value;
                m_stagesViewModel.DisplayArtnetHexadecimal = m_displayArtnetHexadecimal;
            }
        }

        public bool IsInStageMode
        {
            get { return m_isInStageMode; }
            set
            {
                // A true value first clears every mode through exitAllModes, which calls each
                // setter with false; false never calls exitAllModes, so there is no loop.
                // Switching from Stage to Live raises change for all nine flags, then raises Live
                // once more after it becomes true.
                if (value) { exitAllModes(); }
                m_isInStageMode = value;
                RaisePropertyChanged(nameof(IsInStageMode));
            }
        }

        public bool IsInStage3DMode
        {
            get { return m_isInStage3DMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInStage3DMode = value;
                RaisePropertyChanged(nameof(IsInStage3DMode));
            }
        }

        public bool IsInVoxelMode
        {
            get { return m_isInVoxelMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInVoxelMode = value;
                RaisePropertyChanged(nameof(IsInVoxelMode));
            }
        }

        public bool IsInMediaMode
        {
            get { return m_isInMediaMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInMediaMode = value;
                RaisePropertyChanged(nameof(IsInMediaMode));
            }
        }

        public bool IsInSettingsMode
        {
            get { return m_isInSettingsMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInSettingsMode = value;
                RaisePropertyChanged(nameof(IsInSettingsMode));
            }
        }

        public bool IsInLiveMode
        {
            get { return m_isInLiveMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInLiveMode = value;
                RaisePropertyChanged(nameof(IsInLiveMode));
            }
        }

        public bool IsInPerformMode
        {
            get { return m_isInPerformMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInPerformMode = value;
                RaisePropertyChanged(nameof(IsInPerformMode));
            }
        }

        public bool IsInSentryMode
        {
            get { return m_isInSentryMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInSentryMode = value;
                RaisePropertyChanged(nameof(IsInSentryMode));
            }
        }

        public bool IsInDeviceManagerMode
        {
            get { return m_isInDeviceManagerMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInDeviceManagerMode = value;
                RaisePropertyChanged(nameof(IsInDeviceManagerMode));
            }
        }

        /// <summary>
        /// Asks about unsaved changes first; cancelling that question or the file dialog leaves the
        /// current project open. Any error is reported through the console's event handler.
        /// </summary>
        public async void load()
        {
            try
            {
                if (await askToSave() == false) { return; }

                string path = showOpenDialog("Open Project");
                // showOpenDialog returns an empty string when the dialog is cancelled.
                if (path != "")
                {
                    load(path);
                }
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("Open error", ex);
            }
        }

        /// <summary>
        /// Asks to save a modified project, then opens the given one.
        /// </summary>
        public async void loadAndAskToSave(string path)
        {
            try
            {
                if (await askToSave() == false) { return; }
                load(path);
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("Open error", ex);
            }
        }

        /// <summary>
        /// Fire and forget: the Task is discarded, and newProjectAsync reports its own errors and
        /// turns them into a false result.
        /// </summary>
        public void newProject()
        {
            _ = newProjectAsync();
        }

        /// <summary>
        /// False when the user cancelled at the save question or the new project failed.
        /// </summary>
        public async Task<bool> newProjectAsync()
        {
            try
            {
                if (await askToSave() == false) { return false; }

                // The model is reset, the modified flag cleared and the path emptied, so the next
                // save asks for a file name; the view then returns to Stage mode.
                m_console.newProject();
                StagesViewModel.HasBeenModified = false;
                setProjectPath("");

                IsInStageMode = true;
                return true;
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("New project error", ex);
                return false;
            }
        }

        /// <summary>
        /// Cases traced: unmodified returns true with no question; Cancel (null) returns false;
        /// Don't (false) returns true and discards the changes; Save returns whatever save returns,
        /// so a cancelled Save As dialog or a failed write also stops the caller.
        /// </summary>
        public async Task<bool> askToSave()
        {
            if (StagesViewModel.HasBeenModified)
            {
                bool? proceed = await m_mainView.showConfirmMessageWithCancel("", "Project Modified", "Your project has been modified. Save before continuing?", "Save", "Don't");
                if (proceed.HasValue == false) { return false; }
                if (proceed.Value == true)
                {
                    return save();
                }
            }
            return true;
        }

        /// <summary>
        /// A new project has no path yet, so the Save As dialog is shown instead; errors become
        /// false after being reported.
        /// </summary>
        public bool save()
        {
            try
            {
                if (m_projectPath == "")
                {
                    return showSaveDialog();
                }
                return save(m_projectPath);
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("Error saving project", ex);
                return false;
            }
        }

        /// <summary>
        /// Always asks for a path, even when the project already has one.
        /// </summary>
        public bool saveAs()
        {
            try
            {
                return showSaveDialog();
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("Error saving project", ex);
                return false;
            }
        }

        public Model.Console Console { get { return m_console; } }

        /// <summary>
        /// Loads the startup project once the window is up; onReady runs after that load (or at
        /// once when there is none).
        /// </summary>
        public void onMainWindowLoaded(string projectToLoad, bool gotoLiveViewAfterProjectLoad, Action onReady)
        {
            // checkForUpdate(true) is async void, so the silent check goes on in the background
            // while the rest of this method runs.
            if (m_checkForUpdate)
            {
                checkForUpdate(true);
            }
            showWhatsNew();

            try
            {
                // For a demo licence this shows a modal cooldown window, so everything below waits
                // until it closes.
                initLicence();
            }
            catch (Exception ex)
            {
                Console.EventHandler.onWarning("Error initializing licence.", ex);
            }

            // m_projectPath holds the last saved project only when run-at-startup was on while
            // loadApplicationSettings ran; an explicit project argument always wins.
            if (projectToLoad == String.Empty && m_runAtStartup)
            {
                projectToLoad = m_projectPath;
            }


            StagesViewModel.HasBeenModified = false;
            if (projectToLoad != String.Empty)
            {
                // Deferred through the dispatcher so the window finishes loading before load shows
                // its modal progress form.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                    delegate
                    {
                        try
                        {
                            load(projectToLoad);
                            StagesViewModel.HasBeenModified = false;
                            if (gotoLiveViewAfterProjectLoad)
                            {
                                // load ends by switching to Settings mode; this switch comes after
                                // it, so a request for Live mode wins.
                                IsInLiveMode = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.EventHandler.onError("Error loading project.", ex);
                        }
                        // Called even when the load failed, so the caller's ready step always runs
                        // exactly once.
                        onReady?.Invoke();
                    }));
            }
            else
            {
                onReady?.Invoke();
            }
        }

        /// <summary>
        /// A demo licence gets a modal cooldown window at startup; paid licences pass straight
        /// through.
        /// </summary>
        void initLicence()
        {
            if (LicenceManager.CurrentStatus.IsDemo)
            {
                CoolDownWindow win = new CoolDownWindow(m_mainView, false);
                win.ShowDialog();
            }
        }

        public LicenceManager LicenceManager { get { return m_licenceManager; } }

        public bool AutoCheckForUpdate
        {
            get { return m_checkForUpdate; }
            set { m_checkForUpdate = value; }
        }

        /// <summary>
        /// The Run entry under the current user's key holds the quoted executable path followed by
        /// runAtStartupArgument. DeleteValue is called with false, so a missing entry is not an
        /// error. A SecurityException is rethrown with a message that asks for administrator
        /// rights.
        /// </summary>
        public bool RunAtStartup
        {
            get { return m_runAtStartup; }
            set
            {
                if (m_runAtStartup == value) { return; }
                try
                {
                    if (!value)
                    {
                        // Let's hope we'll never fail deleting
                        m_runAtStartup = false;
                    }

                    // Opened writable, since SetValue and DeleteValue both need write access.
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        string entryName = "Dormerel LED Mapper";
                        if (value)
                        {
                            key.SetValue(entryName, "\"" + Environment.ProcessPath + "\"" + runAtStartupArgument());
                        }
                        else
                        {
                            key.DeleteValue(entryName, false);
                        }
                    }
                    // Turning it on marks the flag only after the registry write succeeded;
                    // turning it off already cleared it above.
                    m_runAtStartup = value;
                }
                catch (System.Security.SecurityException ex)
                {
                    throw new Exception("Please run ELM as an administrator", ex);
                }
            }
        }

        public ERunAtStartupMode RunAtStartupMode
        {
            get { return m_runAtStartupMode; }
            set
            {
                if (m_runAtStartupMode == value) { return; }
                m_runAtStartupMode = value;
                // The Run entry carries the mode's option, so it is written again while it is on.
                if (m_runAtStartup)
                {
                    // Clearing the field first gets past the setter's equality check, so setting
                    // true writes the entry again with the new mode's argument.
                    m_runAtStartup = false;
                    RunAtStartup = true;
                }
            }
        }

        /// <summary>
        /// The command-line option MainWindow reads for the chosen start mode.
        /// </summary>
        string runAtStartupArgument()
        {
            // The leading space separates the option from the quoted path; normal mode adds
            // nothing, so its entry is only the path.
            switch (m_runAtStartupMode)
            {
                case ERunAtStartupMode.minimized:
                    return " " + C51.d42();
                case ERunAtStartupMode.live:
                    return " " + C51.d40();
                default:
                    return "";
            }
        }

        /// <summary>
        /// After an update, Program.Main leaves a marker naming the new version; its release notes
        /// are shown once, when the feed has them.
        /// </summary>
        async void showWhatsNew()
        {
            // Async void, called without being awaited from onMainWindowLoaded. Errors become
            // warnings, and the non-modal window appears only when the service returns at least
            // one entry.
            try
            {
                WhatsNewDecision decision = await new WhatsNewService().CheckAsync();
                if (decision.Entries.Count > 0)
                {
                    new WhatsNewWindow(decision.Entries, m_mainView).Show();
                }
            }
            catch (Exception ex)
            {
                Console.EventHandler.onWarning("Unable to show what's new.", ex);
            }
        }

        /// <summary>
        /// The public entry is the manual check, which opens the update window.
        /// </summary>
        public void checkForUpdate()
        {
            checkForUpdate(false);
        }

        /// <summary>
        /// The manual check opens the update window, which checks, downloads and applies. The
        /// silent check asks the update channel for a newer release; a found one lights the update
        /// dot on the Settings button until it is acknowledged.
        /// </summary>
        async void checkForUpdate(bool silent)
        {
            try
            {
                if (!silent)
                {
                    new View.CheckForUpdateWindow(m_updater, m_mainView).show();
                    return;
                }
                // A null version means no newer release; in silent mode any exception is ignored,
                // so a failed check just leaves the dot off.
                string version = await m_updater.CheckForUpdateAsync();
                if (version != null)
                {
                    AvailableUpdateVersion = version;
                    IsUpdateAvailable = true;
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                {
                    Console.EventHandler.onWarning("Unable to check for update.", ex);
                }
            }
        }

        /// <summary>
        /// True when this copy runs from a Velopack installation (updates and link registration
        /// apply only then).
        /// </summary>
        public bool IsVelopackInstall => m_updater != null && m_updater.IsInstalled;

        /// <summary>
        /// Raises on every set, even when the value is unchanged.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return m_isUpdateAvailable; }
            set
            {
                m_isUpdateAvailable = value;
                RaisePropertyChanged(nameof(IsUpdateAvailable));
            }
        }

        public string AvailableUpdateVersion
        {
            get { return m_availableUpdateVersion; }
            set
            {
                m_availableUpdateVersion = value;
                RaisePropertyChanged(nameof(AvailableUpdateVersion));
            }
        }

        /// <summary>
        /// The user has seen the pending update; the dot goes out.
        /// </summary>
        public void AcknowledgeUpdate()
        {
            IsUpdateAvailable = false;
        }

        public StagesViewModel StagesViewModel { get { return m_stagesViewModel; } }

        public SequenceManagerViewModel SequenceManagerViewModel { get { return m_sequenceManagerViewModel; } }

        public SequencesRecorderViewModel SequencesRecorderViewModel { get { return m_sequencesRecorderViewModel; } }

        public SentryWorkspaceViewModel SentryWorkspace { get { return m_sentryWorkspace; } }

        public DeviceManagerWorkspaceViewModel DeviceManagerWorkspace { get { return m_deviceManagerWorkspace; } }

        /// <summary>
        /// The window this view model drives.
        /// </summary>
        public Window window { get; }

        public double MasterOpacity
        {
            get { return m_console.MasterOpacity; }
            set { m_console.MasterOpacity = value; }
        }

        public double MasterSpeed
        {
            get { return m_console.MasterSpeed; }
            set { m_console.MasterSpeed = value; }
        }

        /// <summary>
        /// Most recent first; only projects that were opened or saved and still exist.
        /// </summary>
        public List<string> RecentProjects { get { return m_recentProjects; } }

        /// <summary>
        /// Puts a project at the head of the recent list, once.
        /// </summary>
        internal static void addRecentProject(List<string> recentProjects, string path)
        {
            // Example: with [b.elm, a.elm], adding A.ELM first removes a.elm by case-insensitive
            // match and then yields [A.ELM, b.elm]. Null or empty paths are ignored, and the list
            // has no length limit here.
            if (string.IsNullOrEmpty(path)) { return; }
            recentProjects.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            recentProjects.Insert(0, path);
        }

        /// <summary>
        /// A project whose file is marked read-only is never offered for saving on exit.
        /// </summary>
        public bool IsProjectReadOnly { get { return isReadOnlyFile(m_projectPath); } }

        /// <summary>
        /// False for a null or empty path or a missing file; true only when the ReadOnly attribute
        /// bit is set.
        /// </summary>
        internal static bool isReadOnlyFile(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path)
                && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
        }

        public bool ShowDemoBanner
        {
            get { return m_showDemoBanner; }
            set
            {
                m_showDemoBanner = value;
                RaisePropertyChanged(nameof(ShowDemoBanner));
            }
        }

        public event EventHandler<bool> NeedsServerLicenceChanged;

        /// <summary>
        /// True while a server edition runs without a valid server licence: the window is locked.
        /// </summary>
        public bool NeedsServerLicence
        {
            get { return m_needsServerLicence; }
            private set
            {
                // Both PropertyChanged and the event fire only on a real change, and the event
                // carries the new value.
                if (m_needsServerLicence == value) { return; }
                m_needsServerLicence = value;
                RaisePropertyChanged(nameof(NeedsServerLicence));
                NeedsServerLicenceChanged?.Invoke(this, value);
            }
        }

        public bool IsSentryLicensed
        {
            get { return m_isSentryLicensed; }
            private set
            {
                m_isSentryLicensed = value;
                RaisePropertyChanged(nameof(IsSentryLicensed));
            }
        }

        public bool IsDeviceManagerLicensed
        {
            get { return m_isDeviceManagerLicensed; }
            private set
            {
                m_isDeviceManagerLicensed = value;
                RaisePropertyChanged(nameof(IsDeviceManagerLicensed));
            }
        }

        #region Voxel stages

        /// <summary>
        /// One view model per voxel stage, for the voxel workspace tabs.
        /// </summary>
        public ObservableCollection<VoxelStageViewModel> VoxelStages { get; } = new ObservableCollection<VoxelStageViewModel>();

        /// <summary>
        /// One live entry per voxel stage, on its authoring stage, shown after the flat stages in
        /// Live mode.
        /// </summary>
        public ObservableCollection<StageViewModel> VoxelLiveStages { get; } = new ObservableCollection<StageViewModel>();

        /// <summary>
        /// Adds a built voxel stage to the project; its view models follow through the console's
        /// VoxelStageAdded event.
        /// </summary>
        public void registerVoxelStage(VoxelStage stage)
        {
            // The console raises VoxelStageAdded, and the handler set in init adds the view models
            // through a dispatcher BeginInvoke, so VoxelStages and VoxelLiveStages are updated
            // after this method returns, not during it.
            m_console.addVoxelStage(stage);
            m_mainView.HasBeenModified = true;
        }

        public void deleteVoxelStage(VoxelStage stage)
        {
            m_console.deleteVoxelStage(stage);
            m_mainView.HasBeenModified = true;
        }

        /// <summary>
        /// An empty voxel stage, registered.
        /// </summary>
        public VoxelStage createVoxelStage()
        {
            // Each voxel stage is built with the console's EvaluateLock, so the stage shares the
            // console's lock.
            VoxelStage stage = new VoxelStage(m_console.EvaluateLock);
            registerVoxelStage(stage);
            return stage;
        }

        /// <summary>
        /// Builds a voxel stage from an imported CSV and registers it; null when the file gave no
        /// LED.
        /// </summary>
        public VoxelStage importVoxelStageFromCsv(VoxelCsvResult result, string name, EVoxelAxis axis, int sliceCount, bool isSliceCountPinned)
        {
            // A null result or one without LEDs returns null and registers nothing.
            if (result == null || result.Leds.Count == 0) { return null; }
            VoxelStage stage = new VoxelStage(m_console.EvaluateLock) { Name = name, Axis = axis };
            stage.addFixtures(VoxelFixtureBuilder.buildFromCsv(result.Leds, axis));
            stage.SliceCount = sliceCount;
            stage.SliceCountPinned = isSliceCountPinned;
            // Fixtures, axis and slice settings are all set before registration, so the console
            // only ever receives a fully built stage.
            registerVoxelStage(stage);
            return stage;
        }

        /// <summary>
        /// The (protocol, universe) pairs the project's stages already patch, so a voxel CSV
        /// import can warn about collisions.
        /// </summary>
        public HashSet<(StripFixture.EDMXUniverseType protocol, int universe)> universesInUse()
        {
            // Each fixture adds every universe from its start to its last universe inclusive: a
            // fixture on universes 3 to 5 adds (type, 3), (type, 4) and (type, 5). The set drops
            // duplicates across fixtures and stages.
            var res = new HashSet<(StripFixture.EDMXUniverseType protocol, int universe)>();
            foreach (Model.Stage stage in m_console.Stages)
            {
                // Fixtures are enumerated under the stage's own FixturesLock so the list cannot
                // change during the walk.
                lock (stage.FixturesLock)
                {
                    foreach (StripFixture fixture in stage.Fixtures)
                    {
                        for (int u = fixture.DMXStartUniverse; u <= fixture.DMXLastUniverse; u++)
                        {
                            res.Add((fixture.DMXUniverseType, u));
                        }
                    }
                }
            }
            return res;
        }

        private void addVoxelStageViewModels(VoxelStage stage)
        {
            // Each voxel stage gets two view models: a workspace one, and a live StageViewModel
            // built on its AuthoringStage; removeVoxelStageViewModels finds them again by those
            // same model references.
            VoxelStages.Add(new VoxelStageViewModel(stage, m_console));
            VoxelLiveStages.Add(new StageViewModel(stage.AuthoringStage, m_mainView));
        }

        private void removeVoxelStageViewModels(VoxelStage stage)
        {
            // ToList takes a snapshot so items can be removed from the ObservableCollection while
            // looping.
            foreach (VoxelStageViewModel vm in VoxelStages.Where(a => a.Model == stage).ToList())
            {
                VoxelStages.Remove(vm);
            }
            foreach (StageViewModel vm in VoxelLiveStages.Where(a => a.Model == stage.AuthoringStage).ToList())
            {
                VoxelLiveStages.Remove(vm);
            }
        }

        #endregion

        #region Init

        /// <summary>
        /// The order is fixed. The config file is checked first, since it may delete the file and
        /// exit the process; then first-install work runs; then the console and licence manager are
        /// built and updateLicence sets the timer and flags. Settings are loaded before the view
        /// models exist, and any failure is rethrown as one wrapped exception.
        /// </summary>
        private void init()
        {
            try
            {
                checkConfigFileValidity();
                doFirstTimeInit();

                #pragma warning disable 168
                Settings settings = Settings.Default;
                #pragma warning restore 168

                m_console = new Model.Console();

                //
                // Licences
                m_updater = new VelopackUpdateClient();
                m_licenceManager = new LicenceManager(m_console.SystemInfo);
                m_licenceManager.load();
                updateLicence();
                m_licenceManager.LicenseStatusChanged += licenceManager_LicenseStatusChanged;
                m_console.LicenceManager = m_licenceManager;
                // The licence's caps bound what Sentry monitors and the device manager manages.
                m_console.SentryDeviceLimit = () => (int)Math.Min(int.MaxValue, m_licenceManager.CurrentStatus.MaxSentryDevices);
                m_console.DeviceManagerNodeLimit = () => (int)Math.Min(int.MaxValue, m_licenceManager.CurrentStatus.MaxDeviceManagerNodes);

                //
                // Settings
                loadApplicationSettings();
                updateWindowTitle();

                m_stagesViewModel = new StagesViewModel(m_console, m_mainView);
                // A deleted stage closes its big preview windows through Model_StageDeleted.
                m_stagesViewModel.Model.StageDeleted += Model_StageDeleted;

                m_sequenceManagerViewModel = new SequenceManagerViewModel(m_console.SequenceManager, m_stagesViewModel, m_mainView);
                m_sequencesRecorderViewModel = new SequencesRecorderViewModel(m_sequenceManagerViewModel, m_mainView);
                m_sentryWorkspace = new SentryWorkspaceViewModel(m_console.DeviceRegistry, m_console.RuleStore,
                    m_console.SentryEngine, m_console.SentrySecretStore, m_console.RdmPollService,
                    m_console.RdmPollConfig, control: m_console.RdmControlService,
                    onError: (title, detail) => m_console.EventHandler.onError(title, detail),
                    onInfo: (title, detail) => m_console.EventHandler.onInfo(title, detail));
                // The device manager can mark the show modified and jump to the Sentry workspace
                // through these callbacks.
                m_deviceManagerWorkspace = new DeviceManagerWorkspaceViewModel(m_console)
                {
                    MarkShowModified = () => m_mainView.HasBeenModified = true,
                    OpenSentry = () => IsInSentryMode = true
                };

                // Voxel stages loaded with a project get their view models and live entries too.
                m_console.VoxelStageAdded += (a, stage) => runOnUi(() => addVoxelStageViewModels(stage));
                // These events can fire on the project load thread; runOnUi moves the collection
                // changes to the UI thread that the bound collections belong to.
                m_console.VoxelStageDeleted += (a, stage) => runOnUi(() => removeVoxelStageViewModels(stage));
            }
            catch (Exception e)
            {
                throw new Exception("Unable to initialize the console", e);
            }
        }

        /// <summary>
        /// Matches windows by reference to the deleted stage model. Each Close fires
        /// bigLivePreview_Closed, which removes the window from the list and marks the project
        /// modified.
        /// </summary>
        void Model_StageDeleted(Model.Stage Stage)
        {
            // Make sur this runs in main thread
            m_mainView.MainWindow.Dispatcher.BeginInvoke(new Action(
                delegate
                {
                    //
                    // Close all Big Preview windows related to this stage
                    foreach (BigLivePreviewWindow window in new List<BigLivePreviewWindow>(m_bigLivePreviews.FindAll(p => p.ViewModel.Model == Stage)))
                    {
                        window.Close();
                    }
                })
                );
        }

        #endregion

        /// <summary>
        /// Thrown only by saveApplicationSettings' clock check; save(path) catches it apart from
        /// other errors and reports it as a licence problem.
        /// </summary>
        class LicenceSystemException : Exception
        {
            public LicenceSystemException(string msg) : base(msg) { }
        }

        // Called every 15 minutes
        void m_coolDownTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops while the modal window is open so no further tick can pile up;
            // updateLicence starts it again only if the licence is still a demo.
            m_coolDownTimer.Stop();

            // The console is paused during the cooldown and then returned to its earlier pause
            // state, so a show that was already paused stays paused.
            bool savedPause = Console.Paused;
            m_console.Paused = true;
            CoolDownWindow cooldown = new CoolDownWindow(m_mainView, true);
            cooldown.ShowDialog();
            Console.Paused = savedPause;

            updateLicence();
        }

        /// <summary>
        /// Picks the demo text or the new licence summary, then does all view and timer work on the
        /// UI thread.
        /// </summary>
        void licenceManager_LicenseStatusChanged(object sender, LicenseStatus status)
        {
            string title = "Demo Licence";
            string txt = "You're running using the demo licence. Need to cooldown each 30 minutes.";
            if (!status.IsDemo)
            {
                title = "New Licence. Thank you so much!";
                txt = status.ToString();
            }

            // The status may change on a licensing thread; the view and timer live on the UI thread.
            runOnUi(() =>
            {
                m_mainView.EventHandler.onInfo(title, txt);
                ShowDemoBanner = status.IsDemo;
                updateLicence();
            });
        }

        /// <summary>
        /// Called from init, after each cooldown and after each status change; it is the only place
        /// that sets the timer and the three licence flags from the status.
        /// </summary>
        void updateLicence()
        {
            LicenseStatus status = m_licenceManager.CurrentStatus;
            if (status.IsDemo)
            {
                m_coolDownTimer.Start();
            }
            else
            {
                m_coolDownTimer.Stop();
            }
            NeedsServerLicence = status.NeedsServerLicence;
            IsSentryLicensed = status.Sentry;
            IsDeviceManagerLicensed = status.DeviceManager;
        }

        /// <summary>
        /// BeginInvoke queues the action and returns at once, so callers must not rely on it having
        /// run.
        /// </summary>
        void runOnUi(Action action)
        {
            m_mainView.MainWindow.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/aa302340.aspx
        /// </summary>
        void saveApplicationSettings()
        {
            // The clock check throws when now is before midnight of the stored save date, and only
            // for a non-permanent, non-demo licence. Example: saved on day D at 14:00, a run on D
            // at 09:00 passes, while one on D-1 throws. The throw comes before anything is
            // written, so savedDate keeps its later value.
            Settings settings = Settings.Default;
            DateTime saved = settings.savedDate;

            //
            // Overtime is difficult to track while the sw is stopped.
            if (DateTime.Now < settings.savedDate.Date && m_licenceManager.Licence != null && !m_licenceManager.Licence.IsPermanent && !m_licenceManager.CurrentStatus.IsDemo)
            {
                throw new LicenceSystemException("System time has gone back in time! This is tricky for the licensing since it is based on the date. Date should be at least " + settings.savedDate.ToLongDateString() + ", " + settings.savedDate.ToLongTimeString() + ".");
            }

            try
            {
                XmlDocument xml = new XmlDocument();
                // The console's preferences are stored as an XML string in a single setting;
                // loadApplicationSettings parses it back.
                m_console.savePreferences(XmlHelpers.createChild(xml, "model"));
                settings.modelPreferences = xml.OuterXml;

                // The save dialog's InitialDirectory is kept current by setProjectPath and by
                // showOpenDialog, so it holds the folder last used.
                settings.lastProjectDir = m_saveFileDlg.InitialDirectory;
                settings.savedDate = DateTime.Now;
                settings.checkForUpdate = m_checkForUpdate;
                settings.recentProjects = saveRecentProjects();

                // A new, unsaved project leaves the stored lastProjectPath alone, so a startup
                // launch still reopens the last real file.
                if (m_projectPath != String.Empty)
                {
                    settings.lastProjectPath = m_projectPath;
                }

                settings.runAtStartup = m_runAtStartup;
                settings.runAtStartupMode = m_runAtStartupMode.ToString();
                settings.displayArtnetHexadecimal = m_displayArtnetHexadecimal;

                settings.Save();
            }
            catch (Exception ex)
            {
                // Errors other than the clock check become warnings, so a save can go on when
                // settings cannot be written.
                m_mainView.EventHandler.onWarning("Error saving application settings", ex);
            }
        }

        /// <summary>
        /// Produces projects/project elements in list order, so the most recent entry comes first
        /// when read back.
        /// </summary>
        string saveRecentProjects()
        {
            XmlDocument xml = new XmlDocument();

            XmlNode projects = XmlHelpers.createChild(xml, "projects");
            foreach (String project in m_recentProjects)
            {
                XmlNode elem = XmlHelpers.createChild(projects, "project");
                elem.InnerText = project;
            }

            return xml.OuterXml;
        }

        /// <summary>
        /// Runs when the install flag is set or the data directory is missing. The flag is then
        /// cleared and saved, so this repeats only if the directory disappears again.
        /// </summary>
        void doFirstTimeInit()
        {
            try
            {
                Settings settings = Settings.Default;

                //
                // Does the data dir exists?
                if (settings.isNewInstall || !Directory.Exists(SystemInfo.getDataDirectory()))
                {
                    try
                    {
                        settings.Upgrade();
                    }
                    // This catch is necessary if config version default wasn't changed.
                    catch (System.Configuration.ConfigurationException)
                    { }
                    doFirstInstallJob();
                    settings.isNewInstall = false;
                    settings.Save();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error doing first time initialization", ex);
            }
        }

        /// <summary>
        /// Creates the data directory if needed; failing to widen its access rights is ignored, so
        /// first-time setup carries on.
        /// </summary>
        private void doFirstInstallJob()
        {
            //
            // Create data dir
            if (!Directory.Exists(SystemInfo.getDataDirectory()))
            {
                Directory.CreateDirectory(SystemInfo.getDataDirectory());
            }

            try
            {
                setDirectoryAccesToEveryone(SystemInfo.getDataDirectory());
            }
            catch (Exception)
            {
            }
        }

        private void setDirectoryAccesToEveryone(string directory)
        {
            // Grants full control to the world SID with object and container inheritance;
            // InheritOnly applies the rule to the files and subfolders created inside rather than
            // to the directory entry itself.
            System.Security.AccessControl.DirectorySecurity sec = new DirectoryInfo(directory).GetAccessControl();
            // Using this instead of the "Everyone" string means we work on non-English systems.
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(getEveryoneIdentity(),
                System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
            new DirectoryInfo(directory).SetAccessControl(sec);
        }

        private string getEveryoneIdentity()
        {
            // WorldSid is a fixed identifier; translating it gives the account name in the
            // system's own language.
            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
            return (sid.Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount).ToString();
        }

        /// <summary>
        /// Reading any setting forces the user config file to load. A broken file throws a
        /// ConfigurationException whose inner exception names the file; if the user does not abort,
        /// the file is deleted and the process exits with code 1, otherwise the exception goes up
        /// and init fails.
        /// </summary>
        private void checkConfigFileValidity()
        {
            Settings settings = Settings.Default;
            try
            {
                #pragma warning disable 168
                bool test = settings.isNewInstall;
                #pragma warning restore 168
            }
            catch (System.Configuration.ConfigurationException ex)
            {
                System.Configuration.ConfigurationException inner = ex.InnerException as System.Configuration.ConfigurationException;

                if (inner != null && File.Exists(inner.Filename) && new View.FatalErrorWindow("The config file is invalid and needs to be resetted and Jalromex restarted - that's the best thing we can do. Do you want to reset the configuration? Click continue to reset.\r\r", null).show() != DialogResult.Abort)
                {
                    //
                    // Delete file and restart
                    File.Delete(inner.Filename);

                    System.Environment.Exit(1);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/aa302340.aspx
        /// </summary>
        private void loadApplicationSettings()
        {
            try
            {
                Settings settings = Settings.Default;

                // An empty preferences string leaves the console's defaults in place.
                if (settings.modelPreferences != "")
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(settings.modelPreferences);
                    m_console.loadPreferences(XmlHelpers.getOrCreateChild(xml, "model"));
                }

                if (settings.lastProjectDir != "" && settings.lastProjectDir != null)
                {
                    m_openFileDlg.InitialDirectory = settings.lastProjectDir;
                    m_saveFileDlg.InitialDirectory = settings.lastProjectDir;
                }

                if (settings.recentProjects != "" && settings.recentProjects != null)
                {
                    loadRecentProjects(settings.recentProjects);
                }

                m_checkForUpdate = settings.checkForUpdate;

                m_runAtStartup = settings.runAtStartup;
                Enum.TryParse(settings.runAtStartupMode, out m_runAtStartupMode);

                // The last project path is kept only for the run-at-startup auto-open; otherwise
                // the app opens on a new project.
                if (m_runAtStartup)
                {
                    m_projectPath = settings.lastProjectPath;
                }

                m_displayArtnetHexadecimal = settings.displayArtnetHexadecimal;

                settings.Save();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onWarning("Error loading application settings", ex);
            }
        }

        /// <summary>
        /// The list is cleared first, and paths whose file no longer exists are dropped. On
        /// malformed XML the exception is ignored, keeping only the entries read before the
        /// failure.
        /// </summary>
        void loadRecentProjects(string xml)
        {
            m_recentProjects.Clear();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                foreach (XmlNode node in XmlHelpers.getMandatoryChild(doc, "projects").ChildNodes)
                {
                    if (node.Name == "project")
                    {
                        string path = node.InnerText;
                        if (File.Exists(path))
                        {
                            m_recentProjects.Add(path);
                        }
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// A missing file only shows a message and changes nothing. Otherwise the path is set, the
        /// model loads on a background thread while the modal progress form blocks here, and
        /// afterwards the path, recent list, modified flag and mode are updated and any warnings
        /// are shown.
        /// </summary>
        public void load(string path)
        {
            if (!File.Exists(path))
            {
                m_console.EventHandler.onInfo("Project Not Found", "The file " + path + " doesn't exist.");
                return;
            }

            //
            // Close current project
            // Project path is set before the load thread starts so media referenced by the project
            // resolve against the project's folder.
            setProjectPath(path);

            WorkProgress progress = new WorkProgress();
            progress.Title = "Loading " + System.IO.Path.GetFileNameWithoutExtension(path);
            progress.SubTitle = "";
            progress.IsErrorTolerant = true;
            View.WorkProgressForm prog = new View.WorkProgressForm(progress);
            // A background thread does not keep the process alive if the app closes during a load.
            Thread thread = new Thread(() => loadThread(path, progress));
            thread.IsBackground = true;
            thread.Start();
            // Blocks until the progress form closes; loadThread calls progress.end on every path.
            prog.ShowDialog();

            // loadThread sets m_projectPath to an empty string when the load failed or was
            // cancelled, so this call resets the title to New Project, and the following
            // addRecentProject ignores the empty path.
            setProjectPath(m_projectPath);
            addRecentProject(m_recentProjects, m_projectPath);
            m_stagesViewModel.HasBeenModified = false;

            IsInSettingsMode = true;

            // Warnings from a cancelled load are not shown.
            if (progress.Warnings.Count > 0 && !progress.IsCancelled)
            {
                View.WarningsWindow warnings = new View.WarningsWindow("Project loaded successfully but there are some warnings. Don't freak out. Some items may be missing from your project.", progress.Warnings);
                warnings.ShowDialog();
            }
        }

        private string showOpenDialog(string title)
        {
            m_openFileDlg.AddExtension = true;
            m_openFileDlg.DefaultExt = ".elm";
            m_openFileDlg.Filter = String.Format("Project (*{0})|*{0}", ".elm");
            m_openFileDlg.Title = title;
            // A cancelled dialog returns an empty string; on success the save dialog is pointed at
            // the same folder.
            if (m_openFileDlg.ShowDialog() != DialogResult.OK) { return ""; }
            m_saveFileDlg.InitialDirectory = Path.GetDirectoryName(m_openFileDlg.FileName);

            return m_openFileDlg.FileName;
        }

        /// <summary>
        /// Suggests the name project for a new project and the current path otherwise; a cancelled
        /// dialog returns false and saves nothing.
        /// </summary>
        private bool showSaveDialog()
        {
            m_saveFileDlg.AddExtension = true;
            if (m_projectPath == "")
            {
                m_saveFileDlg.FileName = "project";
            }
            else
            {
                m_saveFileDlg.FileName = m_projectPath;
            }
            m_saveFileDlg.DefaultExt = ".elm";
            m_saveFileDlg.Filter = String.Format("Project (*{0})|*{0}", ".elm");
            if (m_saveFileDlg.ShowDialog() != DialogResult.OK) { return false; }
            m_openFileDlg.InitialDirectory = Path.GetDirectoryName(m_saveFileDlg.FileName);
            return save(m_saveFileDlg.FileName);
        }

        /// <summary>
        /// Settings are saved first, so the clock check can stop the whole save before the file is
        /// touched. The media base folder is set to the target folder before the model is written.
        /// Any failure returns false and leaves the project path as it was.
        /// </summary>
        internal bool save(string path)
        {
            try
            {
                saveApplicationSettings();
                m_console.MediaManager.BaseDir = System.IO.Path.GetDirectoryName(path);

                XmlDocument doc = new XmlDocument();
                XmlNode console = doc.CreateElement("console");
                // Layout: a console root with version and appVersion attributes, holding model and
                // view children.
                XmlHelpers.setAttribute(console, "version", SUPPORTED_FILE_VERSION);
                XmlHelpers.setAttribute(console, "appVersion", m_console.SystemInfo.AppVersion.ToString());
                saveModel(console);
                saveView(console);

                doc.AppendChild(console);

                doc.Save(path);
                setProjectPath(path);
                addRecentProject(m_recentProjects, path);
                m_stagesViewModel.HasBeenModified = false;

                m_console.EventHandler.onInfo("Project saved.", "");

                return true;
            }
            catch (LicenceSystemException ex2)
            {
                m_console.EventHandler.onError("License problem", ex2);
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("Save Error", ex);
            }
            return false;
        }

        private void saveModel(XmlNode node)
        {
            XmlNode child = XmlHelpers.createChild(node, "model");
            m_console.save(child);
        }

        private void saveView(XmlNode node)
        {
            XmlNode view = XmlHelpers.createChild(node, "view");
            // Each preview stores its stage ID, view tag, a maximized flag and its position and
            // size, which loadView reads back.
            XmlHelpers.setAttribute(view, "displayArtnetHexadecimal", DisplayArtnetHexadecimal);

            XmlNode previews = XmlHelpers.createChild(view, "previews");
            foreach (BigLivePreviewWindow window in m_bigLivePreviews)
            {
                XmlNode preview = XmlHelpers.createChild(previews, "preview");
                XmlHelpers.setAttribute(preview, "stageID", window.ViewModel.Model.ID);
                XmlHelpers.setAttribute(preview, "view", window.ViewTag);
                XmlHelpers.setAttribute(preview, "fullscreen", window.WindowState == WindowState.Maximized);
                XmlHelpers.setAttribute(preview, "x", window.Left);
                XmlHelpers.setAttribute(preview, "y", window.Top);
                XmlHelpers.setAttribute(preview, "width", window.Width);
                XmlHelpers.setAttribute(preview, "height", window.Height);
            }
        }

        /// <summary>
        /// The view node is optional, but when present its previews child is mandatory. Previews
        /// whose stage ID matches no stage are skipped; the others reopen and are then placed.
        /// </summary>
        private void loadView(XmlNode node)
        {
            XmlNode view = XmlHelpers.getOptionalChild(node, "view");
            if (view != null)
            {
                // A missing attribute keeps the current value.
                DisplayArtnetHexadecimal = XmlHelpers.getOptionalAttributeAsBool(view, "displayArtnetHexadecimal", DisplayArtnetHexadecimal);

                XmlNode previews = XmlHelpers.getMandatoryChild(view, "previews");
                foreach (XmlNode node2 in previews.ChildNodes)
                {
                    if (node2.Name == "preview")
                    {
                        string stageID = XmlHelpers.getMandatoryAttributeAsString(node2, "stageID");
                        string viewTag = XmlHelpers.getOptionalAttributeAsString(node2, "view", "");
                        bool fullscreen = XmlHelpers.getMandatoryAttributeAsBool(node2, "fullscreen");
                        double x = XmlHelpers.getMandatoryAttributeAsDouble(node2, "x");
                        double y = XmlHelpers.getMandatoryAttributeAsDouble(node2, "y");
                        double width = XmlHelpers.getMandatoryAttributeAsDouble(node2, "width");
                        double height = XmlHelpers.getMandatoryAttributeAsDouble(node2, "height");

                        StageViewModel viewModel = m_stagesViewModel.Stages.FirstOrDefault(s => s.Model.ID == stageID);
                        if (viewModel != null)
                        {
                            BigLivePreviewWindow window = OpenBigLivePreview(viewModel, viewTag);
                            window.Left = x;
                            window.Top = y;
                            window.Width = width;
                            window.Height = height;
                            if (fullscreen)
                            {
                                // Maximized is applied after the size, so the stored size remains
                                // the restore size.
                                window.WindowState = WindowState.Maximized;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs off the UI thread. Every exception is caught, so progress.end is always reached; a
        /// failure or a cancel leaves ok false and clears the project path.
        /// </summary>
        private void loadThread(string path, WorkProgress progress)
        {
            bool ok = false;
            try
            {
                loadProjectXml(path, out XmlNode consoleNode);

                loadModel(consoleNode, progress);

                if (!progress.IsCancelled)
                {
                    // Preview windows must be created on the UI thread, so the view restore is
                    // posted there, and any error in it is ignored.
                    m_mainView.MainWindow.Dispatcher.BeginInvoke(new Action(
                        delegate
                        {
                            try
                            {
                                loadView(consoleNode);
                            }
                            catch
                            { }
                        }));

                    ok = true;
                    m_console.EventHandler.onInfo("Project loaded.", "");
                }
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("Error Loading Project", ex);
            }

            if (ok == false)
            {
                // The UI thread reads m_projectPath after ShowDialog returns, which is how load
                // learns the outcome.
                m_projectPath = "";
            }
            progress.end();
        }

        private void loadModel(XmlNode rootNode, WorkProgress progress)
        {
            XmlNode modelNode = getModelNode(rootNode);
            m_console.load(modelNode, progress);
        }

        private XmlNode getModelNode(XmlNode consoleNode)
        {
            return XmlHelpers.getMandatoryChild(consoleNode, "model");
        }

        /// <summary>
        /// Reads a project file and hands back its console node; the stage import reads other
        /// projects through this too, so a file too new for this build is refused for both.
        /// </summary>
        public static XmlDocument loadProjectXml(string path, out XmlNode consoleNode)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            consoleNode = getConsoleNode(doc);

            int fileVersion = XmlHelpers.getOptionalAttributeAsInt(consoleNode, "version", 1);
            if (fileVersion > SUPPORTED_FILE_VERSION)
            {
                throw new Exception("A newer app version is needed to open this file. Please update ELM.");
            }
            return doc;
        }

        private static XmlNode getConsoleNode(XmlDocument doc)
        {
            return XmlHelpers.getMandatoryChild(doc, "console");
        }

        /// <summary>
        /// An empty path updates only the field, SystemInfo and the title; dialog folders and the
        /// media base folder stay where they were.
        /// </summary>
        void setProjectPath(string path)
        {
            m_projectPath = path;
            // The HTTP API, the test API and the shortcuts export read the project path here.
            m_console.SystemInfo.ProjectPath = path;
            if (path != "")
            {
                m_saveFileDlg.InitialDirectory = System.IO.Path.GetDirectoryName(path);
                m_openFileDlg.InitialDirectory = m_saveFileDlg.InitialDirectory;
                m_console.MediaManager.BaseDir = System.IO.Path.GetDirectoryName(path);
            }

            updateWindowTitle();
        }

        /// <summary>
        /// Example: C:\Shows\Gala.elm gives "Gala - ELM"; an empty path gives "New Project - ELM".
        /// </summary>
        void updateWindowTitle()
        {
            string file = getProjectFile(m_projectPath);
            string title = "ELM";
            m_mainView.Title = file + " - " + title;
        }

        string getProjectFile(string projectPath)
        {
            if (projectPath != "")
            {
                return Path.GetFileNameWithoutExtension(projectPath);
            }
            else
            {
                return "New Project";
            }
        }

        /// <summary>
        /// Each setter with false raises its own PropertyChanged, even for flags that were already
        /// false.
        /// </summary>
        private void exitAllModes()
        {
            IsInStageMode = false;
            IsInStage3DMode = false;
            IsInVoxelMode = false;
            IsInMediaMode = false;
            IsInSettingsMode = false;
            IsInLiveMode = false;
            IsInPerformMode = false;
            IsInSentryMode = false;
            IsInDeviceManagerMode = false;
        }

        /// <summary>
        /// The list of previews is part of the saved project, so closing one marks the project
        /// modified.
        /// </summary>
        private void bigLivePreview_Closed(object sender, EventArgs e)
        {
            m_bigLivePreviews.Remove(sender as BigLivePreviewWindow);
            m_mainView.HasBeenModified = true;
        }
    }
}
