/*
 * Hosts a 3D view of a set of stages and routes its toolbar buttons to operations on the view
 * model taken from DataContext: choosing which stages belong to the 3D scene, adding projections,
 * renaming, resizing, deleting the scene and converting it to voxels. Camera commands are
 * forwarded to stage3DControl. Selection in the Z-sorted stage list is mirrored onto the matching
 * Stage3DIndividualView. Changes to the model's stage collection are bracketed by
 * beginStagesOperations and endStagesOperations, with the end call in a finally block so it runs
 * even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using ELM.Model;
using static ELM.Model.Stage;
using ELM.Model.ThreeD;
using ELM.Model.Voxel;
using ELM.ViewModel.Stage;

namespace ELM.View.Stage
{
    /// <summary>
    /// Interaction logic for Stage3DView.xaml
    /// </summary>
    public partial class Stage3DView : UserControl
    {
        /// <summary>
        /// Remembers the stage selected last time so its individual view can be deselected when the
        /// selection moves.
        /// </summary>
        private StageWithZViewModel m_selectedStage;

        public Stage3DView()
        {
            InitializeComponent();
            addStageBtn.Click += AddStageBtn_Click;
            addStageInstructionBtn.Click += AddStageInstructionBtn_Click;
            monitorBtn.Click += MonitorBtn_Click;
            projectionBtn.Click += ProjectionBtn_Click;
            reverseOrderBtn.Click += ReverseOrderBtn_Click;
            renameBtn.Click += RenameBtn_Click;
            resizeBtn.Click += ResizeBtn_Click;
            deleteBtn.Click += DeleteBtn_Click;
            convertToVoxelBtn.Click += ConvertToVoxelBtn_Click;
            
            // Sorts the list by each item's Z property ascending, so the list order follows depth
            // rather than insertion order.
            stageList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Z", System.ComponentModel.ListSortDirection.Ascending));

            stageList.SelectionChanged += StageList_SelectionChanged;
        }

        public void gotoHome()
        {
            stage3DControl.gotoHome();
        }
        
        public void zoomIn()
        {
            // zoomIn and zoomOut apply the same 0.3 force with opposite signs, so one call of each
            // cancels out.
            stage3DControl.Viewport.CameraController.AddZoomForce(-0.3);
        }

        public void zoomOut()
        {
            stage3DControl.Viewport.CameraController.AddZoomForce(0.3);
        }

        public void gotoFront()
        {
            stage3DControl.gotoFront();
        }

        public void gotoTop()
        {
            stage3DControl.gotoTop();
        }

        public void gotoSide()
        {
            stage3DControl.gotoSide();
        }

        private void ReverseOrderBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.reverseStages();
        }

        /// <summary>
        /// Clears IsSelected on the previously selected stage's view before marking the new one. If
        /// the new selection is not a StageWithZViewModel, m_selectedStage becomes null and no view
        /// stays selected.
        /// </summary>
        private void StageList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (m_selectedStage != null)
            {
                Stage3DIndividualView? view = ViewModel?.findViewForViewModel(m_selectedStage);
                if (view != null)
                {
                    view.IsSelected = false;
                }
            }

            m_selectedStage = stageList.SelectedItem as StageWithZViewModel;
            if (m_selectedStage != null)
            {
                Stage3DIndividualView view = ViewModel.findViewForViewModel(m_selectedStage);
                if (view != null)
                {
                    view.IsSelected = true;
                }
            }
        }

        private void MonitorBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.openMonitor();
        }

        private void ProjectionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu, and the four Projection*_Click handlers below pick
            // the projection kind.
            projectionBtn.ContextMenu!.IsOpen = true;
        }

        private void ProjectionFrontBtn_Click(object sender, RoutedEventArgs e)
        {
            addProjection(Stage3DProjection.EProjection.front);
        }

        private void ProjectionSlicesBtn_Click(object sender, RoutedEventArgs e)
        {
            addProjection(Stage3DProjection.EProjection.slices);
        }

        private void ProjectionSideBtn_Click(object sender, RoutedEventArgs e)
        {
            addProjection(Stage3DProjection.EProjection.side);
        }

        private void ProjectionTopBtn_Click(object sender, RoutedEventArgs e)
        {
            addProjection(Stage3DProjection.EProjection.top);
        }

        /// <summary>
        /// The view model creates the projection and its Name is reported as info. Any exception is
        /// reported through the error handler instead of propagating out of the click.
        /// </summary>
        private void addProjection(Stage3DProjection.EProjection projection)
        {
            try
            {
                Stage3DProjection stage3DProjection = ViewModel.addProjection(projection);
                ViewModel.MainView.EventHandler.onInfo(Localizer.T("ckdlYXRl", "5oiQ5Yqf5Yib5bu657uf6K6h5Zu-6KGo77yeTmFtZT17MH3jgII=", stage3DProjection.Name), "");
            }
            catch (Exception ex)
            {
                ViewModel.MainView.EventHandler.onError(Localizer.errorTitle("K2lR6RMf", "KTYPZWUh"), ex);
            }
        }
        
        private void AddStageInstructionBtn_Click(object sender, RoutedEventArgs e)
        {
            // The instruction button runs exactly the same flow as the add button.
            AddStageBtn_Click(sender, e);
        }

        /// <summary>
        /// The dialog lists every stage that can be added, with those already in the scene
        /// pre-checked, and its result is treated as the complete wanted set. Stages in the scene
        /// but unchecked are removed, and checked stages not yet in the scene are added.
        /// </summary>
        private void AddStageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<StageViewModel> stagesThatCanBeAdded = ViewModel.stagesThatCanBeAdded();
                List<ImportStagesWindow.StageImportViewModel> viewModels = stagesThatCanBeAdded.Select(s => new ImportStagesWindow.StageImportViewModel
                {
                    Id = s.Model.ID,
                    Name = s.Name,
                    IsSelected = ViewModel.Stages.Any(m => m.Model.Stage == s.Model)
                }).ToList();

                // With no candidate stages, no dialog is shown.
                if (viewModels.Count == 0)
                {
                    ViewModel?.MainView.EventHandler.onInfo(Localizer.T("K8w/dnsE", "54Gh5ZWG5p2/5Yaz44CA"), "");
                    return;
                }

                var window = new ImportStagesWindow(viewModels);
                if (!ViewModel.MainView.StagesViewModel.showDialog(window))
                    return;

                var selectedIds = window.SelectedIds;
                // An empty selection returns before any removal, so unchecking everything leaves
                // the scene unchanged rather than emptying it.
                if (!selectedIds.Any())
                {
                    ViewModel?.MainView.EventHandler.onInfo(Localizer.T("EQ5Yuh3pIg", "5re75Yqg54Gh5Lmm"), "");
                    return;
                }

                // Maps the returned IDs back to the candidate stage view models.
                var selectedStages = stagesThatCanBeAdded.Where(s => selectedIds.Contains(s.Model.ID)).ToList();

                var removeStages = ViewModel.Stages
                    .Where(m => !selectedStages.Any(s => m.Model.Stage == s.Model))
                    .ToList();
                
                var addStages = selectedStages.Where(selected =>
                    !ViewModel.Stages.Any(m => m.Model.Stage == selected.Model)).ToList();

                ViewModel.Model.beginStagesOperations();
                    
                try
                {
                    if (removeStages.Any())
                    {
                        ViewModel.Model.removeStages(removeStages.Select(o => o.Model).ToList());
                    }

                    if (addStages.Any())
                    {
                        // Removal runs first, so maxStageZ reflects only the remaining stages. The
                        // new stages are spread evenly from there, and the last one always lands
                        // on Depth - 1. For example, with Depth 10, max Z 3 and two new stages,
                        // spacing is (10 - 3 - 1) / 2 = 3; stages already exist, so the offset
                        // moves to 6 and the new Z values are 6 and 9.
                        double zoffset = ViewModel.Model.maxStageZ();
                        double spacing = (ViewModel.Depth - zoffset - 1) / addStages.Count;
                        // The one-step shift stops the first new stage from sharing Z with the
                        // current topmost stage when the scene is not empty.
                        if (ViewModel.Model.Stages.Any())
                        {
                            zoffset += spacing;
                        }
                        ViewModel.Model.addStages(addStages.Select((a, i) => new StageWithZ(a.Model) { Z= zoffset + i * spacing }).ToList());
                    }
                }
                finally
                {
                    ViewModel.Model.endStagesOperations(true);
                }
            }
            catch (Exception ex)
            {
                ViewModel?.MainView.EventHandler.onError(Localizer.errorTitle("KL6E740M", "5ra24Mzl61Kt8N+s9EQY8W+i"), ex);
            }
        }

        /// <summary>
        /// Asks for confirmation, deletes the whole 3D scene, and then deletes any stage that was
        /// in it and no longer appears in any remaining 3D scene's Stages, compared with default
        /// equality.
        /// </summary>
        private async Task askAndDeleteStage3D()
        {
            if (await ViewModel.MainView.showConfirmMessage(Localizer.T("7QRk3Ee5", "56Gu5a6a6KaB56e76Zmk5Y+M55uI57uT77yf"), Localizer.T("b2fXUc/m", "5Y+M55uI57uT5piv5YyF5ZCr5oKo5omA5pyJ5bGC55qE5pWw5o2u77yM5Y+v5Lul5bCG5b2T5YmN5Y+M55uI57uT5Y2356e75Yiw5YWo6YOo6YGu572p5Zy65pmv5Lit77yB"), Localizer.T("7YnXBwpW", "56Gu6K6k"), Localizer.T("JEjGnkV8", "5Y+W5raI")))
            {
                var mainView = ViewModel.MainView;
                try
                {
                    var hadMultipleStages = ViewModel.Stages.Any();
                    // The snapshot is taken before deleteStage3D so it still holds the scene's
                    // stages once the scene is gone.
                    var beforeDelete = ViewModel.Stages.ToList();
                    mainView.StagesViewModel.Model.deleteStage3D(ViewModel.Model);
                        
                    if (hadMultipleStages)
                    {
                        var afterDelete = mainView.StagesViewModel.Stage3Ds.SelectMany(a => a.Stages).ToList();
                        var toBeRemoved = beforeDelete.Except(afterDelete).ToList();
                        if (toBeRemoved.Any())
                        {
                            mainView.StagesViewModel.deleteStages(toBeRemoved.Select(a => a.StageViewModel).ToList());
                        }
                    }
                }
                catch (Exception ex)
                {
                    mainView.EventHandler.onError(Localizer.errorTitle("BgScSDes", "5Yig6Zmk5LiJ57u05ZCv5Yqo5Y+Y5o2i5Zmo5pe25Ye66ZSZ"), ex);
                }
            }
        }

        private void RenameBtn_Click(object sender, RoutedEventArgs e)
        {
            // The new name is limited to 50 characters and pre-filled with the current one.
            // Cancelling the dialog leaves the name unchanged.
            var dialog = new RenameGridWindow();
            dialog.setMaxTextLenght(50);
            dialog.Text = ViewModel.Name;
            dialog.Title = Localizer.T("snycuskC", "6K+36L6T5YWl5paw5bC655Sf");
            if (!ViewModel.MainView.StagesViewModel.showDialog(dialog))
                return;

            try
            {
                ViewModel.rename(dialog.Text);
            }
            catch (Exception ex)
            {
                ViewModel.MainView.EventHandler.onError(Localizer.errorTitle("54uF6S97", "6YmJ5DL57SUV1UzP64jK3uCa2AQi"), ex);
            }
        }

        /// <summary>
        /// Resizes every stage in the scene and can change the scene depth. Nothing happens when
        /// the scene has no stages.
        /// </summary>
        private void ResizeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ViewModel.Stages.Count == 0)
                    return;

                // The original sizes are truncated to int and later used to tell which stages
                // match the scene bounds.
                var originalWidth = (int)(ViewModel.Model.Bounds.Size.X);
                var originalHeight = (int)(ViewModel.Model.Bounds.Size.Y);
                var originalDepth = (int)(ViewModel.Model.Depth);
                
                var window = new ResizeGridWindow
                {
                    BorderThickness = new Thickness(1),
                    Title = Localizer.T("Ume:6zJw", "6LCD5pW0M0Q55Zy65pmv77yI5aSa5Liq5Zy65pmv77yJ"),
                    GridWidth = originalWidth,
                    GridHeight = originalHeight,
                    GridDepth = originalDepth,
                    ShowDepth = true
                };

                if (!ViewModel.MainView.StagesViewModel.showDialog(window))
                    return;

                // The dialog results and the view model are copied into locals so the action below
                // reads neither the window nor DataContext while it runs.
                int stageWidth = window.GridWidth;
                int depth = window.GridDepth;
                int stageHeight = window.GridHeight;
                LocalizedEnum<EScaleMode> scaleMode = window.ScaleMode;
                Stages3DViewModel viewModel = ViewModel;

                
                Action<WorkProgress> action = progress =>
                {
                    try
                    {
                        viewModel.Model.beginStagesOperations();
                        
                        viewModel.Model.Depth = depth;
                        var count = 0;
                        var total = viewModel.Stages.Count;

                        // Iterates over a copy of the list, so changes made during resizing do not
                        // disturb the loop.
                        foreach (var s  in viewModel.Stages.ToList())
                        {
                            // An early return still reaches the finally block, so
                            // endStagesOperations runs either way.
                            if (progress.IsCancelled)
                                return;
                            
                            progress.SubTitle = s.Model.Name + "5oiW6aG16Z2i";
                            // The percentage is taken before count is incremented, so with 4
                            // stages it reads 0, 25, 50 and 75.
                            progress.Percent = (int)(count / (double)total * 100);

                            int width = stageWidth;
                            int height = stageHeight;

                            // Stages the size of the original bounds take the new size exactly,
                            // while others keep their proportion. For example, with bounds
                            // changing from 100x80 to 200x160, a 50x40 stage becomes 100x80, is
                            // then passed through restrainSize with 50000, and is kept at least 2
                            // in each dimension.
                            if (s.Width != originalWidth || s.Height != originalHeight)
                            {
                                width = (int)((s.Width / (double)originalWidth) * stageWidth);
                                height = (int)((s.Height / (double)originalHeight) * stageHeight);
                                
                                ELM.Model.Constants.restrainSize(ref width, ref height, 50000);
                                width = Math.Max(2, width);
                                height = Math.Max(2, height);
                            }
                            
                            if (depth != originalDepth)
                            {
                                // Z is scaled so the last depth slot maps to the new last slot.
                                // For example, going from depth 11 to 21 gives a ratio of 20 / 10
                                // = 2, so Z 5 becomes 10 and Z 10 becomes 20.
                                var ratio = (depth - 1) / (double)(originalDepth - 1);
                                s.Z = s.Z * ratio;
                            }
                            
                            viewModel.MainView.StagesViewModel.resizeStage(s.StageViewModel, width, height, scaleMode);
                            
                            count++;
                        }
                    }
                    finally
                    {
                        // Runs on every exit path, which closes the stage operations bracket
                        // opened above.
                        progress.SubTitle = "57uT5p2f";
                        viewModel.Model.endStagesOperations(true);
                    }
                };
                
                // The action runs with a WorkProgress that has CanCancel set to false.
                ViewConstants.executeNowOrInThread(
                    true,
                    action,
                    new WorkProgress{CanCancel = false});
                
                // Refits the camera to the resized scene.
                stage3DControl.zoomFull();
            }
            catch (Exception ex)
            {
                ViewModel.MainView.EventHandler.onError(Localizer.errorTitle("fUh4KwFS", "6LCD5pW05aSn5bCP5aSx6LSl"), ex);
            }
        }
        
        /// <summary>
        /// The async handler awaits the delete flow, which reports its own deletion errors through
        /// the error handler.
        /// </summary>
        private async void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            await askAndDeleteStage3D();
        }
        
        private void ConvertToVoxelBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result means nothing was converted: an info message is shown and no
                // window opens.
                VoxelStage? vs = ViewModel.convertToVoxel();
                if (vs == null)
                {
                    ViewModel.MainView.EventHandler.onInfo(Localizer.T("sZ6Xe+eG", "RGFzaGJvYXJk5Yir5YW057uE5Lu25rKh5pyJ6KKr5oyJ5LiL"), "");
                    return;
                }
                else
                {
                    // The voxel monitor opens modelessly, owned by the window that contains this
                    // control, so it stays tied to that window.
                    var mainWindow = Window.GetWindow(this);
                    Window wnd = new VoxelMonitorWindow(new VoxelStageViewModel(vs, ViewModel.MainView.Console), ViewModel.MainView.Console);
                    wnd.Owner = mainWindow;
                    wnd.Show();
                }

                // Reached only after a successful conversion, and reports the new voxel stage's
                // Name.
                ViewModel.MainView.EventHandler.onInfo(Localizer.T("3MoXMhLc", "5oiQ5Yqf5pi+56S65L2T57Sg"), Localizer.T("6eaw0GDX", "55S75biD55qEM0TlnLrmma/lt7Lnu4/ovazmjaLkuLrkvZPntKDvvIzlubblnKjlkb3ku6TooYzkuK3pgJrov4c6IHswfQ==", vs.Name));
            }
            catch (Exception ex)
            {
                ViewModel.MainView.EventHandler.onError(Localizer.errorTitle("3MoXMoHc", "6L2s5o2i5Li66ZuV6KKL5aSx6LSl"), ex);
            }
        }

        /// <summary>
        /// Null whenever DataContext is not a Stages3DViewModel.
        /// </summary>
        private Stages3DViewModel? ViewModel => DataContext as Stages3DViewModel;
    }
}
