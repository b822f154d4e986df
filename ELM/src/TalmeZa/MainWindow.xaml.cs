/*
 * Hosts the application's main window: it reads command-line options, allows only one running
 * instance, builds the MainViewModel and hands its parts to the child controls, and routes menu
 * commands and mode buttons to the view model. Start-up order matters: arguments are read before
 * the single-instance check because the "-close" option decides whether an already running
 * instance is shut down. Closing passes through a guard that cancels the first close request,
 * shows an asynchronous confirmation, and then closes again with m_isClosingConfirmed set.
 * m_closeReason carries state between these steps: CloseReason.lj skips the confirmation entirely,
 * both when this instance refuses to start and when another instance asks it to quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TalmeZa.Model.EventHandling;
using TalmeZa.ViewModel;
using MahApps.Metro.Controls.Dialogs;
using GalaSoft.MvvmLight.Threading;
using TalmeZa.ViewModel.Stage;
using TalmeZa.View;
using TalmeZa.Model.Licence;

namespace TalmeZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow,IMainView
    {
        /// <summary>
        /// Builds the window and wires everything up. Any exception during start-up is shown in a
        /// FatalErrorWindow, and the application shuts down only if the user picks Abort there.
        /// </summary>
        public MainWindow()
        {
            try
            {
                InitializeComponent();

                // Must run before validateSingleInstanceApp, which reads
                // m_forceCloseOtherAppInstances set here.
                processCommandLineArgs();

                // When another instance keeps running, the reason is set to lj so
                // MainWindow_Closing does not ask for confirmation, and the rest of the set-up is
                // skipped.
                if (!validateSingleInstanceApp())
                {
                    m_closeReason = CloseReason.lj;
                    Close();
                    return;
                }

                // Current_Exit ends the whole process when the application exits.
                Application.Current.Exit += Current_Exit;
                Loaded += Window1_Loaded;

                stagesBtn.Click += stagesBtn_Click;
                settingsBtn.Click += settingsBtn_Click;
                scheduleBtn.Click += scheduleBtn_Click;
                liveBtn.Click += liveBtn_Click;
                mediaBtn.Click += mediaBtn_Click;

                Closing += MainWindow_Closing;
                Closed += MainWindow_Closed;

                // The view model receives this window as its IMainView. It is started before
                // becoming the DataContext, and its event handler is subscribed so notifications
                // reach notificationControl.
                MainViewModel model = new MainViewModel(this);
                m_viewModel = model;
                model.start();
                DataContext = model;
                model.Console.EventHandler.Event += EventHandler_Event;

                DispatcherHelper.Initialize();

                // Each child control gets a reference to this window, and some also get Console
                // services. Scheduler, stages and live views share StagesViewModel as their
                // DataContext.
                configControl.init(model.Console, this, model.Console.Player);
                stagesView.init(this);
                schedulerControl.init(this);
                liveControl.init(this);
                mediaLibraryControl.init(this,model.Console.MediaManager);

                schedulerControl.DataContext = model.StagesViewModel;
                stagesView.DataContext = model.StagesViewModel;
                liveControl.DataContext = model.StagesViewModel;

                registerCommands();
            }
            catch (Exception ex)
            {
                FatalErrorWindow fatalError = new FatalErrorWindow("",ex);
                if (fatalError.show()==System.Windows.Forms.DialogResult.Abort) 
                {
                    m_closeReason = CloseReason.lj;
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Environment.Exit(0) ends the process with exit code 0 once WPF's Exit event fires, even
        /// if other threads are still running.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            Environment.Exit(0);
        }

        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            // m_projectToLoad is the last ".elm" argument found on the command line, or an empty
            // string if there was none.
            ViewModel.onMainWindowLoaded(m_projectToLoad);
        }

        private void registerCommands()
        {
            // Open has no CanExecute handler, so it is always enabled. Save and SaveAs are always
            // enabled, and Undo/Redo are enabled only in stage mode.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, open_Executed));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, save_Executed, save_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, saveAs_Executed, saveAs_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, undo_Executed, undo_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, redo_Executed, redo_CanExecute));
        }

        #region Single instance
        /// <summary>
        /// Index 0 of GetCommandLineArgs is the program itself, so scanning starts at 1. If several
        /// ".elm" files are given, the last one wins. Example: "app -close show.ELM" sets the force
        /// flag and loads "show.ELM", because the extension test ignores case.
        /// </summary>
        private void processCommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length>1)
            {
                for (int i=1; i < args.Length; i++)
                {
                    if (args[i] == "-close")
                        m_forceCloseOtherAppInstances = true;
                    else if (args[i].EndsWith(".elm",StringComparison.OrdinalIgnoreCase))
                        m_projectToLoad = args[i];
                }
            }
        }

        #region Imports
        //Import from user32.dll
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr PostMessage(IntPtr hwnd, uint Msg, IntPtr wParam, IntPtr lParam);

        #endregion
        //Const
        private const int WM_LJWANTYOUTOQUIT = 32766;

        /// <summary>
        /// The window handle exists only from this point on, so the message hook is attached here
        /// rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            //Attach hook so we're able to reveive Windows Messages
            HwndSource source = System.Windows.PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
                source.AddHook(WndProc);
        }

        /// <summary>
        /// Receive Windows Messages from other process
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //WM_LJWANTYOUTOQUIT message = need to quit NOW
            if (msg == WM_LJWANTYOUTOQUIT)
                quit(true);

            // handled is left false, so every message, including the quit message, still reaches
            // the default window processing.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Use an extra parameter "-close" to force any other instance of the application to close, before starting
        /// </summary>
        private bool m_forceCloseOtherAppInstances = false;

        /// <summary>
        /// Returns true when this process may keep running. It returns false after showing
        /// SingleInstanceAppForm if another instance holds the mutex and no "-close" option was
        /// given.
        /// </summary>
        private bool validateSingleInstanceApp()
        {
            bool createdNew;
            // The named mutex is requested with initial ownership. createdNew is false when
            // another process already created a mutex with this name.
            m_singleInstanceMutex = new Mutex(true, "TalmeZa", out createdNew);
            if (!createdNew)
            {
                bool applicationHasBeenStarted = true;
                // Other instances are found by process name, which is the entry assembly's file
                // name without its extension.
                Process[] allProcessesWithTheSameName = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
                if ((allProcessesWithTheSameName.Length > 0) &&(m_forceCloseOtherAppInstances))
                {
                    foreach (Process p in allProcessesWithTheSameName)
                    {
                        // The current process shares that name and must be skipped.
                        if (p.Id!=Process.GetCurrentProcess().Id)
                        {
                            // The other instance is asked to quit through WM_LJWANTYOUTOQUIT,
                            // which its WndProc turns into quit(true). It gets up to 5000 ms to
                            // exit and is killed after that. Because of the break, only the first
                            // other instance found is handled.
                            PostMessage(p.MainWindowHandle, WM_LJWANTYOUTOQUIT, IntPtr.Zero, IntPtr.Zero);
                            p.WaitForExit(5000);
                            if (!p.HasExited)
                                p.Kill();
                            applicationHasBeenStarted = false;
                            break;
                        }
                    }
                }

                if (applicationHasBeenStarted)
                {
                    //starting app failed, because it's already running
                    SingleInstanceAppForm app = new SingleInstanceAppForm();
                    //show dialog
                    app.ShowDialog();
                    return false;
                }
            }

            return true;
        }


        #endregion

        #region Commands
        private void open_Executed(object sender, RoutedEventArgs e)
        {
            ViewModel.load();
        }

        private void save_Executed(object sender, RoutedEventArgs e)
        {
            ViewModel.save();
        }

        private void saveAs_Executed(object sender, RoutedEventArgs e)
        {
            ViewModel.saveAs();
        }

        private void save_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // ContinueRouting false stops the CanExecute query from routing further up the tree.
            e.CanExecute = true;
            e.ContinueRouting = false;
        }

        private void saveAs_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.ContinueRouting = false;
        }

        private void undo_Executed(object sender, RoutedEventArgs e)
        {
            // Outside stage mode, Undo and Redo do nothing, matching their CanExecute handlers.
            if (IsInStageMode) stagesView.undo();
        }

        private void undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Outside stage mode, CanExecute keeps its default of false, so Undo is disabled.
            if (IsInStageMode)
            {
                e.CanExecute = true;
                e.ContinueRouting = false;
            }
        }

        private void redo_Executed(object sender, RoutedEventArgs e)
        {
            if (IsInStageMode) stagesView.redo();
        }

        private void redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInStageMode)
            {
                e.CanExecute = true;
                e.ContinueRouting = false;
            }
        }
        #endregion

        #region Event handling
        void EventHandler_Event(ApplicationEventDesc desc)
        {
            // Each application event replaces the notification control's current event.
            notificationControl.Event = desc;
        }
        #endregion

        #region Settings local data binding
        /// <summary>
        /// These properties read and write the view model directly, and nothing is stored in the
        /// window.
        /// </summary>
        public bool RunAtStartup
        {
            get { return ViewModel.RunAtStartup; }
            set { ViewModel.RunAtStartup = value; }
        }

        public bool DisplayArtnetHexadecimal
        {
            get { return ViewModel.DisplayArtnetHexadecimal; }
            set { ViewModel.DisplayArtnetHexadecimal = value; }
        }

        /// <summary>
        /// The modified flag belongs to StagesViewModel. MainWindow_Closing reads it to choose
        /// between the save prompt and the plain exit prompt.
        /// </summary>
        public bool HasBeenModified
        {
            get { return StagesViewModel.HasBeenModified; }
            set { StagesViewModel.HasBeenModified =value;}
        }

        public bool IsInStageMode
        {
            get { return ViewModel.IsInStageMode; }
            set { ViewModel.IsInStageMode = value; }
        }

        public bool IsInMediaMode
        {
            get { return ViewModel.IsInMediaMode; }
            set { ViewModel.IsInMediaMode = value; }
        }

        public bool IsInSettingsMode
        {
            get { return ViewModel.IsInSettingsMode; }
            set { ViewModel.IsInSettingsMode = value; }
        }
        #endregion

        /// <summary>
        /// Capture key presses
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The stages view sees key presses before the rest of the window, but only while it is
            // visible. The base call always runs afterwards.
            if (stagesView.IsVisible)
                stagesView.onKeyDown(e);
            base.OnPreviewKeyDown(e);
        }

        #region View models
        public TalmeZa.Model.Console Console
        {
            get { return ViewModel.Console; }
        }

        private MainViewModel ViewModel
        {
            get { return m_viewModel; }
        }

        public StagesViewModel StagesViewModel
        {
            get { return ViewModel.StagesViewModel; }
        }

        /// <summary>
        /// The selection lives in stagesView, so reading or setting the current stage goes through
        /// that control.
        /// </summary>
        public StageViewModel CurStage
        {
            get
            {
                return stagesView.getSelectedViewModel();
            }
            set
            {
                stagesView.setSelectedViewModel(value);
            }
        }

        public void OpenBigLivePreview(StageViewModel viewModel)
        {
            ViewModel.OpenBigLivePreview(viewModel);
            // Opening a big live preview counts as a project change, so the next close asks
            // whether to save.
            HasBeenModified = true;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each button sets one mode flag on the view model.
        /// </summary>
        private void stagesBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsInStageMode = true;
        }

        private void mediaBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsInMediaMode = true;
        }

        private void settingsBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsInSettingsMode = true;
        }

        private void scheduleBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsInScheduleMode = true;
        }

        private void liveBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsInLiveMode = true;
        }
        #endregion

        #region Closing
        /// <summary>
        /// The lj reason marks closes that skip the confirmation: a refused second start or a
        /// forced quit.
        /// </summary>
        private enum CloseReason
        {
            user,
            system,
            lj,
        }

        private CloseReason m_closeReason = CloseReason.user;
        /// <summary>
        /// Set only after the user confirms, so the second Close call passes through
        /// MainWindow_Closing.
        /// </summary>
        private bool m_isClosingConfirmed = false;
        #endregion

        /// <summary>
        /// An unconfirmed user close is always cancelled here. The dialog runs asynchronously and
        /// calls Close itself once the user agrees.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if ((!m_isClosingConfirmed) && (m_closeReason != CloseReason.lj))
            {
                if (HasBeenModified)
                    AskToSaveBeforeExit();
                else
                    AskToExit();
                   
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Save closes after saving and Don't closes without saving. Cancel returns null, which
        /// leaves the window open.
        /// </summary>
        private async void AskToSaveBeforeExit()
        {
            bool? result = await showConfirmMessageWithCancel("Exit", "Your project has been modified. Save before continuing?", "Save", "Don't");
            if (result != null)
            {
                if (result == true)
                    ViewModel.save();
                m_isClosingConfirmed = true;
                Close();
            }
        }

        /// <summary>
        /// Answering with the negative button leaves the window open, because the earlier close was
        /// already cancelled.
        /// </summary>
        private async void AskToExit()
        {
            bool confirmed = await showConfirmMessage("Exit", "Do you really want to get out?", "Exit");
            if (confirmed)
            {
                m_isClosingConfirmed = true;
                Close();
            }
        }

        /// <summary>
        /// Stops the view model once the window has actually closed. The null check covers a
        /// constructor that failed before m_viewModel was assigned.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            if (ViewModel!=null)
                ViewModel.stop();
        }

        /// <summary>
        /// Returns true only when at least one licence was imported and the resulting licence type
        /// is not Unlicensed. Cancelling the file dialog or an import error returns false, and
        /// errors are reported through EventHandler.
        /// </summary>
        public bool importLicense()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Filter = "License file (*.xml)|*.xml";
            if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return false;

            try
            {
                int count = ViewModel.LicenceManager.importFile(ofd.FileName);
                if (count > 0)
                    EventHandler.onInfo(count + ViewConstants.pluralize(" license", count) + " imported.", "");
                else
                    EventHandler.onInfo("No new license imported.", "It looks like there is no new license in this file.");
                // Example: a file that adds 2 licences while the current licence stays Unlicensed
                // reports the import but returns false.
                return ((count > 0) && (ViewModel.LicenceManager.Licence.Type != Licence.LicenceType.Unlicensed));
            }
            catch (System.Exception ex)
            {
                EventHandler.onError("Error loading license file", ex);
                return false;
            }
        }

        public async Task<bool> showConfirmMessage(string title, string question,string okText)
        {
            MetroDialogSettings settings = new MetroDialogSettings() 
            { 
                AffirmativeButtonText = okText,
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };
            // Shows an OK/cancel style dialog with okText on the affirmative button. Any result
            // other than Affirmative counts as false.
            var r = await DialogManager.ShowMessageAsync(this, title, question, MessageDialogStyle.AffirmativeAndNegative, settings);
            return (r == MessageDialogResult.Affirmative);
        }

        public async Task<bool?> showConfirmMessageWithCancel(string title, string question, string okText,string noText)
        {
            MetroDialogSettings settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = okText,
                NegativeButtonText = noText,
                FirstAuxiliaryButtonText = "Cancel",
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };
            var r = await DialogManager.ShowMessageAsync(this, title, question, MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);
            // Three results: null for the auxiliary Cancel button, true for okText, and false for
            // noText.
            if (r == MessageDialogResult.FirstAuxiliary)
                return null;
            return (r == MessageDialogResult.Affirmative);
        }

        #region IMainView Members
        /// <summary>
        /// Notifications and errors raised through this property go to the console's handler, which
        /// EventHandler_Event forwards to notificationControl.
        /// </summary>
        public ApplicationEventHandler EventHandler
        {
            get { return ViewModel.Console.EventHandler; }
        }
        #endregion

        System.Windows.Window IMainView.MainWindow
        {
            get { return this; }
        }

        /// <summary>
        /// Each read returns a new NullKeyboardHandler, and the setter discards any value it is
        /// given.
        /// </summary>
        public KeyboardHandler KeyboardHandler
        {
            get
            {
                return new NullKeyboardHandler();
            }
            set
            {
                
            }
        }

        public void handleShortcutKey(System.Windows.Input.ModifierKeys modifiers, System.Windows.Input.Key key)
        {

        }

        public void save()
        {
            ViewModel.save();
        }

        public void saveAs()
        {
            ViewModel.saveAs();
        }

        public void load()
        {
            ViewModel.load();
        }

        public void load(string path)
        {

        }

        public void newProject()
        {
            ViewModel.newProject();
        }

        /// <summary>
        /// With force set, the reason becomes lj, so MainWindow_Closing lets the window close
        /// without any prompt or save question.
        /// </summary>
        public void quit(bool force)
        {
            if (force)
                m_closeReason = CloseReason.lj;

            this.Close();
        }

        public void checkForUpdate()
        {
            ViewModel.checkForUpdate();
        }

        /// <summary>
        /// The url goes straight to Process.Start. Any exception is caught and shown as an error
        /// event instead of being thrown.
        /// </summary>
        public void openWebLink(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception)
            {
                EventHandler.onError("Unable to open webpage","Oops! Can't show you the webpage. Do you have a working internet connection?");
            }
        }

        /// <summary>
        /// Switches to the settings view first, then asks configControl to show the licence
        /// section.
        /// </summary>
        public void showLicenseWindow()
        {
            ViewModel.IsInSettingsMode = true;
            configControl.showLicense();
        }

        /// <summary>
        /// Each read returns a new empty list, so changes made to it are not kept.
        /// </summary>
        public List<string> RecentProjects
        {
            get
            {
                return new List<string>();
            }
        } 

        public bool AutoCheckForUpdate
        {
            get
            {
                return ViewModel.AutoCheckForUpdate;
            }
            set
            {
                ViewModel.AutoCheckForUpdate = value;
            }
        }

        public LicenceManager LicenceManager
        {
            get
            {
                return ViewModel.LicenceManager;
            }
        }

        /// <summary>
        /// Like RecentProjects, this returns a new empty list on every read.
        /// </summary>
        public List<TalmeZa.View.UICommand> UICommands
        {
            get
            {
                return new List<View.UICommand>();
            }
        }

        public void registerUICommand(UICommand command)
        {
            //nop
        }

        public void addInputBindings(Window window)
        {
            //nop
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }

        #region Members
        /// <summary>
        /// Assigned once in the constructor. It stays null if start-up fails before that point.
        /// </summary>
        private MainViewModel m_viewModel;
        /// <summary>
        /// The field keeps a reference to the single-instance mutex for the window's lifetime.
        /// </summary>
        private Mutex m_singleInstanceMutex;
        private string m_projectToLoad = "";
        #endregion
    }
}
