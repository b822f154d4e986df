/*
 * Hosts a Helix 3D viewport that shows the stage models of the Stages3DViewModel found in
 * DataContext. When DataContext changes, it unhooks the old view model's events and removes its
 * models. It then subscribes to the new one, rebuilds the bounding box and rotation point, inserts
 * the models and resets the camera. Models are added in list order or in reverse depending on
 * which side of the stages the camera is on; m_backSorted remembers the last choice, so camera
 * moves rebuild the children only when that side flips. The camera presets depend on the stacking
 * axis.
 */
using static ELM.Model.ThreeD.Stage3D;
using ELM.ViewModel.Stage;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace ELM.View.Stage
{
	public partial class Stage3DControl: UserControl
	{
		/// <summary>
		/// Read only inside updateRotationCenter, so changing it takes effect at the next bounds or
		/// axis change.
		/// </summary>
		public bool ShowBoundingBox { get; set; } = true;

		private ModelVisual3D m_boundingBox;
		/// <summary>
		/// True when the models were last added in reverse order; set only by insertControls.
		/// </summary>
		private bool m_backSorted = false;
		public Stage3DControl()
		{
			InitializeComponent();
			this.DataContextChanged += StageView_DataContextChanged;
			// Plain left drag rotates, and Ctrl+left drag pans.
			viewPort.RotateGesture = new MouseGesture(MouseAction.LeftClick);
			viewPort.PanGesture = new MouseGesture(MouseAction.LeftClick, ModifierKeys.Control);
		}

		public HelixViewport3D Viewport
		{
			get { return viewPort; }
		}

		/// <summary>
		/// When true, every bounds change also zooms to fit all stages.
		/// </summary>
		public bool ZoomExtentsOnStageSpacingChange
		{
			get;
			set;
		}

		private void StageView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs a)
		{
			if (a.OldValue is Stages3DViewModel oldViewModel)
			{
				oldViewModel.Stage3DModelsAdded -= StageViewModel_Stage3dModelsAdded;
				oldViewModel.Stage3DModelsRemoved -= StageViewModel_Stage3DModelsRemoved;
				oldViewModel.StageOrderChanged -= StageViewModel_StageOrderChanged;
				oldViewModel.AxisChanged -= StageViewModel_AxisChanged;
				oldViewModel.BoundsChanged -= StageViewModel_BoundsChanged;
				// Old models leave the viewport before the new view model's models are inserted.
				foreach (var model in oldViewModel.Stage3DModels)
					viewPort.Children.Remove(model);
			}

			if (a.NewValue is Stages3DViewModel newViewModel)
			{
				newViewModel.Stage3DModelsAdded += StageViewModel_Stage3dModelsAdded;
				newViewModel.Stage3DModelsRemoved += StageViewModel_Stage3DModelsRemoved;
				newViewModel.StageOrderChanged += StageViewModel_StageOrderChanged;
				newViewModel.AxisChanged += StageViewModel_AxisChanged;
				newViewModel.BoundsChanged += StageViewModel_BoundsChanged;
				// Runs after subscribing, and relies on ViewModel already returning the new
				// DataContext.
				updateRotationCenter();
				insertControls(m_backSorted);
				gotoHome();
			}
		}

		public bool ZoomAroundMouseDownPoint
		{
			get { return viewPort.ZoomAroundMouseDownPoint; }
			set { viewPort.ZoomAroundMouseDownPoint = value; }
		}

		private void StageViewModel_BoundsChanged(object sender, Rect3D bounds)
		{
			updateRotationCenter();
			if (ZoomExtentsOnStageSpacingChange)
				Dispatcher.BeginInvoke(new Action(() => zoomFull()));
		}

		public void zoomFull()
		{
			// Fits the whole scene, animated over 500 ms.
			viewPort.ZoomExtents(500);
		}

		public void gotoHome()
		{
			viewPort.Camera.Position = new Point3D(0, 0, 00);
			// The isometric preset is applied after the position reset, then zoomFull frames the
			// scene.
			Stage3DMonitorWindow.CameraController.SetCameraView(viewPort, Stage3DMonitorWindow.CameraController.eCameraViews.Isometric_PMP, 0);
			zoomFull();
		}

		public void gotoFront()
		{
			CameraController.FrontViewCommand.Execute(null, viewPort.CameraController);
		}

		public void gotoTop()
		{
			// Both branches normalize the target look direction and animate from a fixed start
			// direction over 500 ms; only the y axis uses the first pair.
			if (ViewModel.Axis == EStackAxis.y)
			{
				var nextDirection = new Vector3D(-1, 0, -1);
				nextDirection.Normalize();
				viewPort.CameraController.ChangeDirection(new Vector3D(0, 0, -1), nextDirection, 500);
			}
			else
			{
				var nextDirection = new Vector3D(-30400, -10, 1);
				nextDirection.Normalize();
				viewPort.CameraController.ChangeDirection(new Vector3D(-0.1, 0, -1), nextDirection, 500);
			}
		}

		public void gotoSide()
		{
			// z and y stacks are viewed from the right, and any other axis from the left.
			if (ViewModel.Axis == EStackAxis.z || ViewModel.Axis == EStackAxis.y)
				CameraController.RightViewCommand.Execute(null, viewPort.CameraController);
			else
				CameraController.LeftViewCommand.Execute(null, viewPort.CameraController);
		}

		private void StageViewModel_AxisChanged(object sender, EventArgs a)
		{
			gotoHome();
			updateRotationCenter();
		}

		private void StageViewModel_StageOrderChanged(object sender, EventArgs a)
		{
			insertControls(m_backSorted);
		}

		/// <summary>
		/// Removal needs no reordering, so the models are simply dropped.
		/// </summary>
		private void StageViewModel_Stage3DModelsRemoved(object sender, List<Viewport2DVisual3D> stages)
		{
			foreach (var model in stages)
				viewPort.Children.Remove(model);
		}

		private void StageViewModel_Stage3dModelsAdded(object sender, List<Viewport2DVisual3D> stages)
		{
			// All models are reinserted rather than only the new ones, so the order in the
			// viewport stays consistent.
			insertControls(m_backSorted);
		}

		private Stages3DViewModel ViewModel
		{
			get { return DataContext as Stages3DViewModel; }
		}

		private void updateRotationCenter()
		{
			// The previous box is removed first so at most one is shown; if ShowBoundingBox is
			// false, no new box is added.
			viewPort.Children.Remove(m_boundingBox);
			if (ShowBoundingBox)
			{
				var bounds = ViewModel.computeStageBounds();
				// Alpha 200 of 255 gives a mostly opaque white outline.
				m_boundingBox = new ModelVisual3D() { Content = Stage3DMonitorWindow.createBoundingBox(bounds, System.Windows.Media.Color.FromArgb(200,255,255,255)) };
				viewPort.Children.Add(m_boundingBox);
			}
			viewPort.FixedRotationPoint = ViewModel.computeCenter(false);
		}

		private void viewPort_CameraChanged(object sender, RoutedEventArgs a)
		{
			// Children are rebuilt only when the front/back side changes, not on every camera
			// move.
			if (ViewModel.isFrontSorted(viewPort.Camera.Position))
			{
				if (m_backSorted)
					insertControls(false);
			}
			else
			{
				if (m_backSorted == false)
					insertControls(true);
			}
		}

		private void insertControls(bool sortBack)
		{
			m_backSorted = sortBack;

			// Removing every model before adding keeps each model present once in Children.
			foreach (var model in ViewModel.Stage3DModels)
				viewPort.Children.Remove(model);

			foreach (var model in sortBack ? Enumerable.Reverse<Viewport2DVisual3D>(ViewModel.Stage3DModels) : ViewModel.Stage3DModels)
				viewPort.Children.Add(model);
		}
	}
}
