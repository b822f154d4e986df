/*
 * Code-behind for a compact live control that creates its LiveControlSmallContent only when
 * useful: on each UI timer tick it refreshes the ViewModel and adds the content once the stage is
 * selected or the control overlaps the viewport of its enclosing ScrollViewer. DataContext changes
 * subscribe it to the timer and to the stage model's disposing event. When that stage is disposed,
 * the content is disposed and removed and the timer handler detached, all on the dispatcher, so
 * the next qualifying tick builds fresh content.
 */
using ELM.Model;
using ELM.View.Utils;
using ELM.ViewModel.Live;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace ELM.View.Live
{
    /// <summary>
    /// Interaktionslogik für LiveControlSmall.xaml
    /// </summary>
    public partial class LiveControlSmall : UserControl
    {
        /// <summary>
        /// Cached after the first successful lookup, so the parent search repeats only while none
        /// is found.
        /// </summary>
        ScrollViewer m_containerScrollViewer = null;

        private LiveControlSmallContent m_content = null;
        //
        public LiveControlSmall()
        {
            InitializeComponent();

            SizeChanged += new SizeChangedEventHandler(LiveControl_SizeChanged);

            DataContextChanged += new DependencyPropertyChangedEventHandler(LiveControl_DataContextChanged);
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Left clicks are marked handled before the base call, so they stop at this control.
            e.Handled = true;
            base.OnMouseLeftButtonDown(e);
        }

        //
        private void LiveControl_DataContextChanged(object sender,
            DependencyPropertyChangedEventArgs a)
        {
            updateSlidersHeight();

            if (ViewModel != null)
            {
                // Removing before adding keeps a single subscription when the same MainView is set
                // again.
                ViewModel.Stage.MainView.UITimerFired -= MainView_UITimerFired;
                ViewModel.Stage.MainView.UITimerFired += MainView_UITimerFired;

                ViewModel.Stage.Model.OnDisposing += Model_OnDisposing;
            }


        }

        private void MainView_UITimerFired(object sender, EventArgs a)
        {
            // Hidden or zero-width controls skip the refresh and the visibility check.
            if (!IsVisible || RenderSize.Width == 0 || ViewModel == null)
            {
                return;
            }

            //
            bool live = ViewModel.Stage.IsSelected;

            //
            bool isVisible = true;

            ScrollViewer scrollViewer = m_containerScrollViewer ??
                ELM.View.Utils.ViewUtils.GetParent(this, c => c is ScrollViewer) as ScrollViewer;

            // With a ScrollViewer, the control's bounds are mapped into its space and intersected
            // with its viewport; a control at y = -50 with height 40 misses it and counts as
            // hidden, while without a ScrollViewer it counts as visible.
            if (scrollViewer != null)
            {
                m_containerScrollViewer = scrollViewer;

                // Get the bounds relative to the parent
                Rect childRect = this.TransformToAncestor(scrollViewer)
                    .TransformBounds(new Rect(new Point(0, 0), RenderSize));

                //
                Rect intersection = Rect.Intersect(
                    new Rect(new Point(0, 0), scrollViewer.RenderSize), childRect);

                //
                isVisible = (intersection != Rect.Empty);
            }

            //
            if (live || isVisible)
            {
                if (ViewModel != null)
                {
                    ViewModel.refresh();
                    // The content is created lazily on the first visible or live tick and is
                    // re-created after its stage has been disposed.
                    if (m_content == null)
                    {
                        m_content = new LiveControlSmallContent();
                        contentBox.Children.Add(m_content);
                    }
                }
            }
        }


        //
        private void Model_OnDisposing(Model.Stage stage)
        {
            // The cleanup is queued on the control's dispatcher, so the child removal runs on the
            // UI thread.
            Dispatcher.BeginInvoke(((Action)(() =>
            {
                // Content and timer are torn down when no ViewModel remains or the disposed stage
                // is still this control's; the disposing handler is removed from that stage in
                // every case.
                if (ViewModel == null || ReferenceEquals(ViewModel.Stage.Model, stage))
                {
                    if (m_content != null)
                    {
                        m_content.Dispose();
                        contentBox.Children.Remove(m_content);
                        m_content = null;
                    }

                    if (ViewModel != null)
                        ViewModel.Stage.MainView.UITimerFired -= MainView_UITimerFired;
                }

                stage.OnDisposing -= Model_OnDisposing;
            })));
        }

        //
        private void LiveControl_SizeChanged(object sender, SizeChangedEventArgs a)
        {
            updateSlidersHeight();
        }

        //
        private void updateSlidersHeight()
        {
            if (ViewModel == null)
            {
                return;
            }
            // Fixed at 150 regardless of the control's size.
            ViewModel.SlidersHeight = 150.0;
        }

        //
        private ELM.ViewModel.Live.LiveViewModel ViewModel
        {
            get
            {
                return DataContext as ELM.ViewModel.Live.LiveViewModel;
            }
        }
    }
}
