/*
 * Collects the settings for creating new LED strips in a modal window bound to a nested ViewModel.
 * That view model is held in a static field, so one instance is shared by every NewStripDialog and
 * the values entered last are shown again the next time; the constructor only resets the break
 * value and swaps in the current main view. The creation-order combobox index is mapped through
 * CorrectedCreationOrderIndex into a start corner, a direction and a snake flag. DMX universe and
 * break settings work as in the edit dialog, except that the start universe getter passes the
 * stored value through Constants.restrainValue.
 */
using TalmeZa.Model;
using TalmeZa.Model.StripFixture;
using TalmeZa.Model.StripGeometry;
using TalmeZa.ViewModel.Stage;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View.Stage
{
    /// <summary>
    /// Logique d'interaction pour NewStripDialog.xaml
    /// </summary>
    public partial class NewStripDialog : MetroWindow
    {
        public class ViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            /// <summary>
            /// Assigned by the dialog constructor on every opening. UniverseHexDisplay reads it for
            /// ArtNet, so it has to be set before that property is read.
            /// </summary>
            public IMainView MainView { get; set; }



            /// <summary>
            /// The four start corners are chosen in blocks of four corrected indices: 0-3, 4-7,
            /// 8-11, and 12 and above.
            /// </summary>
            public enum ECreationOrderStart
            {
                topLeft,
                topRight,
                bottomRight,
                bottomLeft,
            }

            public enum ECreationOrderDirection
            {
                horizontal,
                vertical
            }

            public enum EDMXBreakUniverseMode
            {
                strips, LEDs
            }

            /// <summary>
            /// Raw selected index of the creation-order combobox, spacer items included.
            /// </summary>
            private int m_creationOrderIndex = 0;

            public string Group
            {
                get { return m_group; }
                set { m_group = value; }
            } private string m_group = "";

            public string Group2
            {
                get { return m_group2; }
                set { m_group2 = value; }
            } private string m_group2 = "";

            public int NbStrips
            {
                get
                {
                    return m_nbStrips;
                }
                set
                {
                    // Notifies MultipleStrips, which is true only above one strip; the default of
                    // 1 makes it false.
                    m_nbStrips = value;
                    RaisePropertyChanged("MultipleStrips");
                }
            } private int m_nbStrips = 1;


            public ECreationOrderStart CreationOrderStart
            {
                get
                {
                    // Example: raw index 10 gives corrected 8, which falls in bottomRight. Any
                    // corrected value of 12 or more, including values beyond 15, gives bottomLeft.
                    if (CorrectedCreationOrderIndex < 4)
                    {
                        return ECreationOrderStart.topLeft;
                    }
                    if (CorrectedCreationOrderIndex < 8)
                    {
                        return ECreationOrderStart.topRight;
                    }
                    if (CorrectedCreationOrderIndex < 12)
                    {
                        return ECreationOrderStart.bottomRight;
                    }
                    return ECreationOrderStart.bottomLeft;
                }
            }

            public ECreationOrderDirection CreationOrderDirection
            {
                get
                {
                    // Position inside each block of four: 0 and 1 are horizontal, 2 and 3 are
                    // vertical. Example: raw index 7 gives corrected 6, and 6 % 4 = 2 gives
                    // vertical.
                    if (CorrectedCreationOrderIndex % 4 < 2)
                    {
                        return ECreationOrderDirection.horizontal;
                    }
                    return ECreationOrderDirection.vertical;
                }
            }

            public bool CreationOrderSnake
            {
                get
                {
                    // Set for odd corrected indices, so each direction appears once without and
                    // once with snake: corrected 6 is false and 7 is true.
                    return CorrectedCreationOrderIndex % 2 == 1;
                }
            }



            public bool MultipleStrips
            {
                get
                {
                    return m_nbStrips > 1;
                }
            }


            // to manage the spaces in the entry combobox
            private int CorrectedCreationOrderIndex
            {
                // Subtracts one for every full five raw positions: raw 0-3 stay 0-3, 5 gives 4, 8
                // gives 7, 10 gives 8, 15 gives 12 and 18 gives 15. Raw 4, 9 and 14 give the same
                // value as the raw index right after them.
                get
                {
                    return m_creationOrderIndex - m_creationOrderIndex / 5;
                }
            }
            /// <summary>
            /// Plain store with no notification; the start, direction and snake properties
            /// recompute from it each time they are read.
            /// </summary>
            public int CreationOrderIndex
            {
                get
                {
                    return m_creationOrderIndex;
                }
                set
                {
                    m_creationOrderIndex = value;
                }
            }



            public int NbLeds
            {
                get
                {
                    return m_nbLeds;
                }
                set
                {
                    m_nbLeds = value;
                    RaisePropertyChanged("DMXBreakUniverseAfterMax");
                }
            }
            /// <summary>
            /// Starting LED count for the first opening only; after that the shared view model
            /// keeps the last value entered.
            /// </summary>
            private int m_nbLeds = 170;


            public EStripType StripType
            {
                get
                {
                    return m_stripType;
                }
                set
                {
                    m_stripType = value;
                }
            } private EStripType m_stripType;

            public EStripType[] StripTypes
            {
                get
                {
                    return StripViewModel.StripTypes;
                }
            }

            public ELEDType LEDType
            {
                get
                {
                    return m_LEDType;
                }
                set
                {
                    m_LEDType = value;
                }
            } private ELEDType m_LEDType;

            public static ELEDType[] LEDTypes
            {
                get
                {
                    return StripViewModel.LEDTypes;
                }
            }

            public EDMXUniverseType DMXUniverseType
            {
                get
                {
                    return m_DMXUniverseType;
                }
                // Same order as in the edit dialog: dependent bindings are notified first, then
                // the start universe is reset to the minimum. With ArtNet that is 0, with a range
                // of 0 to 511.
                set
                {
                    m_DMXUniverseType = value;
                    RaisePropertyChanged("UniverseLabel");
                    RaisePropertyChanged("MinStartUniverse");
                    RaisePropertyChanged("MaxStartUniverse");
                    RaisePropertyChanged("UniverseHexDisplay");
                    DMXStartUniverse = MinStartUniverse;
                }
            } private EDMXUniverseType m_DMXUniverseType;

            public static EDMXUniverseType[] DMXUniverseTypes
            {
                get
                {
                    return StripViewModel.DMXUniverseTypes;
                }
            }

            public int ACNStartUniverse
            {
                get
                {
                    return m_sacnStartUniverse;
                }
                set
                {
                    m_sacnStartUniverse = value;
                }
            } private int m_sacnStartUniverse = 1;

            public bool UniverseLabel
            {
                get
                {
                    return DMXUniverseType != EDMXUniverseType.KiNet;
                }
            }

            public int MinStartUniverse
            {
                get
                {
                    // 0 for ArtNet and for any unlisted type, 1 for KiNet, and ACNStartUniverse
                    // for sACN.
                    switch (DMXUniverseType)
                    {
                        case EDMXUniverseType.ArtNet:
                            return 0;
                        case EDMXUniverseType.sACN:
                            return ACNStartUniverse;
                        case EDMXUniverseType.KiNet:
                            return 1;
                    }
                    return 0;
                }
            }

            public int MaxStartUniverse
            {
                get
                {
                    // Spans 512 universes from MinStartUniverse; with ACNStartUniverse set to 10,
                    // sACN allows 10 to 521.
                    return MinStartUniverse + 512 - 1;
                }
            }

            public bool UniverseHexDisplay
            {
                get
                {
                    return DMXUniverseType == EDMXUniverseType.ArtNet && MainView.DisplayArtnetHexadecimal;
                }
            }

            public int DMXStartUniverse
            {
                get
                {
                    // The raw field is kept as written and passed on every read through
                    // Constants.restrainValue, with MinStartUniverse and MaxStartUniverse as
                    // bounds, then cast to int. Because the shared view model outlives the window,
                    // the value is always read against the bounds of whatever universe type is
                    // current.
                    return (int)Constants.restrainValue(m_dmxStartUniverse, MinStartUniverse, MaxStartUniverse);
                }
                set
                {
                    m_dmxStartUniverse = value;
                    RaisePropertyChanged("DMXStartUniverse");
                }
            } private int m_dmxStartUniverse;

            public int DMXStartAddress
            {
                // Zero-based in the field and one-based for the view: 1 in the entry is stored as
                // 0.
                get
                {
                    return m_dmxStartAddress + 1;
                }
                set
                {
                    m_dmxStartAddress = value - 1;
                }
            } private int m_dmxStartAddress;

            public int DMXBreakUniverseAfter
            {
                get
                {
                    return m_DMXBreakUniverseAfter;
                }
                set
                {
                    m_DMXBreakUniverseAfter = value;
                }
            } private int m_DMXBreakUniverseAfter = 0;

            public int DMXBreakUniverseAfterMax
            {
                get
                {
                    // NbLeds - 1 in LEDs mode, 99999 otherwise; with 170 LEDs the LED bound is
                    // 169.
                    switch(DMXBreakUniverseMode)
                    {
                        case EDMXBreakUniverseMode.LEDs:
                            return NbLeds - 1;
                    }
                    return 99999;
                }
            }

            public EDMXBreakUniverseMode DMXBreakUniverseMode
            {
                get
                {
                    return m_DMXBreakUniverseMode;
                }
                set
                {
                    // Resetting the break value to 0 on a mode change keeps it under a possibly
                    // smaller LED bound; both properties are notified so the entry refreshes.
                    m_DMXBreakUniverseMode = value;
                    DMXBreakUniverseAfter = 0;
                    RaisePropertyChanged("DMXBreakUniverseAfter");
                    RaisePropertyChanged("DMXBreakUniverseAfterMax");
                }
            } private  EDMXBreakUniverseMode m_DMXBreakUniverseMode;

            public EDMXBreakUniverseMode[] DMXBreakUniverseModes
            {
                get
                {
                    // Both modes are always offered here, with no composite check.
                    return new EDMXBreakUniverseMode[] { EDMXBreakUniverseMode.strips, EDMXBreakUniverseMode.LEDs };
                }
            }
        }

        /// <summary>
        /// Static, so it is created once and reused: values persist between openings, and a Result
        /// kept from an earlier dialog is the same object a later dialog edits.
        /// </summary>
        private static ViewModel m_viewModel = new ViewModel();

        public NewStripDialog(IMainView mainView)
        {
            InitializeComponent();
            // Only the break value is reset per opening. MainView is assigned before DataContext
            // so that bindings reaching UniverseHexDisplay find it set.
            m_viewModel.DMXBreakUniverseAfter = 0;
            m_viewModel.MainView = mainView;
            DataContext = m_viewModel;
            okBtn.Click += okBtn_Click;

            nbStrips.setFocus();
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult true tells the caller to read Result; closing the window by other means
            // does not set it here.
            DialogResult = true;
            this.Close();
        }

        public ViewModel Result
        {
            get
            {
                return m_viewModel;
            }
        }
    }
}
