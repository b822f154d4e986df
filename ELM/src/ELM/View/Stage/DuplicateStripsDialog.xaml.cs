/*
 * Modal window that collects settings for duplicating strips: the number of copies, two group
 * names, DMX universe and address offsets, X/Y offsets and a rotation with its centre. The form
 * binds to one static view model, so the values entered persist across dialog instances. After the
 * OK button sets DialogResult to true, callers read the values back through Result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Stage
{
    /// <summary>
    /// Interaction logic for DuplicateStripsDialog.xaml
    /// </summary>
    public partial class DuplicateStripsDialog : MetroWindow
    {
        #region "ViewModel"
        /// <summary>
        /// Static, so every dialog shares this one instance, and the last values entered are what
        /// the next dialog opens with.
        /// </summary>
        private static ViewModel m_viewModel = new ViewModel();
        public class ViewModel : ObservableObject
        {
            private int m_nbDuplicates = 1;
            public int NbDuplicates { get => m_nbDuplicates; set => m_nbDuplicates = value; }

            private string m_group = "";
            public string Group { get => m_group; set => m_group = value; }

            private string m_group2 = "";
            public string Group2 { get => m_group2; set => m_group2 = value; }

            /// <summary>
            /// These bounds limit DMXUniverseOffset, which starts at 1, inside the default range of
            /// 0 to 255.
            /// </summary>
            private int m_minUniverseOffset = 0;
            private int m_maxUniverseOffset = 255;
            private int m_dmxUniverseOffset = 1;
            public int MinUniverseOffset
            {
                get { return m_minUniverseOffset; }
                set
                {
                    m_minUniverseOffset = value;
                    // Passes the current universe offset through Constants.restrainValue with the
                    // new bounds, so a change to either limit also refreshes the stored offset.
                    m_dmxUniverseOffset = (int)Constants.restrainValue(m_dmxUniverseOffset, MinUniverseOffset, MaxUniverseOffset);
                }
            }
            public int MaxUniverseOffset
            {
                get { return m_maxUniverseOffset; }
                set {
                    m_maxUniverseOffset = value;
                    m_dmxUniverseOffset = (int)Constants.restrainValue(m_dmxUniverseOffset, MinUniverseOffset, MaxUniverseOffset);
                }
            }
            public int DMXUniverseOffset { get => m_dmxUniverseOffset; set => m_dmxUniverseOffset = value; }


            private int m_dmxAddressOffset = 0;
            public int DMXAddressOffset { get => m_dmxAddressOffset; set => m_dmxAddressOffset = value; }

            private double m_OffsetX = 10;
            public double OffsetX { get => m_OffsetX; set => m_OffsetX = value; }
            
            private double m_OffsetY = 0;
            public double OffsetY { get => m_OffsetY; set => m_OffsetY = value; }

            private double m_Rotation = 0;
            public double Rotation { get => m_Rotation; set => m_Rotation = value; }

            private double m_RotateOffsetX = 0;
            public double RotateOffsetCenterX { get => m_RotateOffsetX; set => m_RotateOffsetX = value; }

            private double m_RotateOffsetY = 0;
            public double RotateOffsetCenterY { get => m_RotateOffsetY; set => m_RotateOffsetY = value; }

            public enum ERotationCenter
            {
                strip, start, end,
            }
            /// <summary>
            /// Builds a new array on every read, listing the three centre choices in declaration
            /// order.
            /// </summary>
            public static LocalizedEnum<ERotationCenter>[] RotationCenters
            {
                get { return new ERotationCenter[] { ERotationCenter.strip, ERotationCenter.start, ERotationCenter.end }.ToLocalized(); }
            }

            /// <summary>
            /// The enum value converts implicitly to LocalizedEnum, so the centre starts as strip.
            /// </summary>
            private LocalizedEnum<ERotationCenter> m_RotationCenter = ERotationCenter.strip;
            public LocalizedEnum<ERotationCenter> RotationCenter { get => m_RotationCenter; set => m_RotationCenter = value; }

        }
        #endregion

        public DuplicateStripsDialog()
        {
            InitializeComponent();

            DataContext = m_viewModel;

            okBtn.Click += okBtn_Click;

            // BeginInvoke queues the focus call on the dispatcher, so it runs after the
            // constructor returns instead of while the window is still being built.
            this.Dispatcher.BeginInvoke(() =>
            {
                nbDuplicatesBox.setFocus();
            });
        }
        #region Event handling
        private void okBtn_Click(Object sender, RoutedEventArgs a)
        {
            // With this set, ShowDialog returns true to the caller; WPF only allows the assignment
            // when the window was opened through ShowDialog.
            DialogResult = true;
            this.Close();
        }
        #endregion
        #region Misc accessors
        /// <summary>
        /// Returns the shared static model itself, so a caller holding it sees later dialogs edit
        /// the same object.
        /// </summary>
        public ViewModel Result
        {
            get { return m_viewModel; }
        }
        #endregion

    }
}
