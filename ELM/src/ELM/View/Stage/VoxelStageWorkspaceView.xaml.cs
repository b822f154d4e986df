/*
 * Hosts the editable voxel stage: a 3D viewport showing the view model's point positions, with a
 * wiring path overlay, a live-colour painter fed by an optional console, and a test-mode panel.
 * The constructor builds these helpers and wires every toolbar control to them. Playback and
 * painting are turned on in Loaded and off in Unloaded, keyed to the toggles and visibility.
 * Changes reported by the view model flag the host window as modified. Cleanup is separate from
 * Unloaded, so the owner must call it to stop playback, dispose the painter, end testing and drop
 * the view model subscription.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ELM.Model;
using ELM.Model.Voxel;
using ELM.ViewModel.Stage;
using HelixToolkit.Wpf;

namespace ELM.View.Stage
{
    public partial class VoxelStageWorkspaceView : UserControl
    {
        private readonly VoxelWirePath m_wire;
        private readonly VoxelLivePaint m_paint;
        private readonly VoxelTestMode m_test;
        private readonly VoxelStageViewModel m_viewModel;
        private readonly Model.Console m_console;
        /// <summary>
        /// Empty collection swapped in to hide the structural points, so m_positions itself is
        /// never cleared.
        /// </summary>
        private readonly Point3DCollection m_noPoints = new Point3DCollection();
        private readonly Point3DCollection m_positions;
        /// <summary>
        /// Mirrors whether the wiring path is animating; the play button flips it.
        /// </summary>
        private bool m_playing;

        public VoxelStageWorkspaceView(VoxelStageViewModel viewModel, Model.Console console = null)
        {
            InitializeComponent();
            DataContext = viewModel;
            m_viewModel = viewModel;
            m_console = console;

            m_positions = viewModel.Positions;
            points.Points = m_positions;

            m_wire = new VoxelWirePath(viewPort);
            m_wire.CurrentChanged += onCurrentChanged;
            m_wire.setData(viewModel.wiringStrips(), viewModel.Bounds, viewModel.addressLabels());
            m_wire.ShowWiring = showWiringToggle.IsOn;

            VoxelCameraControls.ApplyInitialView(viewPort);

            if(console != null)
            {
                // The painter exists only when a console is supplied, which is why later code
                // null-checks m_paint. While live colours show, the plain structural points are
                // hidden.
                m_paint = new VoxelLivePaint(viewPort, console, viewModel.Model, true) { ShowColours = liveColoursToggle.IsOn };
                setStructuralPointsVisible(!liveColoursToggle.IsOn);
                IsVisibleChanged += (a, b) => updatePaintActive();
            }
            else
            {
                // Without a console there is nothing to paint, so the toggle is disabled and
                // m_paint stays null.
                liveColoursToggle.IsEnabled = false;
            }

            m_viewModel.StageSettingChanged += onStageSettingChanged;

            liveColoursToggle.Toggled += (a, b) =>
            {
                if(m_paint == null) { return; }
                m_paint.ShowColours = liveColoursToggle.IsOn;
                setStructuralPointsVisible(!liveColoursToggle.IsOn);
            };

            showWiringToggle.Toggled += (a, b) =>
            {
                m_wire.ShowWiring = showWiringToggle.IsOn;
                // Showing the wiring also starts its animation, and hiding it stops playback.
                setPlaying(showWiringToggle.IsOn);
            };

            // Manual stepping stops playback first so the animation does not move past the stepped
            // point.
            prevBtn.Click += (a, b) => { setPlaying(false); m_wire.Step(-1); };
            nextBtn.Click += (a, b) => { setPlaying(false); m_wire.Step(1); };
            playBtn.Click += (a, b) => setPlaying(!m_playing);
            speedSlider.ValueChanged += (a, b) => m_wire.Speed = b.NewValue;

            monitorBtn.Click += (a, b) =>
            {
                var window = new VoxelMonitorWindow(m_viewModel, m_console) { Owner = Window.GetWindow(this) };
                window.Show();
            };
            pixelResetBtn.Click += (a, b) => m_viewModel.resetPixelLook();

            editLedsBtn.Click += (a, b) =>
            {
                var owner = Window.GetWindow(this);
                var dialog = new EditVoxelArrangementDialog(m_viewModel.Model) { Owner = owner };
                // Only a confirmed dialog marks the document modified, and only when the host
                // window is an IMainView.
                if(dialog.ShowDialog() == true && owner is IMainView mv) { mv.HasBeenModified = true; }
            };

            m_test = viewModel.Model.TestMode;
            testingToggle.Toggled += (a, b) =>
            {
                m_test.IsTesting = testingToggle.IsOn;
                testingParams.Visibility = testingToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
                // Turning testing on also switches the live-colours toggle on. Turning testing off
                // leaves live colours as they are.
                if(testingToggle.IsOn) { liveColoursToggle.IsOn = true; }
            };
            // The pattern is the list index plus one: index 0 gives pattern value 1, and no
            // selection (-1) gives 0.
            testPatternBox.SelectionChanged += (a, b) => m_test.Pattern = (EVoxelTestPattern)(testPatternBox.SelectedIndex + 1);
            // Pushes the initial selection now, because SelectionChanged has not fired yet.
            m_test.Pattern = (EVoxelTestPattern)(testPatternBox.SelectedIndex + 1);
            testWhiteBtn.Click += (a, b) => m_test.Color = System.Drawing.Color.White;
            testRedBtn.Click += (a, b) => m_test.Color = System.Drawing.Color.Red;
            testGreenBtn.Click += (a, b) => m_test.Color = System.Drawing.Color.FromArgb(0, 255, 0);
            testBlueBtn.Click += (a, b) => m_test.Color = System.Drawing.Color.FromArgb(40, 96, 255);
            // Higher slider values give shorter durations: 3 gives 2000 ms, and anything below 1
            // is clamped to 6000 ms.
            testSpeedSlider.ValueChanged += (a, b) => m_test.DurationMs = 6000.0 / Math.Max(1, b.NewValue);
            locateUniverseBox.TextChanged += (a, b) =>
            {
                // Text that does not parse as an integer is ignored, so the last valid value stays
                // in effect.
                if(int.TryParse(locateUniverseBox.Text, out int universeNumber)) { m_test.LocateUniverse = universeNumber; }
            };
            locateAddressBox.TextChanged += (a, b) =>
            {
                if(int.TryParse(locateAddressBox.Text, out int address)) { m_test.LocateAddress = address; }
            };

            viewResetBtn.Click += (a, b) => VoxelCameraControls.Reset(viewPort);
            viewFrontBtn.Click += (a, b) => VoxelCameraControls.Front(viewPort);
            viewTopBtn.Click += (a, b) => VoxelCameraControls.Top(viewPort);
            viewSideBtn.Click += (a, b) => VoxelCameraControls.Side(viewPort);

            Loaded += (a, b) =>
            {
                setPlaying(showWiringToggle.IsOn);
                updatePaintActive();
            };
            Unloaded += (a, b) =>
            {
                // Leaving the visual tree stops both painting and playback. Loaded restarts them
                // from the current toggle state.
                m_paint?.setActive(false);
                setPlaying(false);
            };
        }

        public void Cleanup()
        {
            m_wire.Pause();
            m_paint?.Dispose();
            if(m_test != null) { m_test.IsTesting = false; }
            if(m_viewModel != null) { m_viewModel.StageSettingChanged -= onStageSettingChanged; }
        }

        private void onStageSettingChanged()
        {
            // A view not placed in a window gets null from GetWindow, so nothing is flagged.
            if(Window.GetWindow(this) is IMainView mainView) { mainView.HasBeenModified = true; }
        }

        private void setStructuralPointsVisible(bool visible) => points.Points = visible ? m_positions : m_noPoints;

        private void updatePaintActive() => m_paint?.setActive(IsVisible);

        private void setPlaying(bool play)
        {
            m_playing = play;
            // The button label shows the action a click will take, not the current state.
            playBtn.Content = play ? Localizer.T("⏸ Pause", "⏸ Pause") : Localizer.T("▶ Play", "▶ Play");
            if(play) { m_wire.Play(); }
            else { m_wire.Pause(); }
        }

        private void onCurrentChanged(int index, int total, int strip, string address)
        {
            // A negative index means there is no current point, so the readout is cleared.
            if(index < 0) { readout.Text = ""; return; }
            // Point and strip numbers are shown 1-based: index 4 of 20 on strip 0 shows 5 / 20 and
            // strip 1. The address part is added only when one is supplied.
            readout.Text = address == null ? $"点 {index + 1} / {total} · 第 {strip + 1}" : $"点 {index + 1} / {total} · 第 {strip + 1} · 地址 {address}";
        }
    }
}
