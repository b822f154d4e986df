/*
 * Shows a dialog that previews a cube of stacked stage layers in a 3D control and keeps the chosen
 * settings, which the caller reads back through Result after OK. The nested ViewModel drives a
 * shared strip-settings view model: the X and Y counts feed its LED and strip counts, and its
 * layout changes rebuild the fixtures on every layer. Changing the layer count, stage width or
 * stage height rebuilds all layers, then renames them, spaces them in depth and refills their
 * strips. Closing the window, by OK or otherwise, runs Cleanup, which unsubscribes from the strip
 * settings and disposes the preview layers.
 */
using ELM.Command.Stage;
using ELM.Model;
using ELM.Model.ThreeD;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using ELM.ViewModel.Stage;
using System.Windows.Controls;
using MahApps.Metro.Controls;
namespace ELM.View.Stage;

public partial class NewCubeDialog : MetroWindow
    {
        /// <summary>
        /// Static, so every dialog instance shares one view model; each constructor replaces it,
        /// and the closing handler and Result use whichever was set last.
        /// </summary>
        private static ViewModel m_viewModel;

        public NewCubeDialog(IMainView mainView)
        {
            InitializeComponent();
            
            m_viewModel = new ViewModel(mainView);
            DataContext = m_viewModel;
            
            stage3DControl.ZoomExtentsOnStageSpacingChange = true;
            stage3DControl.ShowBoundingBox = false;
            
            reverseLayersBtn.Click += ReverseLayersBtn_Click;
            okBtn.Click += okBtn_Click;

            // Use the Dispatcher to select text after the window is loaded
            Dispatcher.BeginInvoke(() =>
            {
                stageNameBox.Focus();
                stageNameBox.SelectAll(); // Select the text
            });
            
            stageNameBox.TextChanged += StageNameBox_TextChanged;
            Closing += NewCubeDialog_Closing;
        }

        /// <summary>
        /// Checks the trimmed name on each edit. An empty name, or one matching an existing 3D
        /// stage while ignoring case (such as "cube" against "Cube"), disables OK and shows the
        /// matching error. The uniqueness test is skipped for an empty name, so only one error
        /// shows at a time.
        /// </summary>
        private void StageNameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs a)
        {
            string newName = stageNameBox.Text.Trim();
            bool triggerEmptyError = newName.Length == 0;
            bool triggerUniqueError = !triggerEmptyError && m_viewModel.MainView.StagesViewModel.Stage3Ds.Any(a => string.Equals(a.Name, newName, StringComparison.OrdinalIgnoreCase));
            okBtn.IsEnabled = !triggerEmptyError && !triggerUniqueError;
            emptyNameError.Visibility = triggerEmptyError ? Visibility.Visible : Visibility.Collapsed;
            uniqueNameError.Visibility = triggerUniqueError ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ReverseLayersBtn_Click(object sender, RoutedEventArgs a)
        {
            m_viewModel.IsLayersReversed = !m_viewModel.IsLayersReversed;
        }

        /// <summary>
        /// Runs on every close, including the one after OK, so the preview layers are removed and
        /// disposed however the dialog ends.
        /// </summary>
        private void NewCubeDialog_Closing(object sender, CancelEventArgs a)
        {
            m_viewModel.Cleanup();
        }
        
        private void okBtn_Click(object sender, RoutedEventArgs a)
        {
            DialogResult = true;
            Close();
        }
        
        public ViewModel Result => m_viewModel;
        
        
        /// <summary>
        /// Holds the cube dimensions and owns the preview: a Stage3D with one layer per CountZ,
        /// whose fixtures are built from the shared strip settings.
        /// </summary>
        public class ViewModel : ObservableObject
        {
            private bool m_isUpdatingStrips;
            private bool m_isLayersReversed;

            public ViewModel(IMainView view)
            {
                this.MainView = view;

                // The strip settings come from a static shared view model that outlives this
                // dialog, which is why Cleanup must remove the PropertyChanged handler added
                // below.
                m_newStripViewModel = NewStripDialog.ReusableViewModel;
                m_newStripViewModel.MainView = view;
                m_newStripViewModel.init();
                // Cleared after init, so the preview fixtures carry no group or tag color from the
                // shared settings.
                m_newStripViewModel.Group = string.Empty;
                m_newStripViewModel.Group2 = string.Empty;
                m_newStripViewModel.TagColor = null;
                m_countX = m_newStripViewModel.NbLeds;
                // Height is raised to at least 3 strips and written back to the strip settings as
                // well; with NbStrips 1, both become 3. The cube starts with 3 layers.
                m_countY = m_newStripViewModel.NbStrips = Math.Max(3, m_newStripViewModel.NbStrips);
                m_countZ = 3;
                
                m_newStripViewModel.PropertyChanged += M_newStripViewModel_PropertyChanged;
                
                                    // Create the model setting the default Properties
                    m_stage = new Stage3D(view.Console);
                    m_stageViewModel = new Stages3DViewModel(m_stage, view.StagesViewModel, view);
                // Starts from the default "Cube" and takes a unique variant when a 3D stage
                // already uses that name, so the initial name needs no check from the name box.
                m_name = ViewConstants.findUniqueItemNameIfDuplicated(this.Name, view.StagesViewModel.Stage3Ds.Select(a=>a.Name), out int _);
                    // Called only after the stage and its view model exist, since updateStages
                    // uses both.
                    updateStages();
                }

            public IMainView MainView { get; }
            
            private NewStripDialog.ViewModel m_newStripViewModel;
            private Stage3D m_stage;
            private Stages3DViewModel m_stageViewModel;
            public Stages3DViewModel Stage3D => m_stageViewModel;
            
            /// <summary>
            /// Unsubscribes first, so the shared strip settings stop calling back into this object.
            /// Then it tears down the layers the same way updateStages does before rebuilding.
            /// </summary>
            public void Cleanup()
            {
                m_newStripViewModel.PropertyChanged -= M_newStripViewModel_PropertyChanged;
                
                m_stage.removeStages(m_stage.Stages.ToList());
                m_layerViewModels.ForEach(a=>a.Cleanup());
                m_layers.ForEach(a=>a.Stage.Dispose(MainView.Console.OutputManager)); //Cleanup the stage as it is not used in the end
                m_layerViewModels.Clear();
                m_layers.Clear();
            }

            /// <summary>
            /// Only properties that change the strip layout rebuild the preview; all other property
            /// changes are ignored.
            /// </summary>
            private void M_newStripViewModel_PropertyChanged(object sender, PropertyChangedEventArgs a)
            {
                if (a.PropertyName == nameof(NewStripDialog.ViewModel.NbLeds) ||
                    a.PropertyName == nameof(NewStripDialog.ViewModel.NbStrips) ||
                    a.PropertyName == nameof(NewStripDialog.ViewModel.CreationOrderDirection) ||
                    a.PropertyName == nameof(NewStripDialog.ViewModel.CreationOrderStart) ||
                    a.PropertyName == nameof(NewStripDialog.ViewModel.CreationOrderSnake) ||
                    a.PropertyName == nameof(NewStripDialog.ViewModel.CreationOrderIndex))
                {
                    updateStrips();   
                }
            }

            public NewStripDialog.ViewModel NewStripViewModel => m_newStripViewModel;
            
            
            private string m_name = "Cube";
            public string Name
            {
                get => m_name;
                set
                {
                    if (m_name == value) return;
                    m_name = value;
                    // Layer names follow the cube name, so they are refreshed on every rename.
                    updateStageNames();
                }
            }
            
            private int m_countX = 170;
            private int m_countY = 16;
            private int m_countZ = 1;
            private int m_stageWidth = 300;
            private int m_stageHeight = 300;
            public int CountX
            {
                get => m_countX;
                set
                {
                    if (m_countX == value) return;
                    // The preview caps LEDs at 2 per strip, so only a count of 1 looks different.
                    // Going from 5 to 10 leaves the preview unchanged, while 1 to 2 or 2 to 1
                    // changes it, and only these cases force a rebuild here.
                    bool updateStrips = m_countX == 1 || value == 1;
                    m_countX = value;
                    m_newStripViewModel.NbLeds = value;
                    if (updateStrips) this.updateStrips();
                }
            }
            
            public int CountY
            {
                get => m_countY;
                set
                {
                    if (m_countY == value) return;
                    m_countY = value;
                    m_newStripViewModel.NbStrips = value;
                    // Strips are capped at 100 in the preview, so any change up to that limit
                    // alters the layout and always rebuilds.
                    updateStrips();
                }
            }
            
            public int CountZ
            {
                get => m_countZ;
                set
                {
                    if (m_countZ == value) return;
                    m_countZ = value;
                    updateStages();
                }
            }

            /// <summary>
            /// Rebuilds from scratch: old layers are detached from the 3D stage, their view models
            /// cleaned up and their stages disposed, before CountZ new layers are made.
            /// </summary>
            private void updateStages()
            {
                m_stage.removeStages(m_stage.Stages.ToList());
                m_layerViewModels.ForEach(a=>a.Cleanup());
                m_layers.ForEach(a=>a.Stage.Dispose(MainView.Console.OutputManager)); //Cleanup the stage as it is not used in the end
                m_layerViewModels.Clear();
                m_layers.Clear();
                // Keep the stage (shown in 3D view) the same size
                ViewConstants.computeSizeToFitIn(StageWidth / (double)StageHeight, 300, 300, out double width, out double height);
                for (int i = 0; i < m_countZ; i++)
                {
                    ELM.Model.Stage stage = new ELM.Model.Stage((int)width, (int)height);
                    m_layers.Add(new StageWithZ(stage));
                }

                foreach (StageWithZ s in m_layers)
                {
                    m_layerViewModels.Add(new StageWithZViewModel(s, new StageViewModel(s.Stage, MainView)));
                }
                
                // The 3D view model gets the new layer view models before the layers join the
                // stage, then naming, depth, spacing and strips are applied in that order.
                m_stageViewModel.setInternalStageViewModels(m_layerViewModels);
                
                m_stage.addStages(m_layers);
                updateStageNames();
                updateStageDepth();
                m_stage.positionStagesAtEquidistantZ();
                updateStrips();
            }

            private void updateStageNames()
            {
                int i = 1;
                foreach (StageWithZViewModel layer in m_layerViewModels)
                {
                    layer.StageViewModel.Name = $"{m_name} {i} (NoC)";
                    i++;
                }
            }

            public int StageWidth
            {
                get => m_stageWidth;
                set
                {
                    if (m_stageWidth == value) return;
                    m_stageWidth = value;
                    updateStages();
                }
            }
            
            public int StageHeight
            {
                get => m_stageHeight;
                set
                {
                    if (m_stageHeight == value) return;
                    m_stageHeight = value;
                    updateStages();
                }
            }
            
            private List<StageWithZ> m_layers = new List<StageWithZ>();
            private List<StageWithZViewModel> m_layerViewModels = new List<StageWithZViewModel>();
        
            private int m_depth = 300;

            public int Depth
            {
                get => m_depth;
                set
                {
                    // No equality check, so setting the same value still recomputes depth and
                    // spacing.
                    m_depth = value;
                    updateStageDepth();
                }
            }

            private void updateStageDepth()
            {
                // Depth is scaled from real units to preview units. If the preview layer is 300
                // wide and StageWidth is 600, a Depth of 300 gives 300 / 600 * 300 = 150, and the
                // result never drops below 1. This reads the first layer, so at least one layer
                // must exist.
                m_stage.Depth = Math.Max(1, m_stage.Stages.First().Width / (double)StageWidth * Depth);
                m_stage.positionStagesAtEquidistantZ();
            }

            private void updateStrips()
            {
                // Guard against re-entry: changing NbLeds or NbStrips below raises the change
                // handler, which would call this method again mid-rebuild.
                if(m_isUpdatingStrips) return;
                m_isUpdatingStrips = true;
                
                int nbLedDesired = m_newStripViewModel.NbLeds;
                // The preview builds a reduced fixture set. With 170 LEDs and 16 strips, each
                // layer gets strips of 2 LEDs, and at most 100 strips.
                m_newStripViewModel.NbLeds = Math.Min(nbLedDesired, 2); // To not break very slow PCs with too much leds
                int nbStripsDesired = m_newStripViewModel.NbStrips;
                m_newStripViewModel.NbStrips = Math.Min(100, m_newStripViewModel.NbStrips); // To not break very slow PCs with too much leds

                foreach (StageWithZ layer in m_layers)
                {
                    layer.Stage.deleteFixtures(layer.Stage.Fixtures.ToList());
                    // Every layer is emptied and refilled with the same strip layout, without a
                    // progress display.
                    new AddFixturesCommand(layer.Stage, m_newStripViewModel) { ShowProgress = false }.execute();
                }
                
                // Restores the user's real counts. The guard is still set, so the change events
                // this raises do not trigger another rebuild.
                m_newStripViewModel.NbLeds = nbLedDesired;
                m_newStripViewModel.NbStrips = nbStripsDesired;
                
                m_isUpdatingStrips = false;
            }

            public bool IsLayersReversed
            {
                get => m_isLayersReversed;
                set
                {
                    if (m_isLayersReversed == value) return;
                    m_isLayersReversed = value;
                    // Only flips the layer order in the 3D view model; the layers themselves are
                    // not rebuilt.
                    m_stageViewModel.reverseStages();
                }
            }

            /// <summary>
            /// Returns the same object as Stage3D.
            /// </summary>
            public Stages3DViewModel Stage3DViewModel => m_stageViewModel;
        }
    }
