using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;
using TalmeZa.Model;
using TalmeZa.ViewModel.Stage;
using System.Xml;
using System.Windows;
using System.Windows.Forms;
using TalmeZa.Properties;
using System.Threading.Tasks;
using TalmeZa.View.Live;
using TalmeZa.Model.Licence;
using TalmeZa.View.Licence;

namespace TalmeZa.ViewModel {
    public class MainViewModel : ViewModelBase {

        private bool m_displayArtnetHexadecimal = false;

        private bool m_isInStageMode;
        private bool m_isInMediaMode = false;
        private bool m_isInSettingsMode;
        private bool m_isInScheduleMode;
        private bool m_isInLiveMode;

        private bool m_runAtStartup;

        private List<BigLivePreviewWindow> m_bigLivePreviews = new List<BigLivePreviewWindow>();

        #region Variables declaration

        private const int SUPPORTED_FILE_VERSION = 1;
        private Model.Console m_console;
        private LicenceManager m_licenceManager;

        private List<String> m_recentProjects = new List<String>();
        private string m_projectPath = "";

        private OpenFileDialog m_openFileDlg = new OpenFileDialog();
        private SaveFileDialog m_saveFileDlg = new SaveFileDialog();

        private View.IMainView m_mainView;

        private StagesViewModel m_stagesViewModel;

        private AppUpdater m_updater;

        private bool m_checkForUpdate;

        System.Windows.Forms.Timer m_coolDownTimer = new System.Windows.Forms.Timer();

        #endregion

        public MainViewModel(View.IMainView mainView)
        {
            m_mainView = mainView;

            m_isInStageMode = true;

            // Interval is 15 * 60 * 1000 = 900000 ms, so a demo licence pauses output every 15
            // minutes.
            m_coolDownTimer.Interval = 15 * 60 * 1000;
            m_coolDownTimer.Tick += new EventHandler(m_coolDownTimer_Tick);
        }

        public void start()
        {
            init();
            m_console.start();
        }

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
                    window.Close();
                }

                m_coolDownTimer.Stop();

                // Settings are saved before the console stops because saving reads the console
                // preferences and the licence.
                try
                {
                    saveApplicationSettings();
                }
                catch (Exception)
                {
                }

                // The checks are repeated because stop may run again after a partial shutdown;
                // nulling the fields makes a second call return early.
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

        public BigLivePreviewWindow OpenBigLivePreview(StageViewModel viewModel)
        {
            BigLivePreviewWindow window = new BigLivePreviewWindow(viewModel);
            // The Closed handler keeps m_bigLivePreviews limited to open windows, which is what
            // saveView writes into the project.
            window.Closed += bigLivePreview_Closed;
            m_bigLivePreviews.Add(window);
            window.Show();
            return window;
        }

        public bool DisplayArtnetHexadecimal
        {
            get { return m_displayArtnetHexadecimal; }
            set
            {
                if (m_displayArtnetHexadecimal == value) { return; }
                m_displayArtnetHexadecimal = value;
                // Forwarded to the stages view model, which therefore must exist, so this setter
                // is only usable after init.
                m_stagesViewModel.DisplayArtnetHexadecimal = m_displayArtnetHexadecimal;
            }
        }

        public bool IsInStageMode
        {
            get { return m_isInStageMode; }
            set
            {
                // Clearing every mode first keeps at most one mode true; exitAllModes sets each to
                // false, which does not recurse because it passes false.
                if (value) { exitAllModes(); }
                m_isInStageMode = value;
                RaisePropertyChanged("IsInStageMode");
            }
        }

        public bool IsInMediaMode
        {
            get { return m_isInMediaMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInMediaMode = value;
                RaisePropertyChanged("IsInMediaMode");
            }
        }

        public bool IsInSettingsMode
        {
            get { return m_isInSettingsMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInSettingsMode = value;
                RaisePropertyChanged("IsInSettingsMode");
            }
        }

        public bool IsInScheduleMode
        {
            get { return m_isInScheduleMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInScheduleMode = value;
                RaisePropertyChanged("IsInScheduleMode");
            }
        }

        public bool IsInLiveMode
        {
            get { return m_isInLiveMode; }
            set
            {
                if (value) { exitAllModes(); }
                m_isInLiveMode = value;
                RaisePropertyChanged("IsInLiveMode");
            }
        }

        public async void load()
        {
            try
            {
                // A false answer means the user cancelled or the save failed, in which case the
                // current project is kept.
                if (await askToSave() == false) { return; }

                string path = showOpenDialog("Open Project");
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

        public async void newProject()
        {
            try
            {
                if (await askToSave() == false) { return; }

                resetView();

                m_console.newProject();
                StagesViewModel.HasBeenModified = false;
                setProjectPath("");

                IsInStageMode = true;
            }
            catch (Exception ex)
            {
                m_console.EventHandler.onError("New project error", ex);
            }
        }

        public async Task<bool> askToSave()
        {
            if (StagesViewModel.HasBeenModified)
            {
                bool? proceed = await m_mainView.showConfirmMessageWithCancel("Project Modified", "Your project has been modified. Save before continuing?", "Save", "Don't");
                // A null answer is the cancel button; "Don't" gives false and continues without
                // saving.
                if (proceed.HasValue == false) { return false; }
                if (proceed.Value == true)
                {
                    return save();
                }
            }
            return true;
        }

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

        public void onMainWindowLoaded(string projectToLoad)
        {
            if (m_checkForUpdate)
            {
                checkForUpdate(true);
            }

            try
            {
                initLicence();
            }
            catch (Exception ex)
            {
                Console.EventHandler.onWarning("Error initializing licence.", ex);
            }

            if (projectToLoad == String.Empty && m_runAtStartup)
            {
                projectToLoad = m_projectPath;
            }


            StagesViewModel.HasBeenModified = false;
            if (projectToLoad != String.Empty)
            {
                // Loading is queued on the dispatcher so it runs after the window has finished
                // loading, and the modified flag is cleared again afterwards because loading marks
                // the project as modified.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(
                    delegate
                    {
                        try
                        {
                            load(projectToLoad);
                            StagesViewModel.HasBeenModified = false;
                        }
                        catch (Exception ex)
                        {
                            Console.EventHandler.onError("Error loading project.", ex);
                        }
                    }));
            }
        }

        void initLicence()
        {
            if (LicenceManager.Licence.Type == Model.Licence.Licence.LicenceType.DEMO)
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

        public bool RunAtStartup
        {
            get { return m_runAtStartup; }
            set
            {
                // The registry is only touched when the value really changes.
                if (m_runAtStartup == value) { return; }
                try
                {
                    // When disabling, the flag is cleared before the registry call so it reads
                    // false even if the deletion throws.
                    if (!value)
                    {
                        // Let's hope we'll never fail deleting
                        m_runAtStartup = false;
                    }

                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        string entryName = "Dormerel LED Mapper";
                        if (value)
                        {
                            // The executable path is quoted so Windows launches it correctly when
                            // the path contains spaces.
                            key.SetValue(entryName, "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"");
                        }
                        else
                        {
                            key.DeleteValue(entryName, false);
                        }
                    }
                    m_runAtStartup = value;
                }
                catch (System.Security.SecurityException ex)
                {
                    // Writing under the current user's Run key can be refused by security policy;
                    // the message asks for elevated rights.
                    throw new Exception("Please run ELM as an administrator", ex);
                }
            }
        }

        public void checkForUpdate()
        {
            checkForUpdate(false);
        }

        async void checkForUpdate(bool silent)
        {
            try
            {
                if (silent)
                {
                    // The handler unsubscribes itself on the first result, so each silent check
                    // attaches exactly one handler.
                    m_updater.CheckForUpdateResult += m_updater_CheckForUpdateResult;
                    m_updater.checkForUpdateAsync();
                }
                else
                {
                    View.CheckForUpdateWindow updateWindow = new View.CheckForUpdateWindow(m_updater, m_mainView);
                    if (updateWindow.show() == DialogResult.OK)
                    {
                        bool updateDone = await installUpdate();
                    }
                }
            }
            catch (Exception ex)
            {
                // Silent checks at startup swallow errors so an offline machine shows no warning.
                if (!silent)
                {
                    Console.EventHandler.onWarning("Unable to check for update.", ex);
                }
            }
        }

        void m_updater_CheckForUpdateResult(bool isUpdateAvailable, Exception error)
        {
            m_updater.CheckForUpdateResult -= m_updater_CheckForUpdateResult;

            //
            // Make sure to go back on user thread. 
            m_mainView.MainWindow.Dispatcher.BeginInvoke(new MethodInvoker(
                delegate
                {
                    onCheckForUpdateResult(isUpdateAvailable, error);
                })
                );
        }

        async void onCheckForUpdateResult(bool isUpdateAvailable, Exception error)
        {
            if (isUpdateAvailable)
            {
                View.CheckForUpdateWindow updateWindow = new View.CheckForUpdateWindow(m_updater, m_mainView);
                if (updateWindow.showWhenUpdateIsAvailable() == DialogResult.OK)
                {
                    bool updateDone = await installUpdate();
                    // When the update succeeded the app is already quitting, so focus is not given
                    // back to the main window.
                    if (updateDone) { return; }
                }
                m_mainView.MainWindow.Focus();
            }
        }

        async Task<bool> installUpdate()
        {
            try
            {
                // The app may close to install, so unsaved work is offered for saving first and a
                // cancel aborts the update.
                if (await askToSave() == false) { return false; }

                //
                // Download update
                WorkProgress progress = new WorkProgress();
                View.WorkProgressForm prog = new View.WorkProgressForm(progress);
                m_updater.downloadUpdate(progress);
                // The download runs while this modal dialog is shown; NeedToCloseApp is read only
                // after it closes.
                prog.ShowDialog();

                //
                // If update was downloaded, we're gonna close
                if (m_updater.NeedToCloseApp)
                {
                    m_mainView.quit(true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.EventHandler.onWarning("Error installing update.", ex);
            }
            return false;
        }

        public StagesViewModel StagesViewModel { get { return m_stagesViewModel; } }

        #region Init

        private void init()
        {
            try
            {
                // The config file is checked first because every later step reads
                // Settings.Default, which throws on a corrupt file.
                checkConfigFileValidity();
                doFirstTimeInit();

                #pragma warning disable 168
                Settings settings = Settings.Default;
                #pragma warning restore 168

                m_console = new TalmeZa.Model.Console();

                //
                // Licences
                m_updater = new AppUpdater(m_console.SystemInfo, m_console.EventHandler);
                m_licenceManager = new LicenceManager(m_console.SystemInfo);
                m_licenceManager.load();
                // Starts or stops the cooldown timer according to the licence loaded from disk,
                // before the change event is hooked.
                updateLicence();
                m_licenceManager.LicenceChange += licenceManager_LicenceChange;
                m_console.LicenceManager = m_licenceManager;

                //
                // Settings
                loadApplicationSettings();
                updateWindowTitle();

                // Created last, after preferences are loaded into the console;
                // DisplayArtnetHexadecimal must not be set before this point.
                m_stagesViewModel = new StagesViewModel(m_console, m_mainView);
                m_stagesViewModel.Model.StageDeleted += Model_StageDeleted;
            }
            catch (Exception e)
            {
                throw new Exception("Unable to initialize the console", e);
            }
        }

        void Model_StageDeleted(Model.Stage Stage)
        {
            // Make sur this runs in main thread
            m_mainView.MainWindow.Dispatcher.BeginInvoke(new MethodInvoker(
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

        class LicenceSystemException : Exception
        {
            public LicenceSystemException(string msg) : base(msg) { }
        }

        // Called every 15 minutes
        void m_coolDownTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while the modal cooldown window is open so ticks do not pile
            // up; updateLicence restarts it only for a demo licence.
            m_coolDownTimer.Stop();

            // Output pause state is restored after the cooldown so a pause the user had already
            // set is kept.
            bool savedPause = Console.Paused;
            m_console.Paused = true;
            CoolDownWindow cooldown = new CoolDownWindow(m_mainView, true);
            cooldown.ShowDialog();
            Console.Paused = savedPause;

            updateLicence();
        }

        void licenceManager_LicenceChange(Model.Licence.Licence licence)
        {
            string title = "Demo Licence";
            string txt = "You're running using the demo licence. Need to cooldown each 30 minutes.";
            if (licence.Type != Model.Licence.Licence.LicenceType.DEMO)
            {
                title = "New Licence. Thank you so much!";
                txt = licence.ToString();
            }

            m_mainView.EventHandler.onInfo(title, txt);
            updateLicence();
        }

        void updateLicence()
        {
            if (m_licenceManager.Licence.Type == Model.Licence.Licence.LicenceType.DEMO)
            {
                m_coolDownTimer.Start();
            }
            else
            {
                m_coolDownTimer.Stop();
            }
        }

        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/aa302340.aspx
        /// </summary>
        void saveApplicationSettings()
        {
            Settings settings = Settings.Default;
            DateTime saved = settings.savedDate;

            //
            // Overtime is difficult to track while the sw is stopped.
            if (DateTime.Now < settings.savedDate.Date && m_licenceManager.Licence != null && !m_licenceManager.Licence.IsPermanent && m_licenceManager.Licence.Type != Model.Licence.Licence.LicenceType.DEMO)
            {
                throw new LicenceSystemException("System time has gone back in time! This is tricky for the licensing since it is based on the date. Date should be at least " + settings.savedDate.ToLongDateString() + ", " + settings.savedDate.ToLongTimeString() + ".");
            }

            try
            {
                XmlDocument xml = new XmlDocument();
                m_console.savePreferences(XmlHelpers.createChild(xml, "model"));
                settings.modelPreferences = xml.OuterXml;

                // The save dialog's folder is stored because every open and save keeps both
                // dialogs on the same folder.
                settings.lastProjectDir = m_saveFileDlg.InitialDirectory;
                settings.savedDate = DateTime.Now;
                settings.checkForUpdate = m_checkForUpdate;
                settings.recentProjects = saveRecentProjects();

                // An empty path is not written, so starting a new project keeps the last opened
                // project for run-at-startup.
                if (m_projectPath != String.Empty)
                {
                    settings.lastProjectPath = m_projectPath;
                }

                settings.runAtStartup = m_runAtStartup;
                settings.displayArtnetHexadecimal = m_displayArtnetHexadecimal;

                settings.Save();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onWarning("Error saving application settings", ex);
            }
        }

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
                        // Upgrade copies settings from a previous install so preferences survive
                        // an application update.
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
                // Failing to grant permissions is ignored; the directory still exists and the app
                // can run for the current user.
                setDirectoryAccesToEveryone(SystemInfo.getDataDirectory());
            }
            catch (Exception)
            {
            }
        }

        private void setDirectoryAccesToEveryone(string directory)
        {
            System.Security.AccessControl.DirectorySecurity sec = Directory.GetAccessControl(directory);
            // Using this instead of the "Everyone" string means we work on non-English systems.
            sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(getEveryoneIdentity(),
                System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                System.Security.AccessControl.PropagationFlags.InheritOnly, System.Security.AccessControl.AccessControlType.Allow));
            Directory.SetAccessControl(directory, sec);
        }

        private string getEveryoneIdentity()
        {
            // WorldSid is translated to the local account name, so the rule works whatever the
            // system language.
            System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
            return (sid.Translate(typeof(System.Security.Principal.NTAccount)) as System.Security.Principal.NTAccount).ToString();
        }

        private void checkConfigFileValidity()
        {
            Settings settings = Settings.Default;
            try
            {
                #pragma warning disable 168
                // Reading any setting forces the config file to be parsed, which is where a
                // corrupt file throws.
                bool test = settings.isNewInstall;
                #pragma warning restore 168
            }
            catch (System.Configuration.ConfigurationException ex)
            {
                System.Configuration.ConfigurationException inner = ex.InnerException as System.Configuration.ConfigurationException;

                // The file is deleted only when it exists and the user did not abort; otherwise
                // the original exception is rethrown.
                if (inner != null && File.Exists(inner.Filename) && new View.FatalErrorWindow("The config file is invalid and needs to be resetted and Jalromex restarted - that's the best thing we can do. Do you want to reset the configuration? Click continue to reset.\r\r", null).show() != DialogResult.Abort)
                {
                    //
                    // Delete file and restart
                    File.Delete(inner.Filename);

                    // The process exits right after deleting so the settings already cached in
                    // memory are not written back.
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

                // MinDate only moves forward, so the licence checks never accept a date before the
                // last saved date.
                if (m_console.SystemInfo.MinDate < settings.savedDate)
                {
                    m_console.SystemInfo.MinDate = settings.savedDate;
                }
                m_runAtStartup = settings.runAtStartup;

                // The last project path is only restored when run-at-startup is on; otherwise the
                // app starts with a new project.
                if (m_runAtStartup)
                {
                    m_projectPath = settings.lastProjectPath;
                }

                m_displayArtnetHexadecimal = settings.displayArtnetHexadecimal;

                // Saved once right after loading so values filled in from defaults are written to
                // the config file.
                settings.Save();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onWarning("Error loading application settings", ex);
            }
        }

        void loadRecentProjects(string xml)
        {
            // Cleared first and the parse error ignored, so a malformed list leaves an empty list
            // instead of a partial one.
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
                        // Paths of files that no longer exist are dropped.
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

        public void load(string path)
        {
            // A missing file only shows information and leaves the current project open.
            if (!File.Exists(path))
            {
                m_console.EventHandler.onInfo("Project Not Found", "The file " + path + " doesn't exist.");
                return;
            }

            //
            // Close current project
            setProjectPath(path);
            // Project path is set before the load thread starts so media referenced by the project
            // resolve against the project's folder.
            resetView();

            WorkProgress progress = new WorkProgress();
            progress.Title = "Loading " + System.IO.Path.GetFileNameWithoutExtension(path);
            progress.SubTitle = "";
            progress.IsErrorTolerant = true;
            View.WorkProgressForm prog = new View.WorkProgressForm(progress);
            Thread thread = new Thread(() => loadThread(path, progress));
            thread.IsBackground = true;
            thread.Start();
            prog.ShowDialog();

            // Re-applied after the load thread, which may have cleared m_projectPath, so the title
            // and dialog folders match the result.
            setProjectPath(m_projectPath);
            m_stagesViewModel.HasBeenModified = false;

            // The modal progress dialog returns once the load thread calls end(); view restoration
            // may still be queued on the dispatcher at this point.
            IsInSettingsMode = true;

            if (progress.Warnings.Count > 0 && !progress.IsCancelled)
            {
                View.WarningsWindow warnings = new View.WarningsWindow("Project loaded successfully but there are some warnings. Don't freak out. Some items may be missing from your project.", progress.Warnings);
                warnings.ShowDialog();
            }
        }

        void resetView()
        {
            //
            // There's still a (very low) risk to get the z index lost if we delete a fixture from the tabbed window.
            View.AttachedProperties.DragInsideCanvasBehavior.Reset();
        }

        private string showOpenDialog(string title)
        {
            m_openFileDlg.AddExtension = true;
            m_openFileDlg.DefaultExt = ".elm";
            m_openFileDlg.Filter = String.Format("Project (*{0})|*{0}", ".elm");
            m_openFileDlg.Title = title;
            if (m_openFileDlg.ShowDialog() != DialogResult.OK) { return ""; }
            // The save dialog follows the folder just opened from so both dialogs point to the
            // same place.
            m_saveFileDlg.InitialDirectory = Path.GetDirectoryName(m_openFileDlg.FileName);

            return m_openFileDlg.FileName;
        }

        private bool showSaveDialog()
        {
            m_saveFileDlg.AddExtension = true;
            // With no project path the default name is "project"; the dialog adds ".elm".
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

        private bool save(string path)
        {
            try
            {
                // Settings are saved first so the licence date check throws LicenceSystemException
                // and the project is not written under a clock that moved back.
                saveApplicationSettings();
                m_console.MediaManager.BaseDir = System.IO.Path.GetDirectoryName(path);

                XmlDocument doc = new XmlDocument();
                XmlNode console = doc.CreateElement("console");
                // The version written here is the one loadThread accepts; raising it makes older
                // builds refuse the file.
                XmlHelpers.setAttribute(console, "version", SUPPORTED_FILE_VERSION);
                XmlHelpers.setAttribute(console, "appVersion", m_console.SystemInfo.AppVersion.ToString());
                saveModel(console);
                saveView(console);

                doc.AppendChild(console);

                doc.Save(path);
                setProjectPath(path);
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
            XmlHelpers.setAttribute(view, "displayArtnetHexadecimal", DisplayArtnetHexadecimal);

            XmlNode previews = XmlHelpers.createChild(view, "previews");
            // One entry per open preview window, holding its stage ID, position, size and
            // maximized state, so loadView can reopen it.
            foreach (BigLivePreviewWindow window in m_bigLivePreviews)
            {
                XmlNode preview = XmlHelpers.createChild(previews, "preview");
                XmlHelpers.setAttribute(preview, "stageID", window.ViewModel.Model.ID);
                XmlHelpers.setAttribute(preview, "fullscreen", window.WindowState == WindowState.Maximized);
                XmlHelpers.setAttribute(preview, "x", window.Left);
                XmlHelpers.setAttribute(preview, "y", window.Top);
                XmlHelpers.setAttribute(preview, "width", window.Width);
                XmlHelpers.setAttribute(preview, "height", window.Height);
            }
        }

        private void loadView(XmlNode node)
        {
            XmlNode view = XmlHelpers.getOptionalChild(node, "view");
            if (view != null)
            {
                DisplayArtnetHexadecimal = XmlHelpers.getOptionalAttributeAsBool(view, "displayArtnetHexadecimal", DisplayArtnetHexadecimal);

                // Once a view node exists, the previews child is mandatory; saveView always writes
                // it.
                XmlNode previews = XmlHelpers.getMandatoryChild(view, "previews");
                foreach (XmlNode node2 in previews.ChildNodes)
                {
                    if (node2.Name == "preview")
                    {
                        string stageID = XmlHelpers.getMandatoryAttributeAsString(node2, "stageID");
                        bool fullscreen = XmlHelpers.getMandatoryAttributeAsBool(node2, "fullscreen");
                        double x = XmlHelpers.getMandatoryAttributeAsDouble(node2, "x");
                        double y = XmlHelpers.getMandatoryAttributeAsDouble(node2, "y");
                        double width = XmlHelpers.getMandatoryAttributeAsDouble(node2, "width");
                        double height = XmlHelpers.getMandatoryAttributeAsDouble(node2, "height");

                        StageViewModel viewModel = m_stagesViewModel.Stages.FirstOrDefault(s => s.Model.ID == stageID);
                        // Previews of stages no longer in the project are skipped without error.
                        if (viewModel != null)
                        {
                            BigLivePreviewWindow window = OpenBigLivePreview(viewModel);
                            window.Left = x;
                            window.Top = y;
                            window.Width = width;
                            window.Height = height;
                            if (fullscreen)
                            {
                                window.WindowState = WindowState.Maximized;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a background thread while the progress dialog is modal on the UI thread;
        /// progress.end() must be reached on every path or that dialog never closes.
        /// </summary>
        private void loadThread(string path, WorkProgress progress)
        {
            bool ok = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                XmlNode consoleNode = getConsoleNode(doc);

                int fileVersion = XmlHelpers.getOptionalAttributeAsInt(consoleNode, "version", 1);
                // Files whose version is above the one this build writes are refused rather than
                // read partially.
                if (fileVersion > 1)
                {
                    throw new Exception("A newer app version is needed to open this file. Please update ELM.");
                }

                loadModel(consoleNode, progress);

                if (!progress.IsCancelled)
                {
                    // Preview windows are WPF objects, so the view part is rebuilt on the UI
                    // thread, and only when the model loaded and the user did not cancel.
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

            // On failure or cancel the path is cleared so a later save asks for a file name
            // instead of overwriting the file that failed to load.
            if (ok == false)
            {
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

        private XmlNode getConsoleNode(XmlDocument doc)
        {
            return XmlHelpers.getMandatoryChild(doc, "console");
        }

        void setProjectPath(string path)
        {
            m_projectPath = path;
            // An empty path means a new project; the dialogs keep their current folders.
            if (path != "")
            {
                m_saveFileDlg.InitialDirectory = System.IO.Path.GetDirectoryName(path);
                m_openFileDlg.InitialDirectory = m_saveFileDlg.InitialDirectory;
                m_console.MediaManager.BaseDir = System.IO.Path.GetDirectoryName(path);
            }

            updateWindowTitle();
        }

        void updateWindowTitle()
        {
            string file = getProjectFile(m_projectPath);
            string title = "ELM";
            // For example "C:\shows\club.elm" gives the title "club - ELM".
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

        private void exitAllModes()
        {
            IsInStageMode = false;
            IsInMediaMode = false;
            IsInSettingsMode = false;
            IsInScheduleMode = false;
            IsInLiveMode = false;
        }

        private void bigLivePreview_Closed(object sender, EventArgs e)
        {
            m_bigLivePreviews.Remove(sender as BigLivePreviewWindow);
            // Closing a preview changes the saved window layout, so the project is marked as
            // modified.
            m_mainView.HasBeenModified = true;
        }
    }
}
