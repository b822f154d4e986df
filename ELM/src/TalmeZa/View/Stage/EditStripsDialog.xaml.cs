/*
 * Collects edits for one or more existing LED strips in a modal window whose nested ViewModel is
 * the binding DataContext. The constructor builds the view model, binds it and wires three
 * buttons. Each button closes the dialog with DialogResult true; the delete and force-patch
 * buttons first raise the Deleted or RePatch flag, so the caller tells the outcomes apart by those
 * flags on Result. Setters that change the allowed DMX range notify the dependent read-only
 * properties and reset the values those properties constrain, so the start universe and break
 * value stay inside the range the view shows.
 */
using TalmeZa.Model.StripFixture;
using TalmeZa.Model.StripGeometry;
using TalmeZa.ViewModel.Stage;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View.Stage
{
    /// <summary>
    /// Logique d'interaction pour EditStripsDialog.xaml
    /// </summary>
    public partial class EditStripsDialog : MetroWindow
    {

        /// <summary>
        /// Holds the dialog's editable values. Most setters only store the value; the ones that
        /// call RaisePropertyChanged are those whose change alters another bound property or that
        /// are reassigned from code.
        /// </summary>
        public class ViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            /// <summary>
            /// Starts with ApplyToOtherStages on. mainView is kept for UniverseHexDisplay, which
            /// reads it only when the universe type is ArtNet.
            /// </summary>
            public ViewModel(IMainView mainView)
            {
                ApplyToOtherStages = true;
                m_mainView = mainView;
            }

            private IMainView m_mainView;

            /// <summary>
            /// When true, DMXBreakUniverseModes offers breaking by LEDs as well as by strips;
            /// otherwise it offers only strips.
            /// </summary>
            public bool NotComposite { get; set; }


            /// <summary>
            /// Set by the delete button just before the dialog closes, so the caller can tell a
            /// delete apart from a plain OK by reading it from Result.
            /// </summary>
            public bool Deleted
            {
                get
                {
                    return m_deleted;
                }
                set
                {
                    m_deleted = value;
                }
            }
            private bool m_deleted = false;

            /// <summary>
            /// Set by the force-patch button just before closing, in the same way as Deleted.
            /// </summary>
            public bool RePatch
            {
                get
                {
                    return m_rePatch;
                }
                set
                {
                    m_rePatch = value;
                }
            }
            private bool m_rePatch = false;


            #region LEDs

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

            /// <summary>
            /// Notifies DMXBreakUniverseAfterMax because in LEDs mode that bound is NbLeds - 1;
            /// with the default 10 LEDs it is 9.
            /// </summary>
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
            private int m_nbLeds = 10;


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
            } private EStripType m_stripType = EStripType.curve;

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
                // Order matters: the label, range and hex-display bindings are told first, then
                // the start universe is reset to the new minimum, which raises its own
                // notification. Example: switching to KiNet gives a range of 1 to 512 and a start
                // universe of 1.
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

            /// <summary>
            /// False only for KiNet; every other type yields true.
            /// </summary>
            public bool UniverseLabel
            {
                get
                {
                    return DMXUniverseType != EDMXUniverseType.KiNet;
                }
            }

            /// <summary>
            /// Lowest start universe for the current type: 0 for ArtNet, 1 for KiNet, the
            /// configurable ACNStartUniverse for sACN (1 by default), and 0 for any other value.
            /// </summary>
            public int MinStartUniverse
            {
                get
                {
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

            /// <summary>
            /// Allows 512 universes from the minimum: ArtNet 0 to 511, KiNet 1 to 512, and sACN 1
            /// to 512 with the default ACNStartUniverse.
            /// </summary>
            public int MaxStartUniverse
            {
                get
                {
                    return MinStartUniverse + 512 - 1;
                }
            }

            public bool UniverseHexDisplay
            {
                get
                {
                    // The && only reaches m_mainView for ArtNet, so other universe types never
                    // touch the main view.
                    return DMXUniverseType == EDMXUniverseType.ArtNet && m_mainView.DisplayArtnetHexadecimal;
                }
            }

            public int DMXStartUniverse
            {
                // Returns the stored value unchanged; the setter's notification is needed because
                // DMXUniverseType assigns this property from code.
                get
                {
                    return m_dmxStartUniverse;
                }
                set
                {
                    m_dmxStartUniverse = value;
                    RaisePropertyChanged("DMXStartUniverse");
                }
            } private int m_dmxStartUniverse;

            /// <summary>
            /// Kept zero-based in the field and shown one-based: entering 1 stores 0, and the
            /// default field of 0 reads back as 1.
            /// </summary>
            public int DMXStartAddress
            {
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

            /// <summary>
            /// Upper bound for DMXBreakUniverseAfter: NbLeds - 1 in LEDs mode, 99999 for any other
            /// mode.
            /// </summary>
            public int DMXBreakUniverseAfterMax
            {
                get
                {
                    switch (DMXBreakUniverseMode)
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
                // A mode change resets the break value to 0 and notifies both it and its maximum,
                // so the entry is not left above a smaller LED-based bound.
                set
                {
                    m_DMXBreakUniverseMode = value;
                    DMXBreakUniverseAfter = 0;
                    RaisePropertyChanged("DMXBreakUniverseAfter");
                    RaisePropertyChanged("DMXBreakUniverseAfterMax");
                }
            } private EDMXBreakUniverseMode m_DMXBreakUniverseMode;

            public EDMXBreakUniverseMode[] DMXBreakUniverseModes
            {
                // Built fresh on each read. Changing NotComposite raises no notification for this
                // list.
                get
                {
                    if (NotComposite)
                    {
                        return new EDMXBreakUniverseMode[] { EDMXBreakUniverseMode.strips, EDMXBreakUniverseMode.LEDs };
                    }
                    return new EDMXBreakUniverseMode[] { EDMXBreakUniverseMode.strips };
                }
            }


            #endregion LEDs

            public bool MultipleStrips
            {
                get
                {
                    return m_MultipleStrips;
                }
                set
                {
                    m_MultipleStrips = value;
                }
            }
            private bool m_MultipleStrips;


            public bool ApplyToOtherStages
            {
                get;
                set;
            }

            public int NbOtherStages
            {
                get;
                set;
            }

            public int NbStripsInOtherStages
            {
                get;
                set;
            }

            public bool ApplyToOtherStagesVisible
            {
                // True only when NbOtherStages is positive.
                get
                {
                    return NbOtherStages > 0;
                }
            }

            public string ApplyToOtherStagesInfo
            {
                get
                {
                    // Arguments are placed out of order: the strip count and its word from
                    // ViewConstants.pluralize come first, then the stage count and its word. With
                    // 2 stages and 5 strips the text starts "(5 matching", and 2 comes just before
                    // the stage word.
                    return string.Format("({2} matching {3} in {0} {1})", NbOtherStages, ViewConstants.pluralize("stage", NbOtherStages),
                        NbStripsInOtherStages, ViewConstants.pluralize("strip", NbStripsInOtherStages));
                }
            }


            /// <summary>
            /// Nested here, so it is a distinct type from the enum of the same name in
            /// NewStripDialog.ViewModel; values can't be assigned from one to the other without a
            /// cast.
            /// </summary>
            public enum EDMXBreakUniverseMode
            {
                strips, LEDs
            }

        }

        ViewModel m_viewModel;

        /// <summary>
        /// The view model is created and made the DataContext right after the markup loads, so
        /// every binding resolves against this one instance.
        /// </summary>
        public EditStripsDialog(IMainView mainView)
        {
            InitializeComponent();
            m_viewModel = new ViewModel(mainView);
            DataContext = m_viewModel;
            okBtn.Click += okBtn_Click;
            deleteBtn.Click += deleteBtn_Click;
            forcePatchBtn.Click += forcePatchBtn_Click;
            nbStrips.setFocus();
        }

        /// <summary>
        /// The flag is set before DialogResult, so it is already in place when ShowDialog returns
        /// to the caller.
        /// </summary>
        void forcePatchBtn_Click(object sender, RoutedEventArgs e)
        {
            m_viewModel.RePatch = true;
            DialogResult = true;
            this.Close();
        }

        void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            m_viewModel.Deleted = true;
            DialogResult = true;
            this.Close();
        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// This is the same instance that served as DataContext, so it holds whatever the bindings
        /// wrote back plus the flag of the button that closed the dialog.
        /// </summary>
        public ViewModel Result
        {
            get
            {
                return m_viewModel;
            }
        }
    }
}
