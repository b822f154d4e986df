/*
 * Main window code-behind. The constructor reads the command line, claims a named mutex so that
 * only one instance runs, creates and starts the MainViewModel, and wires the title-bar buttons to
 * the view model's mode flags. The Loaded event then hands the startup project and the startup
 * callback to the view model. A 60 ms render-priority timer runs only while the window is visible
 * and not minimised, and it raises UITimerFired on each tick. The Closing handler cancels every
 * close until a confirmation dialog sets m_isClosingConfirmed or a forced close reason is
 * recorded. A shared flag keeps confirmation dialogs and the file commands from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Windows.Interop;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows.Threading;
using Velopack;
using ELM.Model.Update;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using ELM.View.Stage;
using ELM.Model;
using ELM.ViewModel.Config;
using ELM.ViewModel.Sequences;
using ELM.View;
using ELM.Model.Licence;
using ELM.Model.EventHandling;
using ELM.Model.SingleInstance;
using NAudio.Wave;
using System.Threading;
using ELM.ViewModel.Media;
using ELM.View.Media;
using ELM.ViewModel.Live;
using ELM.View.Live;
using ELM.Model.Media;
using ELM.View.Config;
using System.Reflection;
using ELM.Model.Diagnostics;

namespace ELM
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, View.IMainView
    {
        /// <summary>
        /// Backed by a static field, so every MainWindow instance shares one value. It raises no
        /// change event, unlike the two preview properties below.
        /// </summary>
        public double MediaLiveThumbnailSize
        {
            get { return m_mediaLiveThumbnailSize; }
            set { m_mediaLiveThumbnailSize = value; }
        }
        private static double m_mediaLiveThumbnailSize = 40;

        /// <summary>
        /// Raised only when LivePreviewSquareSize really changes. Setting the current value again
        /// (for example 140 at startup) raises nothing.
        /// </summary>
        public event EventHandler LivePreviewSquareSizeChanged;
        public double LivePreviewSquareSize
        {
            get { return m_livePreviewSquareSize; }
            set
            {
                if (m_livePreviewSquareSize == value)
                    return;
                m_livePreviewSquareSize = value;
                LivePreviewSquareSizeChanged?.Invoke(this, new EventArgs());
            }
        }
        private double m_livePreviewSquareSize = 140;

        /// <summary>
        /// Raised only on a real change of LiveShowControlsInPreview, by the same equality guard as
        /// the preview size.
        /// </summary>
        public event EventHandler LiveShowControlsInPreviewChanged;
        public bool LiveShowControlsInPreview
        {
            get { return m_liveShowControlsInPreview; }
            set
            {
                if (m_liveShowControlsInPreview == value)
                    return;

                m_liveShowControlsInPreview = value;
                LiveShowControlsInPreviewChanged?.Invoke(this, new EventArgs());
            }
        }
        private bool m_liveShowControlsInPreview = true;

        /// <summary>
        /// Delegates to the stages view model. While StagesViewModel is null the getter reports
        /// false and the setter drops the value.
        /// </summary>
        public bool HasBeenModified
        {
            get { return StagesViewModel?.HasBeenModified ?? false; }
            set
            {
                if (StagesViewModel != null)
                    StagesViewModel.HasBeenModified = value;
            }
        }

        /// <summary>
        /// Fired on each tick of m_uiTimer, and once straight away whenever updateUITimers restarts
        /// the timer.
        /// </summary>
        public event EventHandler UITimerFired;

        /// <summary>
        /// Starts at the first enum member, user. Setting it to lj makes MainWindow_Closing let the
        /// close go ahead without any confirmation dialog.
        /// </summary>
        private CloseReason m_closeReason;

        private DispatcherTimer m_uiTimer;

        private MainViewModel m_viewModel;

        /// <summary>
        /// Kept in a field so the named mutex created in validateSingleInstanceApp stays open, and
        /// so stays visible to later instances, for as long as this window exists.
        /// </summary>
        private System.Threading.Mutex m_singleInstanceMutex;

        // Standard test mode window dimensions - ensure entire UI is visible for accurate screenshots/coordinates
        internal const double TestModeWindowWidth = 1600;
        internal const double TestModeWindowHeight = 1000;

        /// <summary>
        /// The mode properties only forward to the view model. IsInStageMode also decides whether
        /// the Undo and Redo bindings below are enabled.
        /// </summary>
        public bool IsInStageMode
        {
            get { return ViewModel.IsInStageMode; }
            set { ViewModel.IsInStageMode = value; }
        }

        public bool IsInLiveMode
        {
            get { return ViewModel.IsInLiveMode; }
            set { ViewModel.IsInLiveMode = value; }
        }

        public bool IsInMediaMode
        {
            get { return ViewModel.IsInMediaMode; }
            set { ViewModel.IsInMediaMode = value; }
        }

        public void openDeviceManagerProject()
        {
            // The flag is read back because the setter may not take effect; the Project tab is
            // chosen only once the mode was actually entered.
            ViewModel.IsInDeviceManagerMode = true;
            if (ViewModel.IsInDeviceManagerMode)
            {
                ViewModel.DeviceManagerWorkspace.SelectedTab = ELM.ViewModel.DeviceManager.DeviceManagerWorkspaceViewModel.ProjectTab;
            }
        }

        public bool IsInSettingsMode
        {
            get { return ViewModel.IsInSettingsMode; }
            set { ViewModel.IsInSettingsMode = value; }
        }

        /// <summary>
        /// Exposes the performer window owned by performControl; this class never creates or closes
        /// it.
        /// </summary>
        public System.Windows.Window PerformerWindow
        {
            get { return performControl.StagesGroupPerformerWindow; }
        }

        public void showPerformer()
        {
            performControl.showPerformer();
        }

        /// <summary>
        /// The sequences recorder gets the key first; if it marks the event handled, neither stage
        /// view sees it. Otherwise only one stage view receives it, and stagesView wins if both are
        /// visible.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            performControl.SequencesRecorderWindow?.HandleKeyDown(e);
            if (!e.Handled)
            {
                if (stagesView.IsVisible)
                    stagesView.onKeyDown(e);
                else if (stage3DsView.IsVisible)
                    stage3DsView.onKeyDown(e);
            }
            // The base call runs whether or not the key was handled above.
            base.OnPreviewKeyDown(e);
        }

        public MainWindow()
        {
            try
            {
                // The constructor's order matters. Command-line flags must be known before the
                // single-instance check, and the view model must exist before any control's init
                // is called or any DataContext is assigned.
                ELM.Model.Diagnostics.Log.Event(C51.d50(), C51.d45());

                InitializeComponent();

                ELM.Model.Diagnostics.Log.Event(C51.d50(), C51.d16());

                // The window title is built from a fixed prefix plus the edition label from
                // Constants.
                Title = C51.d50() + ELM.Model.Constants.EDITION_LABEL;
                if (Constants.IS_PREVIEW)
                {
                    Icon = BitmapFrame.Create(new Uri(C51.d49(), UriKind.Absolute));
                }

                // Must come before validateSingleInstanceApp, because that check reads
                // m_forceCloseOtherAppInstances, which is set here.
                processCommandLineArgs();
                if (false == validateSingleInstanceApp())
                {
                    // Records a forced close reason so that MainWindow_Closing does not open a
                    // dialog. The return skips all wiring for this rejected instance.
                    m_closeReason = CloseReason.lj;
                    Close();
                    return;
                }

                // Application exit is routed to Current_Exit, which ends the process outright.
                System.Windows.Application.Current.Exit += Current_Exit;

                Loaded += Window1_Loaded;

                stagesBtn.Click += stagesBtn_Click;
                voxelBtn.Click += voxelBtn_Click;
                settingsBtn.Click += settingsBtn_Click;
                liveBtn.Click += liveBtn_Click;
                sentryBtn.Click += sentryBtn_Click;
                deviceManagerBtn.Click += deviceManagerBtn_Click;
                performBtn.Click += PerformBtn_Click;
                mediaBtn.Click += mediaBtn_Click;

                Closing += MainWindow_Closing;
                Closed += MainWindow_Closed;
                masterOpacitySlider.MouseDoubleClick += MasterOpacitySlider_MouseDoubleClick;
                masterSpeedSlider.MouseDoubleClick += MasterSpeedSlider_MouseDoubleClick;

                // The speed slider runs up to 2, and a double-click on it resets it to 1.
                masterSpeedSlider.Maximum = 2;
                // The view model receives this window as its IMainView. It is started before it
                // becomes the DataContext, so bindings first see a started view model.
                MainViewModel viewModel = new MainViewModel(this);
                m_viewModel = viewModel;

                viewModel.start();
                DataContext = viewModel;
                // Application events from the console end up in the notification control via
                // EventHandler_Event.
                viewModel.Console.EventHandler.Event += EventHandler_Event;
                viewModel.Console.LegacyStage3DContentLoaded += Console_LegacyStage3DContentLoaded;

                // Test mode drives the window through the in-process test API; App stops it on exit.
                if (App.IsTestMode)
                {
                    // Test mode only: the test API server is given the view model and this
                    // dispatcher so it can act on the UI thread.
                    App.TestApiServer = new ELM.Model.TestApi.TestApiServer(viewModel, Dispatcher, App.TestApiPort);
                    App.TestApiServer.Start();
                }

                // Needs the console's input manager, so it can only be built after the view model
                // has been created and started.
                RemoteControlConfigViewModel = new RemoteControlConfigViewModel(m_viewModel.Console.InputManager, m_viewModel.Console, this);

                configControl.init(viewModel.Console, this, viewModel.Console.Player);
                serverLicencePage.init(LicenceManager, this);
                // The change event is marshalled onto the dispatcher before the lock is applied.
                // The immediate call just below sets the right state even if the event never
                // fires.
                viewModel.NeedsServerLicenceChanged += (a, needs) =>
                    Dispatcher.BeginInvoke((Action)(() => applyServerLicenceLock(needs)));
                applyServerLicenceLock(viewModel.NeedsServerLicence);
                stage3DsView.init(this);
                stagesView.init(this);
                liveControl.init(this, viewModel.VoxelLiveStages);
                performControl.init(viewModel.SequenceManagerViewModel, viewModel.SequencesRecorderViewModel, this);
                mediaLibraryControl.init(this, viewModel.Console.MediaManager);
                sentryWorkspace.init(viewModel);
                deviceManagerWorkspace.init(viewModel);

                // The three stage-related views share one StagesViewModel instead of inheriting
                // the MainViewModel DataContext.
                stage3DsView.DataContext = viewModel.StagesViewModel;
                stagesView.DataContext = viewModel.StagesViewModel;
                liveControl.DataContext = viewModel.StagesViewModel;

                registerCommands();

                // The timer is created stopped. updateUITimers starts and stops it as visibility
                // and window state change.
                m_uiTimer = new DispatcherTimer(DispatcherPriority.Render);
                m_uiTimer.Interval = new TimeSpan(0, 0, 0, 0, 60);
                m_uiTimer.Tick += M_uiTimer_Tick;

                StateChanged += MainWindow_StateChanged;
                IsVisibleChanged += MainWindow_IsVisibleChanged;
            }
            catch (Exception ex)
            {
                // Any startup exception shows the fatal error window. Only an Abort answer shuts
                // the application down; any other answer returns from the constructor with
                // whatever had been wired up by then.
                FatalErrorWindow errorWindow = new FatalErrorWindow("", ex);
                if (errorWindow.show() == System.Windows.Forms.DialogResult.Abort)
                {
                    m_closeReason = CloseReason.lj;
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// A double-click resets master speed to 1, the normal-speed value on this 0–2 slider.
        /// </summary>
        private void MasterSpeedSlider_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs a)
        {
            m_viewModel.Console.MasterSpeed = 1;
        }

        /// <summary>
        /// A double-click resets master opacity to 1.
        /// </summary>
        private void MasterOpacitySlider_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs a)
        {
            m_viewModel.Console.MasterOpacity = 1;
        }

        private void MainWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            updateUITimers();
        }

        private void MainWindow_StateChanged(object sender, EventArgs a)
        {
            updateUITimers();
        }

        /// <summary>
        /// The timer runs only while the window is visible and not minimised. On restart one tick
        /// is fired at once, so listeners refresh without waiting up to 60 ms.
        /// </summary>
        private void updateUITimers()
        {
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                m_uiTimer.Start();
                M_uiTimer_Tick(null, null);
            }
            else
            {
                m_uiTimer.Stop();
            }
        }

        private void M_uiTimer_Tick(object sender, EventArgs a)
        {
            UITimerFired?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// The window handle first exists here, so this is the earliest point at which WndProc can
        /// be hooked to receive the quit message posted by another instance.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Private window message number, inside the WM_USER range (0x0400–0x7FFF).
        /// forceCloseOtherInstance posts it to the main window of an older process.
        /// </summary>
        const int WM_LJWANTYOUTOQUIT = 0x7FFE;

        /// <summary>
        /// On the private quit message the window calls quit(true), which skips all save prompts.
        /// handled is left false, and zero is returned for every message.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_LJWANTYOUTOQUIT)
            {
                IntPtr retval = IntPtr.Zero;
                quit(true);
                return retval;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Logs, then calls Environment.Exit(0), so the process ends even if foreground threads are
        /// still running.
        /// </summary>
        void Current_Exit(object sender, ExitEventArgs e)
        {
            Log.Info(C51.d18());
            Environment.Exit(0);
        }

        /// <summary>
        /// Logs the application's current main window before and after this window takes that role.
        /// </summary>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            ELM.Model.Diagnostics.Log.Event(C51.d50(), C51.d28(), ("MainWindow", (Application.Current.MainWindow?.GetType().Name ?? C51.d26())));

            Application.Current.MainWindow = this;

            ELM.Model.Diagnostics.Log.Event(C51.d50(), C51.d25(), ("MainWindow", (Application.Current.MainWindow?.GetType().Name ?? C51.d26())));
            ELM.Model.Diagnostics.Log.Event(C51.d50(), C51.d48());
            ELM.Model.Diagnostics.Log.Event(C51.d19(), C51.d39());

            // The view model loads the startup project, optionally switches to live view, and
            // calls onStartupReady when it is done.
            ViewModel.onMainWindowLoaded(m_projectToLoad, m_gotoLiveViewAfterProjectLoad, onStartupReady);

            // Make sure window is within screen bounds
            ViewConstants.makeSureWindowIsWithinScreenBounds(this);

            // Reflect the license-gated lock state on the title bar buttons.
            // The buttons stay clickable; only the icon turns gold.
            applySentryLicenceLook();
            applyDeviceManagerLicenceLook();
            // Re-applies the gold locked look whenever one of the two licence properties changes.
            // This handler is never removed, and it lives as long as the window.
            ViewModel.PropertyChanged += (d, b) =>
            {
                if (b.PropertyName == C51.d23()) applySentryLicenceLook();
                if (b.PropertyName == C51.d51()) applyDeviceManagerLicenceLook();
            };

            // --- Test mode setup ---
            // Give the window a fixed position and size in test mode so that UI coordinates are predictable
            // and screenshots contain the entire program, regardless of screen resolution or DPI.
            if (App.IsTestMode)
            {
                // The window is set to Normal first, because position and size are not applied
                // visibly to a maximised window.
                WindowState = WindowState.Normal;
                Left = 0;
                Top = 0;
                Width = App.TestWindowWidth;
                Height = App.TestWindowHeight;
            }

            // Start minimised if requested on the command line,
            // after the window has been shown.
            if (m_startMinimized)
            {
                // Minimising happens only after loading, so the window is first created and laid
                // out at normal size.
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Save and SaveAs are always enabled. Undo and Redo are enabled only in stage mode, and
        /// Open has no CanExecute handler.
        /// </summary>
        private void registerCommands()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, open_Executed));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, save_Executed, save_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, saveAs_Executed, saveAs_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, undo_Executed, undo_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, redo_Executed, redo_CanExecute));
        }

        public Model.Console Console
        {
            get { return ViewModel.Console; }
        }

        public StagesViewModel StagesViewModel
        {
            get { return ViewModel.StagesViewModel; }
        }

        public Localizer Localizer
        {
            get { return Localizer.Instance; }
        }

        public RemoteControlConfigViewModel RemoteControlConfigViewModel { get; private set; }

        /// <summary>
        /// Ignored while a confirmation dialog is open, so the open dialog cannot be stacked over
        /// it. Save and SaveAs use the same guard.
        /// </summary>
        private void open_Executed(object sender, RoutedEventArgs a)
        {
            if (m_isShowingConfirmMessage)
            {
                return;
            }
            ViewModel.load();
        }

        private void save_Executed(object sender, RoutedEventArgs a)
        {
            if (m_isShowingConfirmMessage)
            {
                return;
            }
            ViewModel.save();
        }

        private void saveAs_Executed(object sender, RoutedEventArgs a)
        {
            if (m_isShowingConfirmMessage)
            {
                return;
            }
            ViewModel.saveAs();
        }

        /// <summary>
        /// ContinueRouting is set to false, so this window's answer ends the CanExecute query.
        /// </summary>
        private void save_CanExecute(object sender, CanExecuteRoutedEventArgs a)
        {
            a.CanExecute = true;
            a.ContinueRouting = false;
        }

        private void saveAs_CanExecute(object sender, CanExecuteRoutedEventArgs a)
        {
            a.CanExecute = true;
            a.ContinueRouting = false;
        }

        /// <summary>
        /// Only stage mode has an undo stack here. Elsewhere the command does nothing.
        /// </summary>
        private void undo_Executed(object sender, RoutedEventArgs a)
        {
            if (IsInStageMode)
            {
                stagesView.undo();
            }
        }

        /// <summary>
        /// Outside stage mode the event args are left untouched, so this binding leaves Undo
        /// disabled.
        /// </summary>
        private void undo_CanExecute(object sender, CanExecuteRoutedEventArgs a)
        {
            if (IsInStageMode)
            {
                a.CanExecute = true;
                a.ContinueRouting = false;
            }
        }

        private void redo_Executed(object sender, RoutedEventArgs a)
        {
            if (IsInStageMode)
            {
                stagesView.redo();
            }
        }

        private void redo_CanExecute(object sender, CanExecuteRoutedEventArgs a)
        {
            if (IsInStageMode)
            {
                a.CanExecute = true;
                a.ContinueRouting = false;
            }
        }

        /// <summary>
        /// The notification control shows only the latest event. Each new event replaces the one
        /// shown.
        /// </summary>
        void EventHandler_Event(ELM.Model.EventHandling.ApplicationEventDesc a)
        {
            notificationControl.Event = a;
        }

        /// <summary>
        /// The console may raise this off the UI thread, so the warning box is marshalled to the
        /// dispatcher. The window is passed as owner only while it is visible.
        /// </summary>
        void Console_LegacyStage3DContentLoaded()
        {
            Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    string title = Localizer.T(C51.d47(), C51.d46());
                    string message = Localizer.T(C51.d44(), C51.d14());
                    if (IsVisible)
                        MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    else
                        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }));
        }

        public bool RunAtStartup
        {
            get { return ViewModel.RunAtStartup; }
            set { ViewModel.RunAtStartup = value; }
        }

        public ERunAtStartupMode RunAtStartupMode
        {
            get { return ViewModel.RunAtStartupMode; }
            set { ViewModel.RunAtStartupMode = value; }
        }

        public bool DisplayArtnetHexadecimal
        {
            get { return ViewModel.DisplayArtnetHexadecimal; }
            set { ViewModel.DisplayArtnetHexadecimal = value; }
        }

        /// <summary>
        /// Opens a big live preview for the given stage.
        /// </summary>
        /// <param name="viewModel">The stage</param>
        public void OpenBigLivePreview(StageViewModel viewModel)
        {
            ViewModel.OpenBigLivePreview(viewModel, "");
            HasBeenModified = true;
        }

        /// <summary>
        /// Sets the visibility of a big live preview for a specific stage.
        /// </summary>
        /// <param name="stageID">The stage ID</param>
        /// <param name="visible">Whether to show the preview</param>
        public void SetBigLivePreviewVisible(string stageID, bool visible)
        {
            ViewModel.SetBigLivePreviewVisible(stageID, visible);
        }

        public event EventHandler<StageViewModel> CurStageChanged;
        /// <summary>
        /// The setter raises CurStageChanged on every assignment, including assigning the stage
        /// that is already selected.
        /// </summary>
        public StageViewModel CurStage
        {
            get { return stagesView.getSelectedViewModel(); }
            set
            {
                stagesView.setSelectedViewModel(value);
                CurStageChanged?.Invoke(this, value);
            }
        }

        private void stagesBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInStageMode = true;
        }

        private void voxelBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInVoxelMode = true;
        }

        private void mediaBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInMediaMode = true;
        }

        /// <summary>
        /// When an update is available, the first visit to settings opens the About page and
        /// acknowledges the update, so later visits open settings normally.
        /// </summary>
        private void settingsBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInSettingsMode = true;
            if (ViewModel.IsUpdateAvailable)
            {
                configControl.showAbout();
                ViewModel.AcknowledgeUpdate();
            }
        }

        private void liveBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInLiveMode = true;
        }

        private void sentryBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInSentryMode = true;
        }

        /// <summary>
        /// Puts the Sentry icon into its license-locked look: gold tinted with a
        /// tooltip explaining the limitation. The button stays clickable.
        /// Reapplied as the licence changes.
        /// </summary>
        private void applySentryLicenceLook()
        {
            if (sentryBtn == null) return;
            if (ViewModel?.IsSentryLicensed ?? true)
            {
                sentryBtn.ClearValue(Control.ForegroundProperty);
                sentryBtn.ClearValue(FrameworkElement.ToolTipProperty);
            }
            else
            {
                sentryBtn.Foreground = System.Windows.Media.Brushes.Gold;
                sentryBtn.ToolTip = C51.d43();
            }
        }

        private void deviceManagerBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInDeviceManagerMode = true;
        }

        /// <summary>
        /// Same pattern as applySentryLicenceLook, applied to the device manager button and its own
        /// licence flag.
        /// </summary>
        private void applyDeviceManagerLicenceLook()
        {
            if (deviceManagerBtn == null) return;
            if (ViewModel?.IsDeviceManagerLicensed ?? true)
            {
                deviceManagerBtn.ClearValue(Control.ForegroundProperty);
                deviceManagerBtn.ClearValue(FrameworkElement.ToolTipProperty);
            }
            else
            {
                deviceManagerBtn.Foreground = System.Windows.Media.Brushes.Gold;
                deviceManagerBtn.ToolTip = C51.d31();
            }
        }

        private void PerformBtn_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.IsInPerformMode = true;
        }

        /// <summary>
        /// Three early returns let the close go ahead: test mode, a close already confirmed, and a
        /// forced quit. Otherwise the close is always cancelled and an async dialog starts. If the
        /// dialog confirms, it sets m_isClosingConfirmed and calls Close again, and that second
        /// pass returns early.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs a)
        {
            ELM.Model.Diagnostics.Log.Info(C51.d10() + App.IsTestMode + C51.d15() + m_closeReason + C51.d9() + m_isClosingConfirmed + C51.d25());

            // In test mode, skip confirmation dialogs and close immediately
            if (App.IsTestMode)
            {
                return;
            }

            if (m_isClosingConfirmed)
            {
                return;
            }

            if (m_closeReason == CloseReason.lj)
            {
                // A forced quit was requested
                return;
            }

            // A read-only project is never offered a save, even when it has been modified. It gets
            // the plain exit question instead.
            if (HasBeenModified && !ViewModel.IsProjectReadOnly)
            {
                AskToSaveBeforeExit();
            }
            else
            {
                AskToExit();
            }

            a.Cancel = true;
        }

        /// <summary>
        /// Runs once the first time the main window has been loaded.
        /// </summary>
        private void onStartupReady()
        {
            if (!App.IsTestMode)
            {
                // Listen for PixelDesigner links sent by other instances.
                try
                {
                    // Links from other instances arrive on the pipe's thread and are passed to the
                    // dispatcher before import. A pipe that cannot be opened is logged, and
                    // startup carries on without the listener.
                    m_linkChannel = InstanceLinkChannel.Listen(InstanceLinkChannel.DefaultPipeName,
                        link => Dispatcher.BeginInvoke(new Action(() => openLinkAsync(link))));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    ELM.Model.Diagnostics.Log.Error(C51.d11(), ex);
                }

                // Velopack: make sure the link scheme is registered for the current user.
                if (ViewModel.IsVelopackInstall)
                {
                    // The process path is read on the UI thread. Registering the URL scheme runs
                    // on the thread pool so it does not delay the UI.
                    string exe = Environment.ProcessPath;
                    Task.Run(() =>
                    {
                        if (UrlSchemeRegistration.EnsureRegisteredForCurrentUser(exe))
                            ELM.Model.Diagnostics.Log.Info(C51.d4());
                    });
                }
            }

            // A link received on the command line at startup.
            if (App.LinkRejectedOnStartup != null)
            {
                // A link that was rejected on the command line is reported instead of opened. Only
                // when nothing was rejected is a startup link imported.
                EventHandler.onError(Localizer.T(C51.d5(), C51.d2()), App.LinkRejectedOnStartup);
            }
            else if (App.LinkToOpenOnStartup != null)
            {
                // The task is discarded on purpose: openLinkAsync reports its own failures through
                // the event handler.
                _ = openLinkAsync(App.LinkToOpenOnStartup);
            }
        }

        /// <summary>
        /// True while an import is running. A second link that arrives during the import is
        /// dropped, not queued. The finally block always resets it.
        /// </summary>
        private bool m_isOpeningLink;

        /// <summary>
        /// Brings the window forward and imports the linked PixelDesigner export.
        /// </summary>
        private async Task openLinkAsync(Model.PixelDesigner.ElmImportLink link)
        {
            if (m_isOpeningLink)
            {
                return;
            }
            m_isOpeningLink = true;
            try
            {
                // The window is restored and activated first, so the import dialogs appear in
                // front of the user.
                if (WindowState == WindowState.Minimized)
                {
                    SystemCommands.RestoreWindow(this);
                }
                Activate();
                await View.Stage.PixelDesignerImportFlow.importAsync(
                    this, link, ELM.View.Stage.PixelDesignerImportTarget.Ask);
            }
            catch (Exception ex)
            {
                EventHandler.onError(Localizer.T(C51.d0(), C51.d1()), ex);
            }
            finally
            {
                m_isOpeningLink = false;
            }
        }

        /// <summary>
        /// The link channel is disposed first so that no link import starts while the view model is
        /// stopping. Errors from stop are logged and not rethrown.
        /// </summary>
        void MainWindow_Closed(object sender, EventArgs a)
        {
            m_linkChannel?.Dispose();
            m_linkChannel = null;

            Log.Info(C51.d12());

            if (ViewModel != null)
            {
                try
                {
                    ViewModel.stop();
                }
                catch (System.Exception ex)
                {
                    Log.Error(C51.d13(), ex);
                }
            }

            Log.Info(C51.d3());
        }

        /// <summary>
        /// Returns false when the user cancels the file dialog or the import fails. Returns true
        /// only if at least one licence was imported and the resulting licence is not an evaluation
        /// one. Example: importing one evaluation licence shows the success message but returns
        /// false.
        /// </summary>
        public bool importLicense()
        {
            string filename = ViewConstants.browseForFile(Localizer.T(C51.d6(), C51.d7()), C51.d8(), C51.d9());
            if (filename == null)
                return false;

            try
            {
                int nimp = ViewModel.LicenceManager.importFile(filename);
                if (nimp > 0)
                    EventHandler.onInfo(Localizer.T(C51.d65(), C51.d64()), "");
                else
                    EventHandler.onInfo(Localizer.T(C51.d63(), C51.d62()), "");

                return nimp > 0 && ViewModel.LicenceManager.Licence.Type != Licence.LicenceType.Evaluation;
            }
            catch (Exception ex)
            {
                EventHandler.onError(Localizer.errorTitle(C51.d61(), C51.d60()), ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the user if the project should be saved before exit
        /// </summary>
        async void AskToSaveBeforeExit()
        {
            var result = await showConfirmMessageWithCancel(C51.d56(), Localizer.T(C51.d59(), C51.d24()), Localizer.T(C51.d31(), C51.d22()), Localizer.T(C51.d29(), C51.d21()), Localizer.T(C51.d17(), C51.d18()));
            if (!result.HasValue)
                return;

            if (result.Value && !ViewModel.save())
                return;

            m_isClosingConfirmed = true;
            Close();
            return;
        }

        /// <summary>
        /// Asks the user whether to exit the application.
        /// </summary>
        async void AskToExit()
        {
            var result = await showConfirmMessage(C51.d41(), Localizer.T(C51.d27(), C51.d25()), Localizer.T(C51.d26(), C51.d17()), Localizer.T(C51.d25(), C51.d25()));
            if (!result)
                return;

            m_isClosingConfirmed = true;
            Close();
            return;
        }

        public event EventHandler BeforeShowingConfirmMessage;

        /// <summary>
        /// Public wrappers that raise the before and after dialog events for dialogs shown outside
        /// this class.
        /// </summary>
        public void beforeShowingMessage()
        {
            BeforeShowingConfirmMessage?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler AfterShowingConfirmMessage;

        public void afterShowingMessage()
        {
            AfterShowingConfirmMessage?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shared by both confirm methods and by the open and save commands, so that only one
        /// confirmation dialog is open at a time.
        /// </summary>
        private bool m_isShowingConfirmMessage = false;

        /// <summary>
        /// Shows a confirm dialog. The messages are derived from the localizerId.
        /// </summary>
        /// <param name="localizerId">The localizer ID</param>
        /// <param name="title">The resource string to use for the title</param>
        /// <param name="question">The resource string to use for the question</param>
        /// <param name="okText">The resource string to use for the ok button</param>
        /// <returns>True if confirmed</returns>
        public async Task<bool> showConfirmMessage(string localizerId, string title, string question, string okText)
        {
            if (m_isShowingConfirmMessage)
            {
                return false;
            }

            BeforeShowingConfirmMessage?.Invoke(this, EventArgs.Empty);

            var mySettings = new MetroDialogSettings()
            {
                AffirmativeButtonText = Localizer.T(localizerId + C51.d58(), okText),
                NegativeButtonText = Localizer.T(C51.d30(), C51.d20()),
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };

            m_isShowingConfirmMessage = true;

            var result = await DialogManager.ShowMessageAsync(
                this,
                Localizer.T(localizerId + C51.d57(), title),
                Localizer.T(localizerId + C51.d52(), question),
                MessageDialogStyle.AffirmativeAndNegative,
                mySettings);

            m_isShowingConfirmMessage = false;
            AfterShowingConfirmMessage?.Invoke(this, EventArgs.Empty);

            return result == MessageDialogResult.Affirmative;
        }

        /// <summary>
        /// Shows a confirm dialog. The messages are derived from the localizerId.
        /// </summary>
        /// <param name="localizerId">The localizer ID</param>
        /// <param name="title">The resource string to use for the title</param>
        /// <param name="question">The resource string to use for the question</param>
        /// <param name="okText">The resource string to use for the ok button</param>
        /// <returns>True if confirmed, false if NOT confirmed, null if canceled</returns>
        public async Task<bool?> showConfirmMessageWithCancel(string localizerId, string title, string question, string okText, string noText)
        {
            if (m_isShowingConfirmMessage)
            {
                return null;
            }

            BeforeShowingConfirmMessage?.Invoke(this, EventArgs.Empty);

            var mySettings = new MetroDialogSettings()
            {
                AffirmativeButtonText = Localizer.T(localizerId + C51.d16(), okText),
                NegativeButtonText = Localizer.T(localizerId + C51.d13(), noText),
                FirstAuxiliaryButtonText = Localizer.T(C51.d14(), C51.d11()),
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };

            m_isShowingConfirmMessage = true;

            var result = await DialogManager.ShowMessageAsync(
                this,
                Localizer.T(localizerId + C51.d50(), title),
                Localizer.T(localizerId + C51.d12(), question),
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary,
                mySettings);

            m_isShowingConfirmMessage = false;
            AfterShowingConfirmMessage?.Invoke(this, EventArgs.Empty);

            switch (result)
            {
                case MessageDialogResult.FirstAuxiliary:
                    return null;
                case MessageDialogResult.Affirmative:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Event handler of the console. Error and info messages from this window all go through
        /// it.
        /// </summary>
        public ApplicationEventHandler EventHandler
            => ViewModel.Console.EventHandler;

        Window View.IMainView.MainWindow
            => this;

        System.String View.IMainView.Title
        {
            get { return Title; }
            set { Title = value; }
        }

        public void save()
        {
            ViewModel.save();
        }

        public void saveAs()
        {
            ViewModel.saveAs();
        }

        /// <summary>
        /// Errors from loading are reported through the event handler and not thrown. The overload
        /// with a path uses loadAndAskToSave, so unsaved changes get a prompt first.
        /// </summary>
        public void load()
        {
            try
            {
                ViewModel.load();
            }
            catch (Exception ex)
            {
                EventHandler.onError(Localizer.errorTitle(C51.d55(), C51.d32()), ex);
            }
        }

        public void load(string path)
        {
            try
            {
                ViewModel.loadAndAskToSave(path);
            }
            catch (Exception ex)
            {
                EventHandler.onError(Localizer.errorTitle(C51.d33(), C51.d34()), ex);
            }
        }

        public void newProject()
        {
            ViewModel.newProject();
        }

        public Task<bool> newProjectAsync()
        {
            return ViewModel.newProjectAsync();
        }

        /// <summary>
        /// A forced quit marks the close reason, so MainWindow_Closing returns before any prompt.
        /// Without force the normal confirmation flow runs.
        /// </summary>
        public void quit(bool force)
        {
            if (force)
            {
                m_closeReason = CloseReason.lj;
            }
            Close();
        }

        public void checkForUpdate()
        {
            ViewModel.checkForUpdate();
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default handler on .NET Core,
        /// where it defaults to false. A failure is reported without the exception details.
        /// </summary>
        public void openWebLink(string url)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(url);
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch (Exception)
            {
                EventHandler.onError(C51.d37(), C51.d8());
            }
        }

        /// <summary>
        /// Opens the purchase page in the browser, then switches this window to the licence page in
        /// settings.
        /// </summary>
        public void openBuyLicense()
        {
            try
            {
                string url = C51.d36();
                openWebLink(url);
                showLicenseWindow();
            }
            catch (Exception)
            {
                EventHandler.onError(C51.d3(), C51.d13());
            }
        }

        /// <summary>
        /// Puts the whole app into, or takes it out of, its server licence-lock
        /// state. While locked, the menu bar and every workspace are disabled.
        /// </summary>
        private void applyServerLicenceLock(bool a)
        {
            mainMenuBar.IsEnabled = !a;

            // The whole app is disabled on the server build until a licence is
            // valid — toolbar and workspaces alike.
            foreach (var ctrl in new System.Windows.UIElement[]
            {
                stage3DsView, voxelStagesView, stagesView, mediaLibraryControl,
                configControl, liveControl, sentryWorkspace, deviceManagerWorkspace,
                performControl,
            })
                ctrl.IsEnabled = !a;
        }

        /// <summary>
        /// Settings mode is switched on first, so the config control is on screen before it moves
        /// to its licence page.
        /// </summary>
        public void showLicenseWindow()
        {
            ViewModel.IsInSettingsMode = true;
            configControl.showLicense();
        }

        /// <summary>
        /// Both demo banner buttons hide the banner. Only Activate also opens the licence page.
        /// </summary>
        private void DemoBannerActivate_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.ShowDemoBanner = false;
            showLicenseWindow();
        }

        private void DemoBannerDismiss_Click(object sender, RoutedEventArgs a)
        {
            ViewModel.ShowDemoBanner = false;
        }

        public List<string> RecentProjects
        {
            get { return ViewModel.RecentProjects; }
        }

        public bool AutoCheckForUpdate
        {
            get { return ViewModel.AutoCheckForUpdate; }
            set { ViewModel.AutoCheckForUpdate = value; }
        }

        public LicenceManager LicenceManager
        {
            get { return ViewModel.LicenceManager; }
        }

        /// <summary>
        /// Private view model accessor. It is null until the constructor assigns m_viewModel.
        /// </summary>
        MainViewModel ViewModel
        {
            get { return m_viewModel; }
        }

        private bool m_isClosingConfirmed = false;

        /// <summary>
        /// Pipe listener created in onStartupReady and disposed in MainWindow_Closed. It stays null
        /// in test mode or when listening failed.
        /// </summary>
        private InstanceLinkChannel m_linkChannel;

        /// <summary>
        /// Goto live view after the project has been loaded.
        /// </summary>
        private bool m_gotoLiveViewAfterProjectLoad = false;

        /// <summary>
        /// Whether to start minimised, as requested on the command line
        /// </summary>
        private bool m_startMinimized = false;

        /// <summary>
        /// The project to load on startup
        /// </summary>
        private string m_projectToLoad = "";

        /// <summary>
        /// processCommandLineArgs. Get additional args from command line.
        /// </summary>
        private void processCommandLineArgs()
        {
            if (App.IsLinkLaunch)
            {
                return;
            }

            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    if (String.Equals(args[i], C51.d53(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_forceCloseOtherAppInstances = true;
                    }
                    else if (String.Equals(args[i], C51.d42(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_startMinimized = true;
                    }
                    else if (String.Equals(args[i], C51.d40(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_gotoLiveViewAfterProjectLoad = true;
                    }
                    else if (args[i].EndsWith(C51.d4(), StringComparison.OrdinalIgnoreCase) ||
                        args[i].EndsWith(C51.d38(), StringComparison.OrdinalIgnoreCase) ||
                        args[i].EndsWith(C51.d4(), StringComparison.OrdinalIgnoreCase))
                    {
                        m_projectToLoad = args[i];
                    }
                }
            }

            if (!String.IsNullOrEmpty(App.ProjectToOpenOnStartup))
            {
                m_projectToLoad = App.ProjectToOpenOnStartup;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }

        private bool m_forceCloseOtherAppInstances = false;

        /// <summary>
        /// validateSingleInstanceApp
        /// </summary>
        /// <returns>True if OK</returns>
        private bool validateSingleInstanceApp()
        {
            bool createdNew = false;

            if (App.IsTestMode)
            {
                // Skip single instance check in test mode to allow automated testing
                return true;
            }

            m_singleInstanceMutex = new System.Threading.Mutex(true, C51.d18(), out createdNew);
            if (!createdNew)
            {
                // A link launch that finds a running instance never starts a second window when
                // the link is missing or the send succeeds. If the send fails, it falls through to
                // the normal duplicate handling.
                if (App.IsLinkLaunch)
                {
                    // Hand the link to the running instance, which opens it in
                    // the project that instance is currently using.
                    if (App.LinkToOpenOnStartup == null)
                    {
                        return false;
                    }
                    if (InstanceLinkChannel.TrySend(InstanceLinkChannel.DefaultPipeName, App.LinkToOpenOnStartup))
                    {
                        return false;
                    }
                    // The other instance is gone; start normally below.
                }

                bool canShowDialog = true;
                if (m_forceCloseOtherAppInstances)
                {
                    canShowDialog = !forceCloseOtherInstance();
                }

                if (canShowDialog)
                {
                    SingleInstanceAppForm form = new SingleInstanceAppForm();
                    bool? closeOtherInstance = form.ShowDialog();
                    return closeOtherInstance != null && closeOtherInstance.Value == true && forceCloseOtherInstance();
                }
            }

            return true;
        }

        /// <summary>
        /// Looks for processes with the entry assembly's file name and acts only on the first one
        /// whose ID differs from this process. It posts the quit message, waits up to 5 seconds,
        /// kills the process if it is still running, and returns true. Returns false if there is no
        /// other process.
        /// </summary>
        private bool forceCloseOtherInstance()
        {
            foreach (System.Diagnostics.Process otherProc in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)))
            {
                // Find the other, old, process, with the same name but another ID
                if (otherProc.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
                {
                    PostMessage(otherProc.MainWindowHandle, WM_LJWANTYOUTOQUIT, IntPtr.Zero, IntPtr.Zero);
                    var ok = otherProc.WaitForExit(5000);

                    if (!otherProc.HasExited)
                    {
                        // Kill the process
                        otherProc.Kill();
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// user is the default value of m_closeReason. lj is set by quit(true) and on startup
        /// failure, and it makes MainWindow_Closing skip every prompt. system is not assigned
        /// anywhere here.
        /// </summary>
        private enum CloseReason
        {
            user,
            system,
            lj,
        }
    }
}
