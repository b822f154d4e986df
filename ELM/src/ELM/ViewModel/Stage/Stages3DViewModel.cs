/*
 * Presents a Stage3D model as a stack of flat 3D quads for a WPF viewport. It keeps two parallel
 * collections: stage view models and the Viewport2DVisual3D quads that host a
 * Stage3DIndividualView for each. Model events for stages added, removed or moved, axis, bounds
 * and name changes are handled through UiDispatch. There, both collections are updated together,
 * each quad's transform is recomputed with transformFor, the stages are reordered by Z, and the
 * view model's own events and property notifications are raised. Editing calls return early
 * because IsLegacyDeprecated is constant true, while convertToVoxel still runs. Cleanup detaches
 * the model handlers and closes any open monitor window.
 */
using ELM.Model;
using ELM.Model.Threading;
using ELM.Model.ThreeD;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ELM.View;
using System.Windows.Controls;
using ELM.View.Stage;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Voxel;


namespace ELM.ViewModel.Stage
{
   public partial class Stages3DViewModel : ObservableObject
   {
      
      /// <summary>
      /// Cache used by findStageViewModel, so a given StageWithZ resolves to the same view model
      /// instance on every lookup; setInternalStageViewModels replaces it with a copy of the passed
      /// list.
      /// </summary>
      private List<StageWithZViewModel> m_internalStageViewModels = new List<StageWithZViewModel>();

      public event EventHandler<string> NameChanged;

      public Stages3DViewModel(ELM.Model.ThreeD.Stage3D stage, StagesViewModel stagesViewModel, IMainView view)
      {
         m_stage = stage;
         m_stagesViewModel = stagesViewModel;
         m_mainView = view;

         // m_stages and m_stage3DModels are index-aligned: entry i of one belongs to entry i of
         // the other. updateStagesTransform and reorderStagesByZ depend on this, so every add,
         // remove or move must touch both.
         m_stages = new ObservableCollection<StageWithZViewModel>();
         m_stage3DModels = new ObservableCollection<Viewport2DVisual3D>();
         foreach (var s in stage.Stages)
         {
            var vm = findStageViewModel(s);
            m_stages.Add(vm);
            m_stage3DModels.Add(createStage3DModel(vm));
         }

         // These subscriptions are removed in Cleanup; until then the model holds a reference to
         // this view model through its handlers.
         m_stage.StagesAdded += M_stage_StagesAdded;
         m_stage.StagesRemoved += M_stage_StagesRemoved;
         m_stage.BoundsChanged += M_stage_BoundsChanged;
         m_stage.StagesMoved += M_stage_StagesMoved;
         m_stage.AxisChanged += M_stage_AxisChanged;
         m_stage.NameChanged += M_stage_NameChanged;
      }

      public void setInternalStageViewModels(List<StageWithZViewModel> stages)
      {
         m_internalStageViewModels = new List<StageWithZViewModel>(stages);
      }

      public void Cleanup()
      {         
         m_stage.StagesAdded -= M_stage_StagesAdded;
         m_stage.StagesRemoved -= M_stage_StagesRemoved;
         m_stage.BoundsChanged -= M_stage_BoundsChanged;
         m_stage.StagesMoved -= M_stage_StagesMoved;
         m_stage.AxisChanged -= M_stage_AxisChanged;
         m_stage.NameChanged -= M_stage_NameChanged;
         MonitorWindow?.Close();
      }


      public string Name
      {
         get { return m_stage.Name; }
         set
         {
            m_stage.Name = value;
         }
      }

      public double Depth => m_stage.Depth;
      /// <summary>
      /// Last valid Z index, e.g. Depth 10 gives MaxZ 9.
      /// </summary>
      public double MaxZ => Depth - 1;

      private void M_stage_NameChanged(object sender, string a)
      {
         // As in the other model handlers, property notifications and event raising are routed
         // through UiDispatch.CheckBeginInvokeOnUI rather than run inline in the handler.
         UiDispatch.CheckBeginInvokeOnUI(() =>
         {
            OnPropertyChanged(nameof(Name));
            NameChanged?.Invoke(this, a);
         });
      }

      public List<StageViewModel> stagesThatCanBeAdded()
      {
         // Projection stages are left out of the candidates, so a projection cannot be offered as
         // a layer of a stack.
         return m_stagesViewModel.Stages.Where(a => !(a.Model is ELM.Model.ThreeD.Stage3DProjection)).ToList();
      }

      public void rename(string newName)
      {
         // IsLegacyDeprecated is constant true, so rename, reverseStages and the Axis setter do
         // nothing, and addProjection returns null.
         if(IsLegacyDeprecated) { return; }
         m_stage.renameWithProjections(newName);
      }

      public Stage3DProjection addProjection(Stage3DProjection.EProjection projection)
      {
         if(IsLegacyDeprecated) { return null; }
         // The name is the stage name plus ".Projection." plus the localized projection label,
         // made unique against all existing stage names; idx is not used.
         var projectionName = ViewConstants.findUniqueItemNameIfDuplicated(m_stage.Name + ".Projection." + Localizer.T("STAGE.PROJECTION." + projection.ToString(), projection.ToString()), m_stagesViewModel.Stages.Select(a => a.Name).ToList(), out int idx);
         return m_stage.addProjection(projectionName, projection);
      }

      public StageWithZViewModel findStageViewModel(StageWithZ stage)
      {
         var vm = m_internalStageViewModels.FirstOrDefault(a => a.Model == stage);
         if (vm == null)
         {
            // Single throws if no StageViewModel, or more than one, wraps stage.Stage.
            vm = new StageWithZViewModel(stage, m_stagesViewModel.Stages.Single(a => a.Model == stage.Stage));
            m_internalStageViewModels.Add(vm);
         }
         return vm;
      }

      public void reverseStages()
      {
         if(IsLegacyDeprecated) { return; }
         m_stage.reverseStages();
      }

      public bool IsLegacyDeprecated => true;
      public bool IsLegacyEditable => !IsLegacyDeprecated;

      public VoxelStage convertToVoxel()
      {
         // An empty stack yields null and adds nothing to the console.
         if(!m_stage.Stages.Any())
         {
            return null;
         }

         var voxelStage = Stage3DConverter.convert(m_stage, m_mainView.Console.EvaluateLock);

         var names = m_mainView.Console.VoxelStages.Select(a => a.Name).ToList();

         // Uniqueness is checked against voxel stage names only, not against 2D stage names.
         voxelStage.Name = ViewConstants.findUniqueItemNameIfDuplicated(m_stage.Name, names, out int idx);
         m_mainView.Console.addVoxelStage(voxelStage);
         m_mainView.HasBeenModified = true;

         return voxelStage;
      }

      private void reorderStagesByZ()
      {
         // OrderBy is stable, so stages with equal Z keep their current relative order.
         List<StageWithZViewModel> newList = m_stages.OrderBy(a => a.Z).ToList();
         bool reordered = false;
         foreach (var vm in newList)
         {
            // Indexes are looked up again on every pass because each earlier Move shifts
            // positions. Example: Z values [5,2,8] give newList [2,5,8]; the Z=2 entry moves from
            // 1 to 0, after which 5 and 8 already match.
            var prevIdx = m_stages.IndexOf(vm);
            var newIdx = newList.IndexOf(vm);
            if (prevIdx != newIdx)
            {
               reordered = true;
               // The same move is applied to the quad collection to keep both lists aligned.
               m_stages.Move(prevIdx, newIdx);
               m_stage3DModels.Move(prevIdx, newIdx);
            }
         }

         if (reordered)
         {
            StageOrderChanged?.Invoke(this, EventArgs.Empty);
         }
      }
      
      public event EventHandler<List<StageWithZViewModel>> StagesRemoved;
      public event EventHandler<List<StageWithZViewModel>> StagesAdded;
      public event EventHandler<List<Viewport2DVisual3D>> Stage3DModelsRemoved;
      public event EventHandler<List<Viewport2DVisual3D>> Stage3DModelsAdded;
      public event EventHandler AxisChanged;
      public event EventHandler<Rect3D> BoundsChanged;
      public event EventHandler StageOrderChanged;

      public IMainView MainView => m_mainView;

      private void M_stage_StagesRemoved(object sender, List<StageWithZ> stages)
      {
         UiDispatch.CheckBeginInvokeOnUI(() =>
         {
            // View models come from the cache, so they are the same instances stored in m_stages;
            // each quad is found through the view model its hosted view is bound to.
            var vms = new List<StageWithZViewModel>(stages.Count);
            var models3Ds = new List<Viewport2DVisual3D>(stages.Count);
            foreach (var s in stages)
            {
               var vm = findStageViewModel(s);
               vms.Add(vm);
               m_stages.Remove(vm);

               var model3D = findModel3DForViewModel(vm);
               models3Ds.Add(model3D);
               m_stage3DModels.Remove(model3D);
            }

            // No reorder is needed here, since removing items leaves the remaining ones in Z
            // order.
            updateStagesTransform();

            StagesRemoved?.Invoke(this, vms);
            Stage3DModelsRemoved?.Invoke(this, models3Ds);
            OnPropertyChanged(nameof(IsInstructionVisible));
         });
      }

      private Viewport2DVisual3D findModel3DForViewModel(StageWithZViewModel vm)
      {
         // The cast assumes each Visual is a Stage3DIndividualView, as createStage3DModel builds
         // them; returns null when no quad matches.
         return m_stage3DModels.FirstOrDefault(a => (a.Visual as Stage3DIndividualView).ViewModel == vm);
      }

      public Stage3DIndividualView findViewForViewModel(StageWithZViewModel vm)
      {
         var model = findModel3DForViewModel(vm);
         return model?.Visual as Stage3DIndividualView;
      }

      private void M_stage_StagesAdded(object sender, List<StageWithZ> stages)
      {
         UiDispatch.CheckBeginInvokeOnUI(() =>
         {
            var vms = new List<StageWithZViewModel>(stages.Count);
            var models3Ds = new List<Viewport2DVisual3D>(stages.Count);
            foreach (var s in stages)
            {
               var vm = findStageViewModel(s);
               vms.Add(vm);
               // New stages are appended at the end and then moved into Z order by
               // reorderStagesByZ below, after transforms are set.
               m_stages.Add(vm);

               var model3d = createStage3DModel(vm);
               models3Ds.Add(model3d);
               m_stage3DModels.Add(model3d);
            }

            updateStagesTransform();
            reorderStagesByZ();

            StagesAdded?.Invoke(this, vms);
            Stage3DModelsAdded?.Invoke(this, models3Ds);
            OnPropertyChanged(nameof(IsInstructionVisible));
         });        
      }

      /// <summary>
      /// The instruction overlay is shown only while the stack has no stages.
      /// </summary>
      public bool IsInstructionVisible => m_stages.Count == 0;

      public ELM.Model.ThreeD.Stage3D Model => m_stage;

      public event EventHandler StagesMoved;

      private void M_stage_StagesMoved(object sender, EventArgs a)
      {
         UiDispatch.CheckBeginInvokeOnUI(() =>
         {
            updateStagesTransform();
            reorderStagesByZ();
            StagesMoved?.Invoke(this, EventArgs.Empty);
         });        
      }

      public ELM.Model.ThreeD.Stage3D.EStackAxis Axis
      {
         get
         {
            return m_stage.Axis;
         }
         set
         {
            if(IsLegacyDeprecated)
            {
               // Raising PropertyChanged without changing the model makes a bound selector read
               // back the model's current axis.
               OnPropertyChanged(nameof(Axis));
               return;
            }

            m_stage.Axis = value;
         }
      }

      public ELM.Model.ThreeD.Stage3D.EStackAxis[] AxisValues => new ELM.Model.ThreeD.Stage3D.EStackAxis[] { ELM.Model.ThreeD.Stage3D.EStackAxis.x, ELM.Model.ThreeD.Stage3D.EStackAxis.y, ELM.Model.ThreeD.Stage3D.EStackAxis.z };

      private void M_stage_AxisChanged(object sender, ELM.Model.ThreeD.Stage3D.EStackAxis a)
      {
         UiDispatch.CheckBeginInvokeOnUI(() =>
         {
            updateStagesTransform();
            OnPropertyChanged(nameof(Axis));
            AxisChanged?.Invoke(this, EventArgs.Empty);
         });
      }

      private void updateStagesTransform()
      {
         var stages = this.Stages;
         var index = 0;
         // Walks the quads with a running index into Stages, relying on both collections having
         // the same order and length.
         foreach (var model3D in Stage3DModels)
         {
            StageWithZViewModel vm = stages[index];
            model3D.Transform = transformFor(vm.Width, vm.Height, vm.Z, m_stage.Axis);
            index++;
         }
      }

      /// <summary>
      /// The centre of the model bounds is transformed with the whole stack's size, so it lands in
      /// the same space as the stage quads.
      /// </summary>
      public Point3D computeCenter(bool flipX = false)
      {
         var bounds = Model.Bounds;
         Point3D center = new Point3D(bounds.X + bounds.Size.X / 2, bounds.Y + bounds.Size.Y / 2, bounds.Z + bounds.Size.Z / 2);
         return transformFor((int)bounds.SizeX, (int)bounds.SizeY, bounds.SizeZ, Axis, flipX).Transform(center);
      }

      public Rect3D computeStageBounds()
      {
         var bounds = Model.Bounds;
         return transformFor((int)bounds.SizeX, (int)bounds.SizeY, bounds.SizeZ, Axis).TransformBounds(bounds);
      }

      /// <summary>
      /// Returns whether the camera lies on the side of the stack, per axis, that this code treats
      /// as the front; any other axis value gives false.
      /// </summary>
      public bool isFrontSorted(Point3D camera) =>
         Model.Axis switch
         {
            Stage3D.EStackAxis.x => camera.Y >= 0,
            Stage3D.EStackAxis.y => camera.Z <= 0,
            Stage3D.EStackAxis.z => camera.X <= 0,
            _ => false,
         };

      public Transform3DGroup transformFor(int width, int height, double z, Stage3D.EStackAxis axis, bool flipX = false)
      {
         var transform = new Transform3DGroup();

         // Z is inverted within the bounds, e.g. SizeZ 10 and z 3 give 6, and z 0 gives 9.
         z = m_stage.Bounds.SizeZ - z  - 1;

         // Quads smaller than the bounds are offset by the missing size: SizeY 100 and height 60
         // give y 40. X is offset only when mirrored, then the scale below flips it.
         var x = flipX ? m_stage.Bounds.SizeX - width : 0;
         var y = m_stage.Bounds.SizeY - height;
         var translate = new TranslateTransform3D(x, y, z);
         transform.Children.Add(translate);
         

         if (flipX)
         {
            transform.Children.Add(new ScaleTransform3D(-1, 1, 1));
         }

         // Transform3DGroup applies children in order, so these rotations act on the already
         // translated quad. For z it turns 90 degrees about Y, then 90 about X, then shifts by
         // half of SizeY along Z.
         if (axis == Stage3D.EStackAxis.z)
         {
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), 90)));
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90)));
            transform.Children.Add(new TranslateTransform3D(0, 0, m_stage.Bounds.SizeY / 2));
         }
         else if (axis == Stage3D.EStackAxis.y)
         {
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 90)));
         }
         else if (axis == Stage3D.EStackAxis.x)
         {
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90)));
            transform.Children.Add(new TranslateTransform3D(0, 0, m_stage.Bounds.SizeY / 2));
         }

         // Frozen transforms cannot be edited later; updateStagesTransform replaces them instead.
         transform.Freeze();
         return transform;
      }

      private Viewport2DVisual3D createStage3DModel(StageWithZViewModel stage)
      {
         var view = new Stage3DIndividualView();
         view.DataContext = stage;
         view.setFontSize(computeFontSize());
         var model = new Viewport2DVisual3D();         

         var width = stage.Width;
         var height = stage.Height;

         // A zero-thickness box with only its top and bottom faces gives two faces of four
         // vertices, matching the eight texture coordinates added below, one per vertex in the
         // mesh's vertex order.
         var builder = new MeshBuilder(false, false, false);
         builder.AddBox(new Rect3D(new Point3D(0, 0, 0), 
                                   new Size3D(width, height, 0)), 
                        BoxFaces.Top | BoxFaces.Bottom);
         var mesh = builder.ToMesh(false);

         mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
         mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
         mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
         mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
         mesh.TextureCoordinates.Add(new System.Windows.Point(0, 1));
         mesh.TextureCoordinates.Add(new System.Windows.Point(1, 1));
         mesh.TextureCoordinates.Add(new System.Windows.Point(1, 0));
         mesh.TextureCoordinates.Add(new System.Windows.Point(0, 0));
                  
         mesh.Freeze();

         model.Geometry = mesh;

         var brush = new SolidColorBrush(Colors.White);
         brush.Freeze();
         var material = new DiffuseMaterial(brush);
         // Marks this material as the one that renders the hosted 2D visual, so the
         // Stage3DIndividualView appears on the quad.
         Viewport2DVisual3D.SetIsVisualHostMaterial(material, true);
         material.Freeze();
         model.Material = material;

         model.Visual = view;

         model.Transform = transformFor(stage.Width, stage.Height, stage.Z, m_stage.Axis);

         return model;
      }

      public Stage3DMonitorWindow MonitorWindow { get; private set; } = null;

      /// <summary>
      /// Only one monitor window exists at a time; a repeat call focuses the open one instead.
      /// </summary>
      public void openMonitor()
      {
         if (MonitorWindow != null)
         {
            ViewConstants.makeSureWindowIsFocused(MonitorWindow);
            return;
         }

         MonitorWindow = new Stage3DMonitorWindow(this, m_mainView.Console.StageMerger);
         MonitorWindow.Closed += Monitor_Closed;
         MonitorWindow.Show();
      }

      private void Monitor_Closed(object sender, EventArgs a)
      {
         // Clearing the property lets the next openMonitor create a fresh window.
         MonitorWindow.Closed -= Monitor_Closed;
         MonitorWindow = null;
      }

      private void M_stage_BoundsChanged(object sender, Rect3D a)
      {
         UiDispatch.CheckBeginInvokeOnUI(() =>
         {
            // Font size depends on the X/Y size of the bounds, so every hosted view is updated
            // before the transforms are recomputed.
            var fontSize = computeFontSize();
            foreach (var m in m_stage3DModels)
            {
               var b = m.Visual as Stage3DIndividualView;
               b.setFontSize(fontSize);
            }

            updateStagesTransform();

            BoundsChanged?.Invoke(this, a);

            OnPropertyChanged(nameof(MaxZ));
            OnPropertyChanged(nameof(IsInstructionVisible));
         });        
      }
      private double computeFontSize()
      {
         // Picks one of two Constants.scale ranges by whether the larger of the X and Y sizes
         // exceeds 200. Above 200 it passes 200, 3000, 12, 200; otherwise 10, 200, 1, 12. Both
         // ranges meet at 200 with the value 12.
         var maxSize = Math.Max(m_stage.Bounds.SizeX, m_stage.Bounds.SizeY);
         if (maxSize > 200)
         {
            return Constants.scale(maxSize, 200, 3000, 12, 200);
         }
         return Constants.scale(maxSize, 10, 200, 1, 12);
      }

      public ObservableCollection<StageWithZViewModel> Stages => m_stages;
      public ObservableCollection<Viewport2DVisual3D> Stage3DModels => m_stage3DModels;

      /// <summary>
      /// The toolkit source generator turns this field into a public IsSelected property that
      /// raises change notifications.
      /// </summary>
      [ObservableProperty]
      private bool _isSelected;

      private ELM.Model.ThreeD.Stage3D m_stage;
      /// <summary>
      /// These initial collections are replaced in the constructor.
      /// </summary>
      ObservableCollection<StageWithZViewModel> m_stages = new ObservableCollection<StageWithZViewModel>();
      ObservableCollection<Viewport2DVisual3D> m_stage3DModels = new ObservableCollection<Viewport2DVisual3D>();
      private StagesViewModel m_stagesViewModel;
      private IMainView m_mainView;
   }
}
