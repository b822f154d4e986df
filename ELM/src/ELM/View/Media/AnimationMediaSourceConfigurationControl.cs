/*
 * Edits an animation Configuration taken from the DataContext. A list of slider rows mirrors the
 * configuration's number properties, a colour list can be reordered by drag and drop and edited
 * through ColorPickerWindow popups, and ISF colour and event parameters get their own buttons.
 * When the DataContext changes, the old drag manager is detached, a new one is built only if the
 * colours are enabled and movable, and each row is pointed at the matching property or back at a
 * shared disabled placeholder. Most colour edits assign a fresh list to Colors.Values. Live picker
 * changes to an existing colour instead modify that colour and bump an update counter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL.Isf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WPF.JoshSmith.ServiceProviders.UI;
using static ELM.Model.Media.Anim.AnimationMediaSource;
using static ELM.Model.Media.Anim.Configuration;
using static ELM.Model.Media.Anim.Configuration.IntProperty;

namespace ELM.View.Media
{
    /// <summary>
    /// Interaction logic for AnimationMediaSourceConfigurationControl.xaml
    /// </summary>
    public partial class AnimationMediaSourceConfigurationControl : UserControl
    {
        /// <summary>
        /// Shared disabled placeholder that idle rows point at; setRowProperty compares rows
        /// against it by reference.
        /// </summary>
        private NumberProperty<double> m_nullProperty;
        /// <summary>
        /// Bound to numberPropertyItems. It starts with ten rows and only ever grows, so rows
        /// beyond the current configuration's properties show the placeholder.
        /// </summary>
        private ObservableCollection<WrapperPropertyViewModel> m_numberProperties;
        /// <summary>
        /// Stays null until a configuration with enabled, movable colours arrives.
        /// </summary>
        private ListViewDragDropManager<AnimationColor> m_dragMgr;

        public AnimationMediaSourceConfigurationControl()
        {
            InitializeComponent();
            resetBtn.Click += ResetBtn_Click;

            // Ten placeholder rows share one disabled property, so the sliders exist before any
            // configuration arrives. A row is replaced when its property changes.
            m_nullProperty = new DoubleProperty() { IsEnabled = false };
            m_numberProperties = new ObservableCollection<WrapperPropertyViewModel>();
            for (int i = 0; i < 10; i++)
            {
                m_numberProperties.Add(new WrapperPropertyViewModel() { Property = m_nullProperty });
            }

            numberPropertyItems.ItemsSource = m_numberProperties;
            DataContextChanged += AnimationMediaSourceConfigurationControl_DataContextChanged;
        }

        private void AnimationMediaSourceConfigurationControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhook the previous manager from colorsList and its drop handler first, so an
            // earlier manager cannot keep reordering colours after the configuration changes.
            if (m_dragMgr != null)
            {
                m_dragMgr.ListBox = null;
                m_dragMgr.ProcessDrop -= M_dragMgr_ProcessDrop;
            }

            if (e.NewValue is Configuration newConfig)
            {
                // Without both flags, no new manager is attached and colorsList cannot be
                // reordered by dragging.
                if (newConfig.Colors.IsEnabled && newConfig.Colors.CanMove)
                {
                    m_dragMgr = new ListViewDragDropManager<AnimationColor>(colorsList);
                    m_dragMgr.ProcessDrop += M_dragMgr_ProcessDrop;
                    m_dragMgr.ShowDragAdorner = false;
                    m_dragMgr.IgnoreFocusableElements = m_dragMgr.IgnoreButtons = false;
                }

                int i = 0;
                // With 12 properties, rows 0–9 are reused and rows 10 and 11 are appended, then
                // filled, so the next loop does nothing. With 3 properties, rows 3–9 go back to
                // the placeholder.
                foreach (var prop in newConfig.NumberProperties)
                {
                    if (i >= m_numberProperties.Count) m_numberProperties.Add(new WrapperPropertyViewModel() { Property = m_nullProperty });
                    setRowProperty(i, prop);
                    i++;
                }
                for (int j = i; j < m_numberProperties.Count; j++) setRowProperty(j, m_nullProperty);
                // Hidden rather than Collapsed, so the button keeps its layout space.
                resetBtn.Visibility = newConfig.CanReset ? Visibility.Visible : Visibility.Hidden;  
            }
            else
            {
                // For a null or non-Configuration DataContext only the rows are reset; the reset
                // button and colour list are left as they were.
                for (int j = 0; j < m_numberProperties.Count; j++) setRowProperty(j, m_nullProperty);
            }
        }

        /// <summary>
        /// A row whose property changes gets a new wrapper, so its slider is built afresh with the
        /// new property's range. A slider repointed in place would clamp the value to the old
        /// range and write it into one of the two properties.
        /// </summary>
        private void setRowProperty(int index, ObservableObject property)
        {
            // Reusing the row when the instance is unchanged keeps its slider, so only rows whose
            // property differs are rebuilt.
            if (m_numberProperties[index].Property == property) return;
            m_numberProperties[index] = new WrapperPropertyViewModel() { Property = property };
        }
        /// <summary>
        /// Null whenever DataContext is not a Configuration; the handlers below rely on a
        /// Configuration being present.
        /// </summary>
        public Configuration ViewModel => DataContext as Configuration;

        private void M_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<AnimationColor> e)
        {
            // The manager reports positions in colorsList, which are applied directly to the
            // underlying collection.
            ViewModel.Colors.ObservableCollection.Move(e.OldIndex, e.NewIndex);
        }

        /// <summary>
        /// Holds either a real number property or the shared placeholder, and raises
        /// PropertyChanged only when the reference changes.
        /// </summary>
        class WrapperPropertyViewModel : ObservableObject
        {
            private ObservableObject m_viewModel;
            public ObservableObject Property
            {
                get => m_viewModel;
                set
                {
                    if (m_viewModel == value) return;
                    m_viewModel = value;
                    OnPropertyChanged("Property");
                }
            }
        }

        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.reset();
        }

        private void Slider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Checks the DataContext types in order: DoubleProperty, IntProperty, ISF float, ISF
            // int. Anything else goes to the midpoint, e.g. range 2..10 gives 4 + 2 = 6.
            Slider slider = sender as Slider;
            if (slider.DataContext is DoubleProperty dbl)
            {
                slider.Value = dbl.DefaultValue;
                return;
            }
          
            if (slider.DataContext is IntProperty intProp)
            {
                slider.Value = intProp.DefaultValue;
                return;
            }

            if (slider.DataContext is IsfFloatParameter isfFloat)
            {
                slider.Value = isfFloat.Property.DefaultValue;
                return;
            }

            if (slider.DataContext is IsfIntParameter isfInt)
            {
                slider.Value = isfInt.Property.DefaultValue;
                return;
            }

            slider.Value = (slider.Maximum - slider.Minimum) / 2 + slider.Minimum;
        }

        private void EditColorButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Each colour row's button carries its AnimationColor in Tag.
            AnimationColor color = (AnimationColor)button.Tag;
            onColorClicked(ViewModel, color);
        }

        private void ColorAdd_Click(object sender, RoutedEventArgs e)
        {
            // The Transparent colour is discarded, because onColorClicked replaces it with the
            // last colour in Values when isNew is true.
            onColorClicked(ViewModel, new AnimationColor(Colors.Transparent), true);
        }

        private void ColorDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.Colors.CanDelete) return;
            // Copies Values, drops the last entry and assigns the copy back, so the last colour is
            // removed rather than a selected one.
            System.Collections.Generic.List<AnimationColor> cs = new System.Collections.Generic.List<AnimationColor>(ViewModel.Colors.Values);
            cs.RemoveAt(cs.Count - 1);
            ViewModel.Colors.Values = cs;
        }

        private void onColorClicked(Configuration config, AnimationColor c, bool isNew = false)
        {
            // A new colour's picker starts from the current last colour.
            if (isNew) c = config.Colors.Values.Last();
            // Removal is offered only while the count exceeds MinCount, so the picker cannot take
            // the list below its minimum.
            var cpw = new ColorPickerWindow() { CanRemove = config.Colors.Count > config.Colors.MinCount };
            cpw.Color = c.Color;
            // Only existing colours get a live preview. Values is not reassigned here, so the
            // update counter is incremented to signal the change.
            if (!isNew) cpw.ColorChanged += (object a, Color b) =>
            {
                c.modify(b);
                config.Colors.incrementUpdateCounter();
            };
            cpw.Removed += () =>
            {
                // A new colour is not in the list yet, so removing it just discards it.
                if (isNew) return;
                // Except also returns distinct elements, so entries equal to each other collapse
                // under AnimationColor's equality.
                config.Colors.Values = new System.Collections.Generic.List<AnimationColor>(config.Colors.Values.Except<AnimationColor>(new AnimationColor[] { c }));
            };
            cpw.Accepted += (color) =>
            {
                var cs = new System.Collections.Generic.List<AnimationColor>(config.Colors.Values);
                // The index is looked up when the picker is accepted, so reorders made while it
                // was open are respected. For a new colour it is unused and the colour is
                // appended.
                int i = cs.IndexOf(c);
                if (isNew) cs.Add(new AnimationColor(color));
                else cs[i] = new AnimationColor(color);
                config.Colors.Values = cs;
            };
            cpw.Show();
        }

        private void IsfEventTrigger_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // Buttons whose DataContext is not an event parameter do nothing.
            IsfEventParameter eventParam = btn?.DataContext as IsfEventParameter;
            if (eventParam != null)
            {
                eventParam.Trigger();
            }
        }

        private void IsfColorSwatch_Click(object sender, RoutedEventArgs e)
        {

            var btn = sender as Button;
            object ctx = btn?.DataContext;
            var cp = ctx as IsfColorParameter;
            if (cp == null) return;
            // ISF channels are stored as doubles from 0 to 1, so the picker's initial colour is
            // converted to bytes. For example, 0.5 becomes 127.5, which rounds to 128.
            var cpw = new ColorPickerWindow { CanRemove = false, Color = Color.FromRgb(toByte(cp.R.Value), toByte(cp.G.Value), toByte(cp.B.Value)) };
            cpw.ColorChanged += (s, col) => applyIsfColor(cp, col);
            cpw.Accepted += col => applyIsfColor(cp, col);
            cpw.Show();
        }
        private static void applyIsfColor(IsfColorParameter a, Color col)
        {
            // Converts back to 0–1, so a round trip is not exact: 128 becomes about 0.502. The
            // alpha channel is not written.
            a.R.Value = col.R / 255.0;
            a.G.Value = col.G / 255.0;
            a.B.Value = col.B / 255.0;
        }

        /// <summary>
        /// Clamps after rounding: 1.2 gives 306, which becomes 255, and -0.1 becomes 0.
        /// </summary>
        private static byte toByte(double a) => (byte)Math.Max(0, Math.Min(255, Math.Round(a * 255.0)));
    }
}
