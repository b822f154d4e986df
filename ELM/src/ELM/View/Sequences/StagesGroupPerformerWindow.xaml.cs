/*
 * Code-behind for a maximized performance window whose DataContext is the sequence manager's
 * groups performer view model. The constructor sets up the window and its sliders, creates
 * momentary strobe, freeze and blackout buttons, and builds a fixed list of 255 sequence controls.
 * When the group changes, each control's DataContext is switched to the matching sequence. Keys,
 * MIDI messages and OS2L messages are passed on to the view model. The window redraws on the main
 * view's UI timer only while it is visible and not minimized. On closing, it removes the handlers
 * it added to the timer, the view model and the input managers, and saves its position in a static
 * field that the next instance restores.
 */
using ELM.Model.Sequences;
using ELM.View.Shortcuts;
using ELM.ViewModel.Sequences;
using ELM.ViewModel.Shortcuts;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELM.View.Sequences
{
    /// <summary>
    /// Interaction logic for StagesGroupPerformerWindow.xaml
    /// </summary>
    public partial class StagesGroupPerformerWindow : MetroWindow
    {
        /// <summary>
        /// Same object as the DataContext; the ViewModel property reads it back through a cast of
        /// DataContext.
        /// </summary>
        private StagesGroupsPerformerViewModel m_groupsPerformer;

        /// <summary>
        /// Static, so the position saved when one window closes is restored by the next window the
        /// constructor builds.
        /// </summary>
        private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();


        public StagesGroupPerformerWindow(SequenceManagerViewModel manager)
        {
            InitializeComponent();

            // Disposed in Window_Closing.
            m_toolWindow = new ViewConstants.ToolWindowHelper(manager.MainView, this);

            // The width set in XAML becomes the floor, so the window can't be made narrower than
            // that layout.
            MinWidth = Width;

            // The master tempo's own range, set before the DataContext so the bound BPM is never
            // clamped to the slider's default 0..10 and written back.
            masterBpmSlider.Minimum = MasterTempo.MinBpm;
            masterBpmSlider.Maximum = MasterTempo.MaxBpm;

            m_groupsPerformer = manager.GroupsPerformer;
            DataContext = m_groupsPerformer;


            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowState = WindowState.Maximized;
            Owner = Application.Current.MainWindow;
            Closing += Window_Closing;

            IsVisibleChanged += SequencesRecorderWindow_IsVisibleChanged;
            StateChanged += StagesGroupPerformerWindow_StateChanged;

            // Applies whatever the last closed instance saved, after the startup location and
            // maximized state are set.
            m_position.restore(this);


            tapBtn.Click += TapBtn_Click;
            clearTempoBtn.Click += ClearTempoBtn_Click;

            Loaded += SequencesRecorderWindow_Loaded;

            editShortcutsBtn.Click += EditShortcutsBtn_Click;

            masterOpacitySlider.MouseDoubleClick += MasterOpacitySlider_MouseDoubleClick;
            masterSpeedSlider.MouseDoubleClick += MasterSpeedSlider_MouseDoubleClick;
            // A double-click resets this slider to 1, the middle of its 0..2 range when the
            // minimum is 0.
            masterSpeedSlider.Maximum = 2;
            
            
            // Order matters: updateSequenceControlDataContext indexes m_sequenceControls, so the
            // list must be filled before it runs.
            populateSequenceControls();
            sequenceList.ItemsSource = m_sequenceControls;
            updateSequenceControlDataContext(m_groupsPerformer.Group);

            new ViewConstants.SliderMoveThumb(intensitySlider);
            new ViewConstants.SliderMoveThumb(speedSlider);
            new ViewConstants.SliderMoveThumb(strobeOnDuration);

            // The momentarizers are not stored; the buttons keep them reachable through the
            // handlers the constructor attaches. Each action holds its flag only while the button
            // is held.
            new ButtonMomentarizer(strobeBtn, 
                                   () => { Performer.Strobing = true; }, 
                                   () =>
                                   {
                                       Performer.Strobing = false;
                                   });

            new ButtonMomentarizer(freezeBtn,
                                   () => { Performer.Freeze = true; },
                                   () =>
                                   {
                                       Performer.Freeze = false;
                                   });

            new ButtonMomentarizer(blackoutBtn,
                                   () => { Performer.Blackout = true; },
                                   () =>
                                   {
                                       Performer.Blackout = false;
                                   });



            // These handlers are on objects that outlive the window; Window_Closing removes all
            // except GroupChanged.
            ViewModel.MakeSureSequenceVisible += ViewModel_MakeSureSequenceVisible;
            ViewModel.MainView.Console.MidiManager.OnMessageReceived += MidiManager_OnMessageReceived;
            ViewModel.MainView.Console.InputManager.OS2LManager.OnMessageReceived += OS2LManager_OnMessageReceived;
            m_groupsPerformer.GroupChanged += M_groupsPerformer_GroupChanged;
        }

        private void MasterSpeedSlider_MouseDoubleClick(object sender, MouseButtonEventArgs a)
        {
            // A double-click resets the master speed to a multiplier of 1.
            ViewModel.MasterSpeed = 1;
        }

        private void MasterOpacitySlider_MouseDoubleClick(object sender, MouseButtonEventArgs a)
        {
            ViewModel.MasterOpacity = 1;
        }

        private void M_groupsPerformer_GroupChanged(object sender, StagesGroupViewModel a)
        {
            updateSequenceControlDataContext(a);
        }
        
        /// <summary>
        /// A null group returns at once and leaves the controls bound to the previous group.
        /// Control i gets group.Sequences[i], so the group must hold at least as many sequences as
        /// there are controls, in display order.
        /// </summary>
        private void updateSequenceControlDataContext(StagesGroupViewModel group)
        {
            if (group == null)
            {
                return;
            }

            var sequences = group.Sequences;
            var index = 0;

            foreach (var control in m_sequenceControls)
            {
                m_sequenceControls[index].DataContext = sequences[index];
                ++index;
            }
        }

        private void populateSequenceControls()
        {
            var controls = new List<SequenceControl>();

            // The 255 controls are created once and reused; a group change only swaps their
            // DataContexts, so no control is rebuilt.
            for (int i = 0; i < 255; ++i)
            {
                var ctrl = new SequenceControl();
                // Releasing the left button on a control selects its sequence and may start it,
                // through changeSequenceBtn_Click.
                ctrl.MouseLeftButtonUp += Control_MouseLeftButtonUp;

                controls.Add(ctrl);
            }

            m_sequenceControls = controls;
        }

        private List<SequenceControl> m_sequenceControls = new List<SequenceControl>();

        private void Control_MouseLeftButtonUp(object sender, MouseButtonEventArgs a)
        {
            changeSequenceBtn_Click(sender, a);
        }

        private void EditShortcutsBtn_Click(object sender, RoutedEventArgs a)
        {
            // Only one editor is open at a time: a second click focuses the existing window, and
            // the Closed handler clears the field so the next click opens a new one.
            if (m_editShortcutsWindow == null)
            {
                m_editShortcutsWindow = new EditShortcutsWindow(ViewModel.FeatureShortcuts,
                                                                ViewModel.KeyboardTriggers,
                                                                ViewModel.MidiTriggers,
                                                                ViewModel.OS2LTriggers,
                                                                ViewModel.MainView);
                m_editShortcutsWindow.Owner = this;
                m_editShortcutsWindow.Show();

                m_editShortcutsWindow.Closed += M_editShortcutsWindow_Closed;
            }
            else
            {
                ViewConstants.makeSureWindowIsFocused(m_editShortcutsWindow);
            }
        }

        private void M_editShortcutsWindow_Closed(object sender, EventArgs a)
        {
            m_editShortcutsWindow = null;
        }

        private void ViewModel_MakeSureSequenceVisible(object sender, StagesSequenceViewModel a)
        {
            // The sequence's model Id is used as the position in m_sequenceControls, so Ids must
            // be in 0..254 and match the order set by updateSequenceControlDataContext.
            sequenceList.ScrollIntoView(m_sequenceControls[a.Model.Id]);
        }

        private void TapBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.tap();
        }

        private void ClearTempoBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.clearTempo();
        }

        private void SequencesRecorderWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void MidiManager_OnMessageReceived(object sender, Model.Midi.MidiManager.MessageInfo a)
        {
            m_groupsPerformer.onMidiMessage(a);
        }

        private void OS2LManager_OnMessageReceived(object sender, Model.OS2L.OS2LManager.MessageInfo a)
        {
            m_groupsPerformer.onOS2LMessage(a);
        }

        /// <summary>
        /// Every key goes to the view model as a shortcut. Marking the preview event handled stops
        /// the ordinary KeyDown, so focused sliders or buttons don't also react to the key.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            ViewModel.onKeyDown(e.Key);
            e.Handled = true;

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Mirrors OnPreviewKeyDown, so the view model sees a release for each press it was sent.
        /// </summary>
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            ViewModel.onKeyUp(e.Key);
            e.Handled = true;

            base.OnPreviewKeyUp(e);
        }

        private void SequencesRecorderWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            updateFromVisibilityAndState();
        }

        private void StagesGroupPerformerWindow_StateChanged(object sender, EventArgs e)
        {
            updateFromVisibilityAndState();
        }

        /// <summary>
        /// Removing first means repeated visibility or state changes never leave the handler
        /// attached twice. For example, minimizing removes it and restoring adds it once.
        /// </summary>
        private void updateFromVisibilityAndState()
        {
            var viewModel = ViewModel;

            viewModel.MainView.UITimerFired -= MainView_UITimerFired;

            if (IsVisible && WindowState != WindowState.Minimized)
            {
                viewModel.MainView.UITimerFired += MainView_UITimerFired;
            }
        }

        private ViewConstants.ToolWindowHelper m_toolWindow;
        private EditShortcutsWindow m_editShortcutsWindow;

        /// <summary>
        /// The Tag is expected to hold a StagesSequenceViewModel. A sequence with one or more steps
        /// is played; a null or empty one is not. The selection is always updated, even to null.
        /// </summary>
        private void changeSequenceBtn_Click(object sender, MouseButtonEventArgs e)
        {
            var seqModel = (sender as FrameworkElement).Tag as StagesSequenceViewModel;
            if (seqModel?.NbSteps > 0)
            {
                Performer.play(seqModel.Model);
            }

            Performer.SelectedSequence = seqModel;
        }

        /// <summary>
        /// Runs when the window is closing: it disposes the tool-window helper, saves the position
        /// for the next instance, removes the external handlers, then tells the view model.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            m_toolWindow.Dispose();
            m_position.save(this);

            ViewModel.MainView.UITimerFired -= MainView_UITimerFired;

            ViewModel.MakeSureSequenceVisible -= ViewModel_MakeSureSequenceVisible;
            ViewModel.MainView.Console.MidiManager.OnMessageReceived -= MidiManager_OnMessageReceived;
            ViewModel.MainView.Console.InputManager.OS2LManager.OnMessageReceived -= OS2LManager_OnMessageReceived;
            ViewModel.onPerformerWindowClosing();

            // Focus goes back to the main window only when this window was active, so closing it
            // doesn't pull focus away from another window in front.
            if (IsActive)
            {
                Application.Current.MainWindow.Focus();
            }
        }

        /// <summary>
        /// Called once per UI timer tick while subscribed; it skips the refresh while no performer
        /// is set.
        /// </summary>
        private void MainView_UITimerFired(object sender, EventArgs e)
        {
            var performer = ViewModel.Performer;
            if (performer != null)
            {
                performer.refresh();

                colorWheel.refresh(performer.ColorFilter);
            }
        }

        private void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ViewModel.MainView.save();
        }

        private void OpacityPresetBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each preset button's Tag must hold a boxed int index; any other Tag makes this cast
            // throw.
            int index = (int)(((Button)sender).Tag);
            Performer.useOpacityPreset(index);
        }

        private void OpacityPresetBtn_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            int index = (int)(((Button)sender).Tag);
            // Opacity presets are edited as a percentage from 0 to 100, with one decimal place.
            var vm = new EnterANumberWindow.ViewModel()
                                                   {
                                                       MinValue = 0,
                                                       MaxValue = 100,
                                                       SmallChange = 1,
                                                       LargeChange = 5,
                                                       Value = Performer.OpacityPresets[index].Value,
                                                       DecimalPlaces = 1
                                                   };

            var dlg = new EnterANumberWindow(vm);
            dlg.Owner = this;
            dlg.Title = Localizer.T("EnterNewPresetOpacityPercentage");
            bool? res = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or
            // null) leaves the preset unchanged.
            if (res != true)
            {
                return;
            }


            // The new value goes to the model, not the view model.
            Performer.Model.setOpacityPreset(index, vm.Value);
        }

        private void SpeedPresetBtn_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            int index = (int)(((Button)sender).Tag);
            // Speed presets are multipliers from 0 to 5; the small step of 0.01 is finer than the
            // single decimal place shown.
            var vm = new EnterANumberWindow.ViewModel()
            {
                MinValue = 0,
                MaxValue = 5,
                SmallChange = 0.01,
                LargeChange = 0.5,
                Value = Performer.SpeedPresets[index].Value,
                DecimalPlaces = 1
            };

            var dlg = new EnterANumberWindow(vm);
            dlg.Owner = this;
            dlg.Title = Localizer.T("EnterNewPresetSpeedMultiplier");
            bool? res = dlg.ShowDialog();
            if (res != true)
            {
                return;
            }

            Performer.Model.setSpeedPreset(index, vm.Value);
        }

        private void ColorPresetBtn_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            int index = (int)(((Button)sender).Tag);
            // The picker is not modal. The preset changes only when Accepted fires, and the
            // captured index names the button that was right-clicked.
            ColorPickerWindow wnd = new ColorPickerWindow() { Color = Performer.ColorPresets[index].Value};
            wnd.Accepted += (col) =>
            {
                Performer.Model.setColorPreset(index, col);
            };
            wnd.Show();
        }

        

        // Model binding
        private void SpeedPresetBtn_Click(object sender, RoutedEventArgs e)
        {
            int index = (int)(((Button)sender).Tag);
            Performer.useSpeedPreset(index);
        }

        private void ColorPresetBtn_Click(object sender, RoutedEventArgs e)
        {
            int index = (int)(((Button)sender).Tag);
            Performer.useColorPreset(index);
        }

        private void OpacityBumpBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.Model.bumpOpacity();
        }

        private void SpeedBumpBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.Model.bumpSpeed();
        }

        private void BackBrn_Click(object sender, RoutedEventArgs e)
        {
            Performer.back();
        }

        private void GoBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.go();
        }

        private void PresetTransitionTimeUpBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.increaseOverrideTransitionTimeSeconds();
        }

        private void PresetTransitionTimeDownBtn_Click(object sender, RoutedEventArgs e)
        {
            Performer.decreaseOverrideTransitionTimeSeconds();
        }


        /// <summary>
        /// Null if the DataContext is replaced by another type; Performer and most handlers read
        /// through it without a null check.
        /// </summary>
        private StagesGroupsPerformerViewModel ViewModel
        {
            get
            {
                return DataContext as StagesGroupsPerformerViewModel;
            }
        }

        private StagesGroupPerformerViewModel Performer
        {
            get
            {
                return ViewModel.Performer;
            }
        }

        // Classes


        /// <summary>
        /// Momentize button preview up and down events
        ///
        /// Also prevents:
        ///  Button_MouseDown-Button_MouseUp-Button_MouseDown-Button_MouseLeave-Button_MouseUp from messing things up
        /// </summary>
        private class ButtonMomentarizer
        {
            /// <summary>
            /// For both mouse and touch, a press turns the action on, and a release or leave turns
            /// it off.
            /// </summary>
            public ButtonMomentarizer(Button btn, Action on, Action off)
            {
                btn.PreviewMouseLeftButtonDown += Button_PreviewMouseLeftButtonDown;
                btn.PreviewMouseLeftButtonUp += Button_PreviewMouseLeftButtonUp;
                btn.MouseLeave += Button_MouseLeave;

                btn.TouchDown += Button_TouchDown;
                btn.TouchUp += Button_TouchUp;
                btn.TouchLeave += Button_TouchLeave;

                m_on = on;
                m_off = off;
            }

            /// <summary>
            /// One flag serves mouse and touch, so a press from one and a release from the other
            /// still pair up. Every handler checks it so that on and off alternate. For example,
            /// down, leave, up gives on, off, then the up is ignored. Two downs in a row give only
            /// one on.
            /// </summary>
            public bool IsOn { get; private set; }


            private void Button_TouchDown(object sender, TouchEventArgs e)
            {
                if (IsOn)
                {
                    return;
                }

                m_on();
                IsOn = true;
            }

            private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                if (IsOn)
                {
                    return;
                }

                m_on();
                IsOn = true;
            }

            private void Button_MouseLeave(object sender, MouseEventArgs e)
            {
                if (!IsOn)
                {
                    return;
                }

                m_off();
                IsOn = false;
            }

            private void Button_TouchLeave(object sender, TouchEventArgs e)
            {
                if (!IsOn)
                {
                    return;
                }

                m_off();
                IsOn = false;
            }

            private void Button_TouchUp(object sender, TouchEventArgs e)
            {
                if (!IsOn)
                {
                    return;
                }

                m_off();
                IsOn = false;
            }

            private void Button_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (!IsOn)
                {
                    return;
                }

                m_off();
                IsOn = false;
            }

            private Action m_on;
            private Action m_off;
        }

    }
}
