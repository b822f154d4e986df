/*
 * Collects the settings for a batch of new LED strip fixtures and shows a live preview of them on
 * a private stage with the same size as the caller's stage. The dialog binds to one static
 * ViewModel instance, so the values entered survive from one opening to the next. Whenever a
 * layout, LED or DMX setting changes, the preview is rebuilt by running AddFixturesCommand against
 * the preview stage with capped strip and LED counts, and the user's counts are then put back.
 * Closing unsubscribes from the shared view model and disposes the preview stage. The nested
 * ViewModel turns a creation-order index into a start corner, direction and snake flag, and
 * derives DMX limits from the LED type and bit depth.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using ELM.Command.Stage;
using static ELM.Model.StripFixture;
using System.ComponentModel;
using ELM.ViewModel.Stage;
using ELM.Model;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using static ELM.Model.DMXPatcher;

namespace ELM.View.Stage
{
    public partial class NewStripDialog : MetroWindow
    {
        /// <summary>
        /// Re-entry guard: updateStrips assigns NbLeds and NbStrips itself, which raises
        /// PropertyChanged and calls back into updateStrips; while this is true, such nested calls
        /// return at once.
        /// </summary>
        bool m_isUpdatingStrips = false;
        /// <summary>
        /// Separate from the caller's stage, so preview fixtures never land on the real stage; it
        /// is disposed when the dialog closes.
        /// </summary>
        Model.Stage m_previewStage;
        StageViewModel m_previewStageViewModel;

        public NewStripDialog (IMainView mainView, Model.Stage stage)
        {
            InitializeComponent();

            // MainView must be set on the shared view model before anything reads it, such as init
            // or UniverseHexDisplay.
            m_viewModel.MainView = mainView;
            DataContext = m_viewModel;

            // Same dimensions as the real stage, so the preview places shapes where they would
            // really go; the canvas and items control below are sized to match.
            m_previewStage = new Model.Stage(stage.Width, stage.Height);
            m_previewStageViewModel = new StageViewModel(m_previewStage, mainView);
            m_previewStageViewModel.CanShowControlPoints = false;

            stripsCanvas.Width = stage.Width;
            stripsCanvas.Height = stage.Height;
            stripItemsControl.Width = stage.Width;
            stripItemsControl.Height = stage.Height;
            okBtn.Click += okBtn_Click;

            nbStrips.setFocus ();
            // The first preview is built before the handler is subscribed, so its temporary count
            // changes reach no handler.
            updateStrips ();

            // The view model is static and outlives this window, so this subscription must be
            // removed in Closing.
            m_viewModel.PropertyChanged += M_viewModel_PropertyChanged;
            Closing += NewStripDialog_Closing;
        }

        private void M_viewModel_PropertyChanged (object? sender, System.ComponentModel.PropertyChangedEventArgs a)
        {
            // A new LED type or bit depth resets the LED count to what fits one 512-channel
            // universe. That assignment raises its own NbLeds notification, which comes back
            // through this handler.
            if (a.PropertyName == nameof(ViewModel.LEDType) || a.PropertyName == nameof(ViewModel.BitDepth))
            {
                m_viewModel.NbLeds = m_viewModel.oneUniverseLedCount ();
            }
            // Only properties that change the shape, count or look of the preview fixtures trigger
            // a rebuild.
            if (a.PropertyName == nameof(ViewModel.BitDepth)
             || a.PropertyName == nameof(ViewModel.LEDType)
             || a.PropertyName == nameof(ViewModel.DMXUniverseType)
             || a.PropertyName == nameof(ViewModel.DMXBreakUniverseMode)
             || a.PropertyName == nameof(ViewModel.StretchToFill)
             || a.PropertyName == nameof(ViewModel.StripType)
             || a.PropertyName == nameof(ViewModel.NbLeds)
             || a.PropertyName == nameof(ViewModel.NbStrips)
             || a.PropertyName == nameof(ViewModel.TagColor))
            {
                updateStrips ();
            }
        }

        private void updateStrips ()
        {
            if (m_isUpdatingStrips)
            {
                return;
            }
            m_isUpdatingStrips = true;

            // Use a sane number of strips for the preview stage
            int nbLeds = m_viewModel.NbLeds;
            int nbStrips = m_viewModel.NbStrips;
            // AddFixturesCommand reads its counts from the view model, so they are capped here for
            // a cheap preview and restored afterwards. For example, 1000 strips of 170 LEDs
            // preview as 50 strips of 2 LEDs.
            m_viewModel.NbLeds = System.Math.Min (nbLeds, 2);
            m_viewModel.NbStrips = System.Math.Min (nbStrips, 50);

            // Drops the previous preview. ToList takes a snapshot so that deleting does not change
            // the sequence being enumerated.
            m_previewStage.deleteFixtures (m_previewStage.Fixtures.ToList ());
            var add = new AddFixturesCommand (m_previewStage, m_viewModel);
            add.ShowProgress = false;
            add.execute ();

            // Each preview fixture is wrapped in a StripViewModel tied to the preview stage's view
            // model. ToArray creates the wrappers once instead of on every enumeration by the
            // binding.
            stripItemsControl.ItemsSource = m_previewStage.Fixtures.Select (a => new StripViewModel (a, m_previewStageViewModel)
            {
                IsEditable = true
            }).ToArray ();

            // The real counts are restored while the guard is still set, so these notifications do
            // not start another rebuild.
            m_viewModel.NbLeds = nbLeds;
            m_viewModel.NbStrips = nbStrips;

            m_isUpdatingStrips = false;
        }

        private void NewStripDialog_Closing (object? sender, System.ComponentModel.CancelEventArgs a)
        {
            // Without this, the static view model would keep the closed dialog alive and keep
            // rebuilding its preview.
            m_viewModel.PropertyChanged -= M_viewModel_PropertyChanged;

            m_previewStageViewModel.Cleanup ();
            // Disposal goes through the main view's output manager, so MainView must still be set
            // here.
            m_previewStage.Dispose (m_viewModel.MainView.Console.OutputManager);
        }

        void okBtn_Click (object? sender, RoutedEventArgs a)
        {
            // Setting DialogResult tells a ShowDialog caller that the user confirmed; the settings
            // are then read from Result.
            DialogResult = true;
            Close ();
        }

        private void Color_Click (object? sender, RoutedEventArgs a)
        {
            // Opens a modeless picker that starts from the current tag colour, or white if there
            // is none. Removing clears the tag and accepting sets it; both go through the TagColor
            // setter, which also refreshes the preview.
            var picker = new ColorPickerWindow
            {
                CanRemove = true
            };
            picker.Color = Result.TagColor ?? Colors.White;
            picker.Removed += () => Result.TagColor = null;
            picker.Accepted += color => Result.TagColor = color;
            picker.Show ();
        }

        /// <summary>
        /// Returns the same shared static instance as ReusableViewModel.
        /// </summary>
        public ViewModel Result
        {
            get => m_viewModel;
        }
        public static ViewModel ReusableViewModel
        {
            get => m_viewModel;
        }

        /// <summary>
        /// Created once for the process and shared by every NewStripDialog.
        /// </summary>
        private static ViewModel m_viewModel = new ViewModel ();

        public class ViewModel : ObservableObject
        {
            /// <summary>
            /// The defaults are one strip of 170 LEDs.
            /// </summary>
            int m_nbStrips = 1;
            string m_group = "";
            string m_group2 = "";

            int m_nbLeds = 170;

            private System.Nullable<System.Windows.Media.Color> m_tagColor;
            private int m_creationOrderIndex;
            private bool m_stretchToFill;

            private LocalizedEnum<AddFixturesCommand.EShape> m_stripType = AddFixturesCommand.EShape.lines;
            private ELEDType m_LEDType;

            /// <summary>
            /// Holds one colour temperature per white emitter; ensureWhiteEmitterConfig resizes it
            /// when the LED type changes.
            /// </summary>
            private float[] m_whiteEmitterCCTs = Array.Empty<float>();

            /// <summary>
            /// Resets the break and address settings and puts the sACN start universe one past the
            /// output server's universe offset. MainView must be set before this is called.
            /// </summary>
            public void init ()
            {
                DMXBreakUniverseAfter = 0;
                DMXAddressOffset = 1;
                ACNStartUniverse = MainView.Console.OutputManager.ACNOutputServer.OutputUniverseOffset + 1;
            }

            public IMainView MainView { get; set; }

            /// <summary>
            /// Also notifies HasTagColor and TagBrush, because both are derived from this value.
            /// </summary>
            public System.Nullable<System.Windows.Media.Color> TagColor
            {
                get => m_tagColor;
                set
                {
                    m_tagColor = value;
                    OnPropertyChanged (nameof(TagColor));
                    OnPropertyChanged (nameof(HasTagColor));
                    OnPropertyChanged (nameof(TagBrush));
                }
            }

            public bool HasTagColor
            {
                get => m_tagColor != null;
            }

            public SolidColorBrush TagBrush
            {
                // Gives a fully transparent brush when no tag is set; a new brush is created on
                // every read.
                get => new SolidColorBrush (TagColor ?? Color.FromArgb (0, 0, 0, 0));
            }

            /// <summary>
            /// Group and Group2 raise no change notification.
            /// </summary>
            public string Group { get => m_group; set => m_group = value; }

            public string Group2 { get => m_group2; set => m_group2 = value; }

            public int NbStrips
            {
                get => m_nbStrips;
                set
                {
                    m_nbStrips = value;
                    OnPropertyChanged (nameof(NbStrips));
                    OnPropertyChanged (nameof(TooManyStrips));
                }
            }

            public bool TooManyStrips
            {
                get => NbStrips > 1000;
            }

            /// <summary>
            /// The corrected index is split into blocks of four: 0–3 give topLeft, 4–7 topRight,
            /// 8–11 bottomRight, and 12 or more bottomLeft.
            /// </summary>
            public ECreationOrderStart CreationOrderStart
            {
                get
                {
                    if (CorrectedCreationOrderIndex < 4)
                    {
                        return ECreationOrderStart.topLeft;
                    }
                    else if (CorrectedCreationOrderIndex < 8)
                    {
                        return ECreationOrderStart.topRight;
                    }
                    else if (CorrectedCreationOrderIndex < 12)
                    {
                        return ECreationOrderStart.bottomRight;
                    }
                    else
                    {
                        return ECreationOrderStart.bottomLeft;
                    }
                }
            }
            public ECreationOrderDirection CreationOrderDirection
            {
                get
                {
                    // Inside each block of four, the first two slots are horizontal and the last
                    // two are vertical.
                    if (CorrectedCreationOrderIndex % 4 < 2)
                    {
                        return ECreationOrderDirection.horizontal;
                    }
                    else
                    {
                        return ECreationOrderDirection.vertical;
                    }
                }
            }
            public bool CreationOrderSnake
            {
                get
                {
                    // Odd corrected indices mean snake order. For example, raw 7 corrects to 6,
                    // which gives topRight, vertical and no snake.
                    return CorrectedCreationOrderIndex % 2 == 1;
                }
            }

            public bool MultipleStrips { get => NbStrips > 1; }
            /// <summary>
            /// Subtracts one for every five raw slots, so raw 0–4 map to 0–4, 5–9 to 4–8, and 10–14
            /// to 8–12. Raw 4 and 5 therefore both give 4.
            /// </summary>
            private int CorrectedCreationOrderIndex { get => m_creationOrderIndex - (m_creationOrderIndex / 5); }

            /// <summary>
            /// The setter notifies only IsCreationOrderEnabled, not its own name or the derived
            /// order properties.
            /// </summary>
            public int CreationOrderIndex { get => m_creationOrderIndex; set { m_creationOrderIndex = value; OnPropertyChanged (nameof(IsCreationOrderEnabled)); } }
            /// <summary>
            /// Creation order applies to lines and arches, or to any shape made of a single LED.
            /// </summary>
            public bool IsCreationOrderEnabled => StripType == AddFixturesCommand.EShape.lines
                || StripType == AddFixturesCommand.EShape.arches
                || NbLeds == 1;

            public bool StretchToFill
            {
                get => m_stretchToFill;
                set
                {
                    // Returns early when the value is unchanged, so bindings are not notified for
                    // nothing.
                    if (m_stretchToFill == value)// no change
                        return;
                    m_stretchToFill = value;
                    OnPropertyChanged (nameof(StretchToFill));
                }
            }

            /// <summary>
            /// Stretch-to-fill is offered exactly when creation order is not.
            /// </summary>
            public bool IsStretchToFillEnabled => !IsCreationOrderEnabled;

            /// <summary>
            /// Notifies the enable flags and DMXBreakUniverseAfterMax, because all of them depend
            /// on the LED count.
            /// </summary>
            public int NbLeds
            {
                get => m_nbLeds;
                set
                {
                    m_nbLeds = value;
                    OnPropertyChanged (nameof(NbLeds));
                    OnPropertyChanged (nameof(IsCreationOrderEnabled));
                    OnPropertyChanged (nameof(IsStretchToFillEnabled));
                    OnPropertyChanged (nameof(DMXBreakUniverseAfterMax));
                }
            }

            /// <summary>
            /// Integer division of the 512 DMX channels by the channels per LED. For example, 3
            /// channels give 170 and 4 give 128. A result of zero or fewer channels yields 1
            /// instead of dividing by zero.
            /// </summary>
            public int oneUniverseLedCount ()
            {
                int numberOfChannelsPerLed = DMXPatcher.nbChannelsFor (LEDType, BitDepth);
                if (numberOfChannelsPerLed <= 0) { return 1; }
                return 512 / numberOfChannelsPerLed;
            }

            public LocalizedEnum<AddFixturesCommand.EShape> StripType
            {
                get => m_stripType;
                set
                {
                    m_stripType = value;
                    OnPropertyChanged (nameof(StripType));
                    OnPropertyChanged (nameof(IsStretchToFillEnabled));
                    OnPropertyChanged (nameof(IsCreationOrderEnabled));
                }
            }

            /// <summary>
            /// Builds a new localized array on every read, in the display order of the shapes.
            /// </summary>
            public LocalizedEnum<AddFixturesCommand.EShape>[] StripTypes
            {
                get => new AddFixturesCommand.EShape[]
                {
                    AddFixturesCommand.EShape.lines,
                    AddFixturesCommand.EShape.arches,
                    AddFixturesCommand.EShape.circles,
                    AddFixturesCommand.EShape.triangles,
                    AddFixturesCommand.EShape.squares,
                    AddFixturesCommand.EShape.diamonds,
                    AddFixturesCommand.EShape.pentagons,
                    AddFixturesCommand.EShape.hexagons,
                    AddFixturesCommand.EShape.octagons
                }.ToLocalized ();
            }

            public ELEDType LEDType
            {
                get => m_LEDType;
                set
                {
                    m_LEDType = value;
                    // The address offset is reset to the channel count of the new type, so LEDs
                    // never overlap.
                    DMXAddressOffset = MinDMXAddressOffset;
                    OnPropertyChanged (nameof(LEDType));
                    OnPropertyChanged (nameof(IsWhiteEmitterType));
                    OnPropertyChanged (nameof(HasEmitter1));
                    OnPropertyChanged (nameof(HasEmitter2));
                    // The CCT array is resized before the CCT notifications below, so bound fields
                    // read values of the right length.
                    ensureWhiteEmitterConfig ();
                    OnPropertyChanged (nameof(HasEmitter3));
                    OnPropertyChanged (nameof(HasMultipleEmitters));
                    OnPropertyChanged (nameof(WhiteEmitterCCTs));
                    OnPropertyChanged (nameof(WhiteCCT1));
                    OnPropertyChanged (nameof(WhiteCCT2));
                    OnPropertyChanged (nameof(WhiteCCT3));
                    OnPropertyChanged (nameof(WhiteDimBehaviour));
                    OnPropertyChanged (nameof(DMXAddressOffset));
                }
            }

            public bool IsWhiteEmitterType => isMultiEmitterWhite (LEDType);

            public bool HasEmitter1 => whiteEmitterCount (LEDType) >= 1;
            public bool HasEmitter2 => whiteEmitterCount (LEDType) >= 2;
            public bool HasEmitter3 => whiteEmitterCount (LEDType) >= 3;
            public bool HasMultipleEmitters => whiteEmitterCount (LEDType) >= 2;

            public float[] WhiteEmitterCCTs
            {
                get => m_whiteEmitterCCTs;
                // Null is stored as an empty array, so the indexers below never see null.
                set => m_whiteEmitterCCTs = value ?? Array.Empty<float> ();
            }

            public double WhiteCCT1
            {
                get => emitterCct (0);
                set => setEmitterCct (0, value);
            }
            public double WhiteCCT2
            {
                get => emitterCct (1);
                set => setEmitterCct (1, value);
            }
            public double WhiteCCT3
            {
                get => emitterCct (2);
                set => setEmitterCct (2, value);
            }

            private double emitterCct (int index)
            {
                // An emitter the current type does not have reads as 0.
                return index < m_whiteEmitterCCTs.Length ? m_whiteEmitterCCTs[index] : 0;
            }
            private void setEmitterCct (int index, double cct)
            {
                // Writes to a missing emitter are dropped silently. Values are narrowed to float
                // for storage.
                if (index >= m_whiteEmitterCCTs.Length) return;
                m_whiteEmitterCCTs[index] = (float) cct;
            }

            /// <summary>
            /// This property raises no notification of its own; the LEDType setter raises one for
            /// it.
            /// </summary>
            public EWhiteDimBehaviour WhiteDimBehaviour
            {
                get => m_whiteDim;
                set => m_whiteDim = value;
            }
            public static EWhiteDimBehaviour[] WhiteDimBehaviours => new EWhiteDimBehaviour[]
            {
                EWhiteDimBehaviour.constantColour,
                EWhiteDimBehaviour.dimToWarm
            };

            private void ensureWhiteEmitterConfig ()
            {
                // The defaults are replaced only when the emitter count changes, so custom CCTs
                // survive a switch between types with the same count.
                if (m_whiteEmitterCCTs.Length != whiteEmitterCount (LEDType))
                {
                    m_whiteEmitterCCTs = defaultWhiteEmitterCCTs (LEDType);
                }
            }

            private EWhiteDimBehaviour m_whiteDim;

            public static ELEDType[] LEDTypes
            {
                get => StripViewModel.LEDTypes;
            }

            public EBitDepth BitDepth
            {
                get => m_bitDepth;
                set
                {
                    // An unchanged depth returns early; otherwise the address offset is reset,
                    // just as for an LED type change.
                    if (m_bitDepth == value)
                        return;

                    m_bitDepth = value;
                    DMXAddressOffset = MinDMXAddressOffset;
                    OnPropertyChanged (nameof(BitDepth));
                    OnPropertyChanged (nameof(DMXStartAddress));
                    OnPropertyChanged (nameof(DMXAddressOffset));
                }
            }
            private EBitDepth m_bitDepth = EBitDepth.Bit8;
            public static EBitDepth[] BitDepths
            {
                get => StripViewModel.BitDepths;
            }

            /// <summary>
            /// Notifies the universe bounds and hex display flag, because they depend on the
            /// protocol.
            /// </summary>
            public EDMXUniverseType DMXUniverseType
            {
                get => m_DMXUniverseType;
                set
                {
                    m_DMXUniverseType = value;
                    OnPropertyChanged (nameof(DMXUniverseType));
                    OnPropertyChanged (nameof(MinStartUniverse));
                    OnPropertyChanged (nameof(MaxStartUniverse));
                    OnPropertyChanged (nameof(UniverseHexDisplay));
                }
            }
            private EDMXUniverseType m_DMXUniverseType;
            public static EDMXUniverseType[] DMXUniverseTypes
            {
                get => StripViewModel.DMXUniverseTypes;
            }

            int m_sacnStartUniverse = 1;
            /// <summary>
            /// ACNStartUniverse raises no notification, although MinStartUniverse is derived from
            /// it.
            /// </summary>
            public int ACNStartUniverse { get => m_sacnStartUniverse; set => m_sacnStartUniverse = value; }
            public int MinStartUniverse
            {
                get => ViewConstants.firstDisplayUniverseNumberOf (DMXUniverseType, ACNStartUniverse);
            }
            public int MaxStartUniverse
            {
                // Allows 32768 universes above the minimum.
                get => MinStartUniverse + 32768 - 1; // Art-Net can go into subnets
            }
            public bool UniverseHexDisplay
            {
                get => DMXUniverseType == EDMXUniverseType.ArtNet && MainView.DisplayArtnetHexadecimal;
            }

            int m_dmxStartUniverse;
            public int DMXStartUniverse
            {
                // The stored value is clamped only when read, so a value left out of range by a
                // protocol change can come back into range later.
                get => (int) Constants.restrainValue (m_dmxStartUniverse, MinStartUniverse, MaxStartUniverse);
                set
                {
                    m_dmxStartUniverse = value;
                    OnPropertyChanged (nameof(DMXStartUniverse));
                }
            }

            int m_dmxStartAddress;
            /// <summary>
            /// Stored zero-based but shown one-based: entering 1 stores 0.
            /// </summary>
            public int DMXStartAddress { get => m_dmxStartAddress + 1; set => m_dmxStartAddress = value - 1; }

            /// <summary>
            /// This property has no notification of its own; the LEDType and BitDepth setters raise
            /// it after resetting it.
            /// </summary>
            public int DMXAddressOffset { get; set; } = 1;
            // The number of address need for one LED
            public int MinDMXAddressOffset
            {
                get => nbChannelsFor (LEDType, BitDepth);
            }

            int m_DMXBreakUniverseAfter = 0;
            public int DMXBreakUniverseAfter { get => m_DMXBreakUniverseAfter; set => m_DMXBreakUniverseAfter = value; }
            public int DMXBreakUniverseAfterMax
            {
                get
                {
                    // In LED mode the break cannot exceed the LEDs per strip; in strip mode, 99999
                    // serves as the cap.
                    return DMXBreakUniverseMode == EDMXBreakUniverseMode.LEDs ?
                           NbLeds : 99999; // unlimited
                }
            }

            LocalizedEnum<EDMXBreakUniverseMode> m_DMXBreakUniverseMode = EDMXBreakUniverseMode.strips;
            /// <summary>
            /// Also notifies DMXBreakUniverseAfterMax, because its cap depends on the mode.
            /// </summary>
            public LocalizedEnum<EDMXBreakUniverseMode> DMXBreakUniverseMode { get => m_DMXBreakUniverseMode; set { m_DMXBreakUniverseMode = value; OnPropertyChanged (nameof(DMXBreakUniverseMode)); OnPropertyChanged (nameof(DMXBreakUniverseAfterMax)); } }
            public static LocalizedEnum<EDMXBreakUniverseMode>[] DMXBreakUniverseModes => new EDMXBreakUniverseMode[] { EDMXBreakUniverseMode.strips, EDMXBreakUniverseMode.LEDs }.ToLocalized ();

            public enum EDMXBreakUniverseMode
            {
                strips,
                LEDs
            }

            public enum ECreationOrderStart
            {
                topLeft,
                topRight,
                bottomRight,
                bottomLeft
            }

            public enum ECreationOrderDirection
            {
                horizontal,
                vertical
            }
        }
    }
}
