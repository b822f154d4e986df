/*
 * Shows a server-screen dashboard: project, clock, network adapters, output rate, stage and
 * universe counts, remote-control settings, subsystem status monitors and live output previews.
 * The window builds a ServerViewModel as its DataContext and drives it with three dispatcher
 * timers that run only while the window is visible. A 1 s tick calls update, which re-raises
 * change notifications, re-syncs the preview tiles and refreshes the monitors. A 100 ms tick
 * redraws only the tiles, and a 6 s tick swaps between the alert panel and the tiles. Closing the
 * window only minimizes it, until the application's main window closes.
 */
using ELM.Model;
using ELM.Model.Diagnostics;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ELM;
using ELM.ViewModel.Config;
using MahApps.Metro.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Logique d'interaction pour ServerWindow.xaml
    /// </summary>
    public partial class ServerWindow : MetroWindow
    {
        /// <summary>
        /// Set only by MainWindow_Closing when the main window's close goes ahead. It lets
        /// ServerWindow_Closing allow the close instead of minimizing.
        /// </summary>
        private bool m_mainWindowClosing = false;

        private const int ThumbRefreshMs = 100;          // ~10 fps preview refresh
        /// <summary>
        /// Period of m_alertAlternateTimer. While an alert exists, each tick flips between the
        /// alert panel and the tiles, so each stays on screen for 6 s.
        /// </summary>
        private const int AlertAlternateSeconds = 6;

        /// <summary>
        /// Both references are handed to ServerViewModel and are captured by the status-monitor
        /// delegates built in initStatusMonitors.
        /// </summary>
        private IMainView m_mainView;
        /// <summary>
        /// All three timers are created in the constructor. Window_IsVisibleChanged starts and
        /// stops them together, so nothing refreshes while the window is hidden.
        /// </summary>
        private DispatcherTimer m_refreshTimer;
        private DispatcherTimer m_thumbTimer;
        private DispatcherTimer m_alertAlternateTimer;
        private Player m_player;

        /// <summary>
        /// One output preview. A 2D stage is identified by its freeform stage view-model; a
        /// voxel-cube stage by its VoxelStage. Decoupling the thumbnail from the OUTPUT stage
        /// (rather than the freeform stage) is what lets voxel cubes be previewed too: a cube's
        /// slice stages are themselves freeform stages, so the freeform preview cannot see it.
        /// </summary>
        private abstract class StageTile : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
        {
            public abstract string Name { get; }
            public abstract BitmapSource Image { get; }
            /// <summary>
            /// Identity used by syncTiles. A tile is kept across ticks as long as the stage object
            /// at its position is the same reference.
            /// </summary>
            public abstract object Key { get; }
            /// <summary>
            /// Called on the dispatcher thread from refreshStageThumbs. Implementations raise
            /// "Image" when the exposed bitmap object changes, so bindings pick up a replacement
            /// bitmap.
            /// </summary>
            public abstract void refresh();
        }

        private sealed class Stage2DTile : StageTile
        {
            private readonly ELM.ViewModel.Stage.StageViewModel m_stage;
            /// <summary>
            /// Last bitmap reference seen, so "Image" is raised only when the view-model hands out
            /// a different bitmap object, not on every 100 ms refresh.
            /// </summary>
            private BitmapSource m_lastImage;
            public Stage2DTile(ELM.ViewModel.Stage.StageViewModel stage) { m_stage = stage; }
            public override string Name { get { return m_stage.NameForDisplay; } }
            public override object Key { get { return m_stage; } }
            public override BitmapSource Image { get { return m_stage.OutputPreviewBitmap; } }
            public override void refresh()
            {
                // The stage view-model is refreshed before its output preview is regenerated from
                // the model's extra layers. The preview bitmap is read only after both calls.
                m_stage.refresh();
                m_stage.refreshOutputPreview(m_stage.Model.ExtraLayers);
                var newImg = m_stage.OutputPreviewBitmap;
                if (!Object.ReferenceEquals(newImg, m_lastImage))
                {
                    m_lastImage = newImg;
                    OnPropertyChanged("Image");
                }
            }
        }

        /// <summary>
        /// A voxel-cube stage preview: the per-pixel MAX RGB of all of its slices, so a bulb
        /// visible on any slice lights the preview - giving a reliable volume preview without
        /// a 3D renderer.
        /// </summary>
        private sealed class VoxelStageTile : StageTile
        {
            private const int Border = 1;

            private readonly ELM.Model.Voxel.VoxelStage m_voxel;
            private readonly ELM.Model.Console m_console;
            /// <summary>
            /// A callback rather than a fixed width, so each refresh uses the current
            /// ServerViewModel.ThumbWidth, which shrinks as more tiles are added.
            /// </summary>
            private readonly Func<int> m_pixelWidth;
            /// <summary>
            /// Recreated whenever the computed size changes. The two byte buffers are reallocated
            /// with it, so all three always share one stride and height.
            /// </summary>
            private WriteableBitmap m_bitmap;
            private byte[] m_accum;             // running MAX across slices
            private byte[] m_scratch;           // per-slice render target

            public VoxelStageTile(ELM.Model.Voxel.VoxelStage voxel, ELM.Model.Console console, Func<int> pixelWidth)
            {
                m_voxel = voxel;
                m_console = console;
                m_pixelWidth = pixelWidth;
            }

            public override string Name { get { return m_voxel.Name; } }
            public override object Key { get { return m_voxel; } }
            public override BitmapSource Image { get { return m_bitmap; } }

            public override void refresh()
            {
                Model.StageMerger merger = m_console?.StageMerger;
                // With no merger or no slices, the refresh returns early. The tile keeps its
                // previous bitmap, which is null if nothing was ever drawn.
                if (merger == null) return;
                var slices = m_voxel.SliceStages;
                if (slices == null || slices.Count == 0) return;

                // Thumbnail at the cube's plane aspect, so the volume fills the band.
                Model.IntPoint plane = Model.Voxel.VoxelSlicer.planeSize(m_voxel.Bounds, m_voxel.Axis);
                // Each plane dimension is clamped to at least 1, so a zero-sized axis cannot
                // divide by zero. Example: plane 200×100 gives aspect 2. A callback width of 256
                // then gives h = round(256 / 2) = 128. Width is at least 32 and height at least
                // 18. The 0.1 aspect floor caps height at ten times the width.
                double aspect = (double)Math.Max(1, (int)plane.X) / Math.Max(1, (int)plane.Y);
                int w = Math.Max(32, m_pixelWidth());
                int h = Math.Max(18, (int)Math.Round(w / Math.Max(0.1, aspect)));

                // Both buffers are sized from the bitmap's own BackBufferStride, so their rows
                // line up with WritePixels. "Image" is raised because bindings hold the old bitmap
                // object.
                if (m_bitmap == null || m_bitmap.PixelWidth != w || m_bitmap.PixelHeight != h)
                {
                    m_bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr24, null);
                    m_accum = new byte[m_bitmap.BackBufferStride * h];
                    m_scratch = new byte[m_bitmap.BackBufferStride * h];
                    OnPropertyChanged("Image");
                }
                int stride = m_bitmap.BackBufferStride;
                // The accumulator restarts from all-zero (black) on every refresh. Any pixel no
                // slice lights therefore stays black.
                Array.Clear(m_accum, 0, m_accum.Length);
                bool any = false;

                // The console's EvaluateLock is held across every slice render. The merged frame
                // is leased once, so all slices are drawn from the same frame, and the lease is
                // released when the using block ends.
                lock (m_console.EvaluateLock)
                {
                    using (var frameLease = merger.acquireLatestMergedFrame())
                    {
                        for (int i = 0; i < slices.Count; i++)
                        {
                            Model.Stage stage = slices[i];
                            // Slices with no mapped strips are skipped. So are slices whose render
                            // returns false; neither contributes to the maximum or sets any.
                            if (stage?.MappedStrips == null || stage.MappedStrips.Count == 0) continue;
                            if (!Model.StageOutputRenderer.render(stage, frameLease.Frame, m_console,
                                                                  stage.MappedStrips, m_scratch, w, h, stride,
                                                                  bytesPerPixel: 3, border: 1,
                                                                  showMerge: true)) continue;
                            any = true;
                            // The maximum is taken per byte, so per colour channel rather than per
                            // pixel. Example: scratch B,G,R = (10,200,0) over accum (50,20,0)
                            // gives (50,200,0), which can blend colours from different slices.
                            for (int k = 0; k < m_accum.Length; k++)
                                if (m_scratch[k] > m_accum[k]) m_accum[k] = m_scratch[k];
                        }
                    }
                }
                // If no slice rendered, the bitmap is not written and keeps the previous frame's
                // content.
                if (any)
                    m_bitmap.WritePixels(new Int32Rect(0, 0, w, h), m_accum, stride, 0);
            }
        }

        /// <summary>
        /// DataContext of the window. Its computed getters are re-read by bindings only when update
        /// or raiseAlertPanelChanged raises their names.
        /// </summary>
        private class ServerViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
        {
            /// <summary>
            /// syncTiles truncates the desired stage list to this many entries.
            /// </summary>
            private const int MaxStageThumbs = 12;           // lets up to 12 outputs fit
            // Thumbnail band: the area the previews are fitted into, and the gap between them.
            private const double ThumbBandWidth = 770.0;
            private const double ThumbBandHeight = 232.0;
            private const double ThumbGap = 8.0;
            private const double ThumbAspect = 16.0 / 9.0;   // thumbnail width / height
            private const double ThumbMaxWidth = 330.0;      // single thumb: wide windows would stretch a lone preview
            private IMainView m_mainView;
            private Player m_player;

            /// <summary>
            /// The same collection instance lives for the view-model's lifetime. syncTiles clears
            /// and refills it rather than replacing it, so the binding to StageThumbs stays
            /// attached.
            /// </summary>
            private readonly System.Collections.ObjectModel.ObservableCollection<StageTile> m_tiles = new System.Collections.ObjectModel.ObservableCollection<StageTile>();
            /// <summary>
            /// Toggled by the window's alert-alternate timer. It only has an effect together with
            /// HasAlert through AlertPanelVisible.
            /// </summary>
            public bool ShowAlertPanel { get; set; } = true;

            /// <summary>
            /// Built by the window's initStatusMonitors; each entry is refreshed at the end of
            /// every update.
            /// </summary>
            private List<StatusMonitorViewModel> m_statuses = new List<StatusMonitorViewModel>();

            public ServerViewModel(IMainView a_mainView, Player a_player, List<StatusMonitorViewModel> a_statuses)
            {
                m_mainView = a_mainView;
                m_player = a_player;
                m_statuses = a_statuses;
                // Builds tiles at construction, so previews exist before the first 1 s tick.
                syncTiles();
            }

            /// <summary>
            /// Runs once a second from updateStats. syncTiles runs before StageThumbs and
            /// ThumbWidth are raised, so the width is computed from the new tile count. The tiles
            /// are then redrawn, and the monitors are refreshed last.
            /// </summary>
            public void update()
            {
                OnPropertyChanged("AppVersion");
                OnPropertyChanged("ProjectName");
                OnPropertyChanged("ComputerName");
                OnPropertyChanged("TimeStr");
                OnPropertyChanged("DateStr");
                OnPropertyChanged("IPAddresses");
                OnPropertyChanged("OutputRate");
                OnPropertyChanged("NbUniverses");
                OnPropertyChanged("NbStages");

                OnPropertyChanged("DMXRemoteStr");
                OnPropertyChanged("OSCRemoteStr");
                OnPropertyChanged("HTTPRemoteStr");
                OnPropertyChanged("Message");
                OnPropertyChanged("AlertSeverityLabel");

                raiseAlertPanelChanged();
                syncTiles();
                OnPropertyChanged("StageThumbs");
                OnPropertyChanged("ThumbWidth");

                refreshStageThumbs();

                foreach (var status in m_statuses)
                {
                    status.refresh();
                }
            }

            public string AppVersion
            {
                get
                {
                    string version = "1.0.0.0";
                    if (string.IsNullOrEmpty(version))
                        return m_mainView.Console.SystemInfo.AppVersion.MinorRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return version;
                }
            }

            public string ProjectName
            {
                // An empty project path shows "(new)". Otherwise only the file name without
                // directory or extension is shown, e.g. "show.ext" becomes "show".
                get { return m_mainView.Console.SystemInfo.ProjectPath != "" ? System.IO.Path.GetFileNameWithoutExtension(m_mainView.Console.SystemInfo.ProjectPath) : "(new)"; }
            }

            public string ComputerName
            {
                get { return Environment.MachineName; }
            }

            public string TimeStr
            {
                // Time and date come from the console's DateTimeManager rather than the system
                // clock, formatted with the current culture.
                get { return m_mainView.Console.DateTimeManager.DateTime.ToLongTimeString(); }
            }

            public string DateStr
            {
                get { return m_mainView.Console.DateTimeManager.DateTime.ToShortDateString(); }
            }

            public string IPAddresses
            {
                get
                {
                    // One line per non-loopback adapter, each ended by '\r'. Wireless adapters get
                    // a Wi-Fi tag. The names of the Art-Net, sACN and KiNet servers whose current
                    // adapter MAC equals this adapter's are appended, joined by ", ".
                    ELM.Model.Output.OutputManager output = m_mainView.Console.OutputManager;
                    string artnetMac = output.ArtnetOutputServer?.CurNetworkAdapter?.mac;
                    string acnMac = output.ACNOutputServer?.CurNetworkAdapter?.mac;
                    string kinetMac = output.KiNetServer?.CurNetworkAdapter?.mac;
                    var sb = new System.Text.StringBuilder();
                    foreach (NetworkAdapter adapter in output.NetworkManager.NetworkAdapters)
                    {
                        if (adapter.type == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                        sb.Append(adapter.ip);
                        if (adapter.type == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) sb.Append(" [Wi-Fi]");

                        var roles = new System.Collections.Generic.List<string>(3);
                        if (artnetMac != null && adapter.mac == artnetMac) roles.Add("Art-Net");
                        if (acnMac != null && adapter.mac == acnMac) roles.Add("sACN");
                        if (kinetMac != null && adapter.mac == kinetMac) roles.Add("KiNet");
                        if (roles.Count > 0) sb.Append(" [").Append(string.Join(", ", roles));

                        sb.Append('\r');
                    }
                    return sb.ToString();
                }
            }

            public string OutputRate
            {
                get
                {
                    double fps = m_player.ActualFramesPerSecond;
                    // Until the player reports a positive measured rate, the desired rate is shown
                    // instead. Example: actual 29.7 shows "30", and actual 0 with a desired rate
                    // of 40 shows "40".
                    return fps <= 0 ? m_player.DesiredFramesPerSecond.ToString(System.Globalization.CultureInfo.CurrentCulture) : Math.Round(fps).ToString("F0", System.Globalization.CultureInfo.CurrentCulture);
                }
            }

            public string NbUniverses
            {
                get
                {
                    ELM.Model.Output.OutputManager output = m_mainView?.Console?.OutputManager;
                    // With no console or output manager, the count shows 0 rather than throwing.
                    int active = output != null ? output.NbUniversesInUse() : 0;
                    return active.ToString(System.Globalization.CultureInfo.CurrentCulture);
                }
            }

            public IEnumerable<StageTile> StageThumbs
            {
                get
                {
                    return m_tiles;
                }
            }

            /// <summary>
            /// Re-synchronise the observable tile set with the current OUTPUT stage list: the
            /// visible 2D freeform stages, then the voxel cubes, as a stable
            /// ObservableCollection so existing tile view-models (and their cached bitmaps) are
            /// reused rather than rebuilt, avoiding preview flicker. The collection is rebuilt
            /// only when the set or order of stages changed.
            /// </summary>
            private void syncTiles()
            {
                // Desired order is visible freeform stages in view-model order, then every voxel
                // stage. Because of the cap, voxels are the first dropped. Example: 10 visible 2D
                // stages and 4 voxels keep the 10 2D tiles and the first 2 voxels.
                var desired = new List<object>();
                var ofvm = m_mainView?.StagesViewModel?.Stages;
                if (ofvm != null)
                {
                    foreach (var o in ofvm)
                        if (!o.IsHidden) desired.Add(o);
                }
                var mvoxels = m_mainView?.Console?.VoxelStages;
                if (mvoxels != null)
                {
                    for (int i = 0; i < mvoxels.Count; i++) desired.Add(mvoxels[i]);
                }
                if (desired.Count > MaxStageThumbs)
                    desired.RemoveRange(MaxStageThumbs, desired.Count - MaxStageThumbs);

                // Compares position by position by reference. Any difference in count, order or
                // identity rebuilds every tile, dropping each tile's cached bitmap.
                bool same = desired.Count == m_tiles.Count;
                if (same)
                {
                    for (int i = 0; i < desired.Count; i++)
                        if (desired[i] != m_tiles[i].Key) { same = false; break; }
                }
                if (same) return;

                m_tiles.Clear();
                foreach (var o in desired)
                {
                    // The width lambda reads ThumbWidth at refresh time, so voxel tiles follow
                    // later changes to the tile count without being rebuilt.
                    if (o is ELM.ViewModel.Stage.StageViewModel ofvm2)
                        m_tiles.Add(new Stage2DTile(ofvm2));
                    else if (o is Model.Voxel.VoxelStage vs)
                        m_tiles.Add(new VoxelStageTile(vs, m_mainView?.Console, () => (int)ThumbWidth));
                }
            }

            // Thumbnail size: fit every output in the band (autosize). Wraps into balanced
            // 1-4 columns; preview height follows width to 16:9. Independent of window orientation.
            private (double, double) thumbSize()
            {
                int n = 0;
                // Counted by enumeration because StageThumbs is exposed as IEnumerable. With no
                // tiles, both sizes are 0.
                foreach (var _ in StageThumbs) n++;
                if (n <= 0) return (0.0, 0.0);

                // Example n = 5: cols 3, rows 2, w = (770 − 16) / 3 ≈ 251.3, h ≈ 141.4. maxTotalH
                // = (232 − 8) / 2 = 112, so h = 112 and w ≈ 199.1, giving (199, 112). For n = 1: w
                // = 770, height-capped to 232 (w ≈ 412), then width-capped to 330, giving (330,
                // 185).
                int cols = n <= 1 ? 1 : n <= 4 ? 2 : n <= 9 ? 3 : 4;
                int rows = (int)Math.Ceiling(n / (double)cols);
                double w = (ThumbBandWidth - (cols - 1) * ThumbGap) / cols;
                double h = w / ThumbAspect;
                double maxTotalH = (ThumbBandHeight - (rows - 1) * ThumbGap) / rows;
                if (h > maxTotalH)
                {
                    h = maxTotalH;
                    w = h * ThumbAspect;
                }
                if (w > ThumbMaxWidth)
                {
                    w = ThumbMaxWidth;
                    h = w / ThumbAspect;
                }
                return (Math.Floor(w), Math.Floor(h));
            }

            public double ThumbWidth
            {
                // Both properties recompute thumbSize on each read; nothing is cached.
                get { return thumbSize().Item1; }
            }

            public double ThumbHeight
            {
                get { return thumbSize().Item2; }
            }

            // Redraw every tile; a tile that fails to render is skipped.
            private void refreshStageThumbs()
            {
                // Runs from both update and the 100 ms tick, so tiles are also redrawn on each
                // stats tick.
                for (int i = 0; i < m_tiles.Count; i++)
                {
                    try { m_tiles[i].refresh(); }
                    catch { /* tile rendering is best-effort */ }
                }
            }

            // Invoked on the dispatcher timer so the previews animate live (~10 fps) instead of only on the
            // slower stats refresh tick.
            public void refreshStageThumbsTick()
            {
                refreshStageThumbs();
            }

            public string NbStages
            {
                get
                {
                    // Shows "active / total". Total counts visible freeform stages plus all voxel
                    // stages, but only freeform stages can count as active. Example: 3 visible, 2
                    // active and 1 voxel give "2 / 4".
                    int total = 0, active = 0;
                    var ofvm = m_mainView?.StagesViewModel?.Stages;
                    if (ofvm != null)
                    {
                        foreach (var o in ofvm)
                        {
                            if (o.IsHidden) continue; // hidden stages are not counted
                            total++;
                            if (o.IsActive) active++;
                        }
                    }
                    int voxelCount = m_mainView?.Console?.VoxelStages?.Count ?? 0;
                    return active.ToString(System.Globalization.CultureInfo.CurrentCulture) + " / " + (total + voxelCount).ToString(System.Globalization.CultureInfo.CurrentCulture);
                }
            }

            public RemoteControlConfigViewModel Remote
            {
                get { return m_mainView.RemoteControlConfigViewModel; }
            }

            public string DMXRemoteStr
            {
                get
                {
                    // Builds a pipe-separated summary: input mode, universe and address (or
                    // address only), then control mode and value mode, with raw shown as
                    // "Decimal". For Art-Net or sACN input, the matching input server's adapter IP
                    // is appended.
                    string r = "";
                    r += Remote.DMXInputMode.ToString();
                    if (Remote.IsUniverseEnabled)
                        r += " | Universe " + Remote.Universe.ToString() + " | Address " + Remote.Address.ToString();
                    else
                        r += " | Address " + Remote.Address.ToString();
                    r += " | Start by " + Remote.DMXControlMode.ToString();
                    if (Remote.DMXValueMode != Model.Input.InputManager.EDMXValueMode.raw)
                        r += " (" + Remote.DMXValueMode.ToString() + ")";
                    else
                        r += " (Decimal)";
                    if (Remote.DMXInputMode == Model.Input.InputManager.EInputMode.ArtNet)
                        r += " Adapter " + Remote.Model.ArtnetServer.CurNetworkAdapter.ip;
                    else if (Remote.DMXInputMode == Model.Input.InputManager.EInputMode.sACN)
                        r += " Adapter " + Remote.Model.ACNServer.CurNetworkAdapter.ip;
                    return r;
                }
            }

            public string OSCRemoteStr
            {
                get { return "Port " + Remote.OSCPort.ToString();  }
            }
            public string HTTPRemoteStr
            {
                get { return "Port " + Remote.HTTPPort.ToString(); }
            }
            public IEnumerable<StatusMonitorViewModel> Statuses
            {
                get { return m_statuses; }
            }

            // True while at least one monitored subsystem has an issue to show (error or warning).
            public bool HasAlert
            {
                get
                {
                    foreach (var s in m_statuses)
                    {
                        if (s.HasErrors || s.HasWarnings) return true;
                    }
                    return false;
                }
            }

            // Panel severity: "Error" when any subsystem has errors, otherwise "Warnings".
            public string AlertSeverityLabel
            {
                get
                {
                    foreach (var s in m_statuses)
                        if (s.HasErrors) return "Error";
                    return "Warnings";
                }
            }

            /// <summary>
            /// Same rule as AlertSeverityLabel: the danger brush if any monitor has errors,
            /// otherwise the warning brush. Both are looked up from application resources.
            /// </summary>
            public System.Windows.Media.Brush AlertBrush
            {
                get
                {
                    foreach (var s in m_statuses)
                        if (s.HasErrors) return System.Windows.Application.Current.FindResource("ELM.Brushes.DangerBrush") as System.Windows.Media.Brush;
                    return System.Windows.Application.Current.FindResource("ELM.Brushes.WarningBrush") as System.Windows.Media.Brush;
                }
            }

            /// <summary>
            /// TilesVisible is its exact inverse, so at any moment either the alert panel or the
            /// tiles are shown, never both.
            /// </summary>
            public bool AlertPanelVisible { get { return HasAlert && ShowAlertPanel; } }
            public bool TilesVisible { get { return !AlertPanelVisible; } }

            /// <summary>
            /// Raised by update every second and by the alternate timer, so the panel/tile switch
            /// shows without waiting for the next stats tick.
            /// </summary>
            public void raiseAlertPanelChanged()
            {
                OnPropertyChanged("HasAlert");
                OnPropertyChanged("AlertPanelVisible");
                OnPropertyChanged("TilesVisible");
            }

            public string Message
            {
                // One line per monitor with warnings or errors, formatted with the model's
                // "LockedStatusReport" format. Distinct drops identical lines from monitors that
                // share text.
                get { return string.Join("\n", m_statuses.Where(a => a.HasWarnings || a.HasErrors).Select(a => a.Model.ToString("LockedStatusReport")).Distinct()); }
            }
        }

        public ServerWindow(IMainView mainView, Player player)
        {
            InitializeComponent();

            // The stats timer ticks every second at Render priority.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            m_refreshTimer.Tick += new EventHandler(m_refreshTimer_Tick);

            // Fast tile-preview timer (~10 fps), running only while this window is shown.
            m_thumbTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_thumbTimer.Interval = TimeSpan.FromMilliseconds(ThumbRefreshMs);
            m_thumbTimer.Tick += new EventHandler(m_thumbTimer_Tick);

            m_alertAlternateTimer = new DispatcherTimer(DispatcherPriority.Normal);
            m_alertAlternateTimer.Interval = TimeSpan.FromSeconds(AlertAlternateSeconds);
            m_alertAlternateTimer.Tick += new EventHandler(m_alertAlternateTimer_Tick);

            m_mainView = mainView;
            m_player = player;

            // initStatusMonitors reads m_mainView and m_player in its delegates, so it must run
            // after both fields are assigned.
            this.DataContext = new ServerViewModel(m_mainView, m_player, initStatusMonitors());

            this.IsVisibleChanged += Window_IsVisibleChanged;
            this.Closed += ServerWindow_Closed;
            this.Closing += ServerWindow_Closing;
            // Hooks the application's main window so this window can really close with it.
            // Unsubscribed in ServerWindow_Closed.
            System.Windows.Application.Current.MainWindow.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// A user close is turned into a minimize. The window closes for real only after
        /// MainWindow_Closing has set m_mainWindowClosing.
        /// </summary>
        private void ServerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!m_mainWindowClosing)
            {
                WindowState = WindowState.Minimized;
                e.Cancel = true;
            }
        }

        private void ServerWindow_Closed(object sender, EventArgs e)
        {
            System.Windows.Application.Current.MainWindow.Closing -= MainWindow_Closing;
        }
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Acts only if no earlier handler has cancelled the main window's close. It sets the
            // flag first, so the nested Close passes through ServerWindow_Closing.
            if (!e.Cancel)
            {
                m_mainWindowClosing = true;
                this.Close();
            }
        }
        /// <summary>
        /// Picks the screen with the smallest pixel area; on a tie, the first one found is kept.
        /// Show runs first so the window has a PresentationSource for the device-to-DIP transform.
        /// </summary>
        public void showOnServerScreen()
        {
            this.Show();
            int minArea = int.MaxValue;
            System.Windows.Forms.Screen target = null;
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                int area = screen.Bounds.Width * screen.Bounds.Height;
                if (area < minArea)
                {
                    minArea = area;
                    target = screen;
                }
            }
            if (target != null)
            {
                System.Windows.Point topLeftWpf = new System.Windows.Point(
                    target.Bounds.Left,
                    target.Bounds.Top);

                System.Windows.PresentationSource source = System.Windows.PresentationSource.FromVisual(this);
                // Screen bounds are in device pixels. TransformFromDevice converts the top-left to
                // WPF units before positioning, then the window is maximized on that screen.
                System.Windows.Media.Matrix transform = source.CompositionTarget.TransformFromDevice;
                System.Windows.Point dip = transform.Transform(topLeftWpf);

                this.Left = dip.X;
                this.Top = dip.Y;
                this.WindowState = WindowState.Maximized;
                // Activation is queued on the dispatcher rather than called inline, so it runs
                // after the move and maximize have been processed.
                this.Dispatcher.BeginInvoke(new Action(() => this.Activate()));
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Re-evaluated on every size change, so maximizing in showOnServerScreen switches to
            // chromeless and restoring brings the chrome back.
            bool bFullScreen = this.WindowState == System.Windows.WindowState.Maximized;
            this.UseNoneWindowStyle = bFullScreen;
            this.ShowTitleBar = this.ShowMaxRestoreButton = this.ShowMinButton = this.ShowCloseButton = !bFullScreen;       // title bar is not shown in full screen mode
        }


        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Visibility drives all three timers together, so refreshes stop while the window is
            // hidden.
            if ((bool)e.NewValue == true)
            {
                m_refreshTimer.Start();
                m_thumbTimer.Start();
                m_alertAlternateTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
                m_thumbTimer.Stop();
                m_alertAlternateTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            updateStats();
        }

        private void m_thumbTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Skips the preview redraw when there is no console. Exceptions are logged at
                // debug level so they do not escape the dispatcher tick.
                if (m_mainView?.Console == null) return;
                (this.DataContext as ServerViewModel)?.refreshStageThumbsTick();
            }
            catch (Exception ex)
            {
                Log.Debug("ServerWindow thumb refresh failed: " + ex.Message);
            }
        }

        private void m_alertAlternateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var vm = this.DataContext as ServerViewModel;
                if (vm == null) return;
                // With an alert, ShowAlertPanel flips each tick, so panel and tiles alternate
                // every 6 s. Without one, it is forced to false. When an alert then appears, the
                // next tick turns the panel on.
                vm.ShowAlertPanel = vm.HasAlert && !vm.ShowAlertPanel;
                vm.raiseAlertPanelChanged();
            }
            catch (Exception ex)
            {
                Log.Debug("ServerWindow alert alternate failed: " + ex.Message);
            }
        }

        private void updateStats()
        {
            try
            {
                if (m_mainView == null) return;
                if (m_mainView.Console == null) return;
                (this.DataContext as ServerViewModel).update();
            }
            catch (Exception e)
            {
                Log.Debug("ServerWindow update failed: " + e.Message);
            }
        }        
        /// <summary>
        /// Passthrough to the console flag. It is read by the Art-Net, sACN and KiNet monitor
        /// delegates, so a monitor counts as outputting only when this flag and the server's own
        /// IsOutputActive are both true.
        /// </summary>
        public bool IsDMXOutputActive
        {
            get { return m_mainView.Console.IsDMXOutputActive; }
            set { m_mainView.Console.IsDMXOutputActive = value; }
        }

        /// <summary>
        /// Builds the monitors in the order Statuses yields them. Each gets a label, the
        /// subsystem's status object, two predicates evaluated later, and two localized strings.
        /// </summary>
        private List<StatusMonitorViewModel> initStatusMonitors()
        {
            var result = new List<StatusMonitorViewModel>();

            result.Add(new StatusMonitorViewModel(new LocalizedString("Player_IsRunning"), m_player.Status, delegate { return true; }, delegate { return true; }, new LocalizedString("Player_IsRunning_Errors"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("MediaServer_IsRunning"), m_mainView.Console.MediaManager.Status, delegate { return true; }, delegate { return true; }, new LocalizedString(), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("ArtNetServer_IsRunning"), m_mainView.Console.OutputManager.ArtnetOutputServer.Status, delegate { return true; }, delegate { return IsDMXOutputActive && m_mainView.Console.OutputManager.ArtnetOutputServer.IsOutputActive; }, new LocalizedString("ArtNetServer_IsRunning_Errors"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("ACNServer_IsRunning"), m_mainView.Console.OutputManager.ACNOutputServer.Status, delegate { return true; }, delegate { return IsDMXOutputActive && m_mainView.Console.OutputManager.ACNOutputServer.IsOutputActive; }, new LocalizedString("ArtNetServer_IsRunning_Errors"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("KiNetServer_IsRunning"), m_mainView.Console.OutputManager.KiNetServer.Status, delegate { return true; }, delegate { return IsDMXOutputActive && m_mainView.Console.OutputManager.KiNetServer.IsOutputActive; }, new LocalizedString("ArtNetServer_IsRunning_Errors"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("NDI_Outputs"), m_mainView.StagesViewModel.NDIOutputsStatus, delegate { return m_mainView.StagesViewModel.IsNDIOutputActive; }, delegate { return m_mainView.StagesViewModel.IsNDIOutputSending; }, new LocalizedString("NDI_Outputs_Errors_None"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("AudioIn_IsRunning"), m_mainView.Console.AudioInput.Status, delegate { return m_mainView.Console.AudioInput.IsActive; }, delegate { return m_mainView.Console.AudioInput.IsConnected; }, new LocalizedString("AudioIn_IsRunning_Errors"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("DMXIn_IsRunning"), m_mainView.Console.InputManager.Status, delegate { return m_mainView.Console.InputManager.IsActive; }, delegate { return m_mainView.Console.InputManager.IsReceiving; }, new LocalizedString("DMXIn_IsRunning_Errors"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("CITPIn_IsRunning"), m_mainView.Console.InputManager.CITPServer.Status, delegate { return m_mainView.Console.InputManager.CITPServer.IsEnabled; }, delegate { return m_mainView.Console.InputManager.CITPServer.IsActive; }, new LocalizedString("CITPIn_IsRunning_None"), new LocalizedString()));
            // The Sentry monitor is added only when the console has an engine, so the list holds
            // 10 or 11 monitors.
            Model.Sentry.SentryRuleEngine sentry = m_mainView.Console.SentryEngine;
            if (sentry != null)
                result.Add(new StatusMonitorViewModel(new LocalizedString("Sentry_ServerLine_Title"), sentry.Status, delegate { return sentry.IsEntitled(); }, delegate { return sentry.IsRunning; }, new LocalizedString("Sentry_ServerLine_Healthy"), new LocalizedString()));
            result.Add(new StatusMonitorViewModel(new LocalizedString("LicenceType"), m_mainView.LicenceManager.Status, delegate { return true; }, delegate { return m_mainView.LicenceManager.CurrentStatus.IsLicensed; }, new LocalizedString("Sentry_ServerLine_Healthy"), new LocalizedString("LicenceActivation")));
            
            return result;
        }
    }
}
