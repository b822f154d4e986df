/*
 * Code-behind for the live view. An options button opens one of two resource context menus, and
 * the per-slot media buttons select media, start crossfades and offer slot actions. When the
 * DataContext changes, the control moves its subscriptions to the stage MainView's UI timer and
 * preview-controls events over to the new view model. Each timer tick refreshes the media controls
 * while the control is visible. Once setFullScreenMode has been called, ticks also refresh the
 * whole view model and the options button uses the fullscreen menu.
 */
using CommunityToolkit.Mvvm.Input;
using ELM.Model;
using ELM.Model.Threading;
using ELM.View.Media;
using ELM.ViewModel.Live;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for LiveControl.xaml
    /// </summary>
    public partial class LiveControl : UserControl
    {
        /// <summary>
        /// Set only by setFullScreenMode and never cleared, so the control stays in fullscreen
        /// behaviour from then on.
        /// </summary>
        private bool m_isFullscreenMode;

        public LiveControl()
        {
            this.InitializeComponent();
            optionsBtn.Click += OptionsBtn_Click;
            SizeChanged += LiveControl_SizeChanged;
            DataContextChanged += LiveControl_DataContextChanged;
        }

        public void setFullScreenMode ()
        {
            m_isFullscreenMode = true;
        }

        private void OptionsBtn_Click(object sender, RoutedEventArgs a)
        {
            // The menu is looked up by resource key, and FindResource throws if neither key is
            // defined in scope.
            var key = m_isFullscreenMode ? "optionsFsMenu" : "optionsMenu";
            ContextMenu contextMenu = FindResource(key) as ContextMenu;
            contextMenu.PlacementTarget = optionsBtn;
            contextMenu.Placement = PlacementMode.Top;
            contextMenu.IsOpen = true;
        }

        private void BigLivePreviewMenuItem_Click(object sender, RoutedEventArgs a)
        {
            ViewModel?.OpenBigLivePreview();
        }

        /// <summary>
        /// Detaches from the old MainView's events before attaching to the new one, so ticks from a
        /// replaced view model are no longer handled here. The handler is called once to apply the
        /// current preview setting right away.
        /// </summary>
        private void LiveControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            LiveViewModel oldViewModel = a.OldValue as LiveViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.Stage.MainView.UITimerFired -= MainView_UITimerFired;
                oldViewModel.Stage.MainView.LiveShowControlsInPreviewChanged -= MainView_LiveShowControlsInPreviewChanged;
            }
            updateSlidersHeight();
            ViewModel?.selectThisViewModelForMedia();
            if (ViewModel != null)
            {
                ViewModel.Stage.MainView.LiveShowControlsInPreviewChanged += MainView_LiveShowControlsInPreviewChanged;
                ViewModel.Stage.MainView.UITimerFired += MainView_UITimerFired;
                MainView_LiveShowControlsInPreviewChanged(null, EventArgs.Empty);
            }
        }

        private void MainView_LiveShowControlsInPreviewChanged(object? sender, EventArgs a)
        {
        }

        private void LiveControl_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            updateSlidersHeight();
        }

        private void updateSlidersHeight()
        {
        }

        private LiveViewModel ViewModel
            => this.DataContext as LiveViewModel;

        private void MainView_UITimerFired(object sender, EventArgs a)
        {
            // Ticks arriving while the control is hidden do no refresh work.
            if (!IsVisible)
            {
                return;
            }
            if (ViewModel != null)
            {
                ViewModel.refreshMediaControls();
                // In fullscreen mode each tick also calls refresh on the view model, in addition
                // to the media controls.
                if (m_isFullscreenMode)
                {
                    ViewModel.refresh();
                }
            }
        }
        private void showContextMenuMediaBtn_Click(object sender, MouseButtonEventArgs a)
        {
            // Each slot element carries its MediaButtonViewModel in Tag, and elements without one
            // are ignored.
            LiveViewModel.MediaButtonViewModel mediaViewModel = (sender as FrameworkElement).Tag as LiveViewModel.MediaButtonViewModel;
            if (mediaViewModel == null)
            {
                return;
            }

            // A slot with no source goes straight to the media library to be filled, and only a
            // filled slot gets the context menu.
            if (mediaViewModel.Model?.Source == null)
            {
                MediaLibraryControl.Current?.addMediaTo(mediaViewModel.Model);
            }
            else
            {
                ContextMenu cm = new ContextMenu();
                var mi = new MenuItem { Header = Localizer.T("Preview Current Layers in Full Screen", "liveControl/contextMenu_preview_current_layers_tooltip") };
                mi.Click += (object a, RoutedEventArgs b) =>
                {
                    mediaViewModel.Model.showMonitor();
                };
                cm.Items.Add(mi);
                mi = new MenuItem { Header = Localizer.T("Duplicate Content", "liveControl/contextMenu_duplicate_content_tooltip") };
                mi.Click += (object a, RoutedEventArgs b) =>
                {
                    duplicateSlot(mediaViewModel.Model);
                };
                mi.IsEnabled = mediaViewModel.Model.Source != null;
                cm.Items.Add(mi);
                mi = new MenuItem { Header = Localizer.T("Clear Content", "liveControl/contextMenu_clear_content_tooltip") };
                mi.Click += async (object a, RoutedEventArgs b) =>
                {
                    // Uses the ViewModel that is current when the item is clicked, not the one
                    // from when the menu was built.
                    await MediaLibraryControl.clearSlot(ViewModel.Stage.MainView, mediaViewModel.Model);
                };
                mi.IsEnabled = mediaViewModel.Model.Source != null;
                cm.Items.Add(mi);
                cm.PlacementTarget = sender as FrameworkElement;
                cm.IsOpen = true;
            }
        }

        /// <summary>
        /// Copies the slot's source into an empty slot. The search first starts from the original's
        /// Id and then, if nothing is found, starts again from 0. When both searches return null,
        /// the user is told the slots are full and nothing is copied.
        /// </summary>
        private void duplicateSlot (Model.Media.MediaSlot slot)
        {
            var originalSlotId = slot.Id;
            var nextFreeSlot = ViewModel.Stage.Model.MediaManager.getNextEmptySlot(originalSlotId);
            if (nextFreeSlot == null)
            {
                nextFreeSlot = ViewModel.Stage.Model.MediaManager.getNextEmptySlot(0);
            }
            if (nextFreeSlot == null)
            {
                ViewModel.Stage.MainView.EventHandler.onInfo(Localizer.T("Your slots are full.", "general/all_slots_full"), "");
                return;
            }

            nextFreeSlot.copySourceFrom(slot);
        }

        private void changeMedia1Btn_Click(object sender, MouseButtonEventArgs a)
        {
            LiveViewModel.MediaButtonViewModel mediaVM = (sender as FrameworkElement).Tag as LiveViewModel.MediaButtonViewModel;
            ViewModel.selectMedia1(mediaVM.Model);
            // A double-click selects this slot as media 1 and then calls crossfade(0), while the
            // media 2 handler below calls crossfade(1).
            if (a.ClickCount > 1)
            {
                ViewModel.crossfade(0);
            }
        }

        private void changeMedia2Btn_Click(object sender, MouseButtonEventArgs a)
        {
            LiveViewModel.MediaButtonViewModel mediaVM = (sender as FrameworkElement).Tag as LiveViewModel.MediaButtonViewModel;
            ViewModel.selectMedia2(mediaVM.Model);
            if (a.ClickCount > 1)
            {
                ViewModel.crossfade(1);
            }
        }
    }
}
