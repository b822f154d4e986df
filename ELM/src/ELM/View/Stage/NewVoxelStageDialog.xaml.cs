/*
 * Shows a dialog for naming a new voxel stage, with a 3-D preview of its point cloud and an
 * animated wiring path. The constructor builds the view model from the names of existing voxel
 * stages and binds it as DataContext. It also routes the view model's change notifications to
 * refresh the preview. The playback buttons drive the wiring path, whose CurrentChanged event
 * feeds the step readout. Closing the window detaches the view-model handler and pauses playback.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using ELM.ViewModel.Stage;
using HelixToolkit.Wpf;
using MahApps.Metro.Controls;
using Window = MahApps.Metro.Controls.MetroWindow;

namespace ELM.View.Stage
{
	/// <summary>
	/// "New Voxel Stage" dialog: name + 3-D preview
	/// </summary>
	public partial class NewVoxelStageDialog : Window
	{
		private readonly NewVoxelStageViewModel m_vm;
		private readonly VoxelWirePath          m_wire;   // wiring visualization
		private bool                            m_playing;

		public NewVoxelStageDialog(IMainView mainView)
		{
			InitializeComponent();

			// If mainView or its Console is null, the view model gets an empty name list instead
			// of failing.
			var names = mainView?.Console?.VoxelStages
			                .Select(a => a.Name) ?? Enumerable.Empty<string>();
			m_vm = new NewVoxelStageViewModel(names);
			DataContext = m_vm;

			m_wire = new VoxelWirePath(viewPort);
			m_wire.CurrentChanged += onCurrentChanged;

			m_vm.PropertyChanged += vm_PropertyChanged;
			refreshCloud();
			refreshWiring();

			try { VoxelCameraControls.ApplyInitialView(viewPort); } catch { }

			showWiringChk.Checked   += (a, b) => { m_wire.ShowWiring = true;  };
			showWiringChk.Unchecked += (a, b) => { m_wire.ShowWiring = false; };
			// Stepping by hand stops playback first, so the play button text and the wiring path
			// state agree.
			prevBtn.Click += (a, b) => { setPlaying(false); m_wire.Step(-1);    };
			nextBtn.Click += (a, b) => { setPlaying(false); m_wire.Step(1);     };
			playBtn.Click += (a, b) => setPlaying(!m_playing);

			okBtn.Click += (a, b) => { DialogResult = true; Close(); };
			Closing     += (a, b) =>
			               {
				               m_vm.PropertyChanged -= vm_PropertyChanged;
				               m_wire.Pause();
			               };

			// Focusing is queued on the dispatcher so it runs after the constructor returns,
			// leaving the name box focused with its text selected.
			Dispatcher.BeginInvoke(() => { nameBox.Focus(); nameBox.SelectAll(); });
		}

		public NewVoxelStageViewModel Result => m_vm;

		private void vm_PropertyChanged(object sender, PropertyChangedEventArgs a)
		{
			// New positions replace the whole cloud, so both previews are rebuilt and the camera
			// re-zoomed; a wiring-only change leaves the cloud and camera as they are.
			if (a.PropertyName == nameof(NewVoxelStageViewModel.Positions))
			{
				refreshCloud();
				refreshWiring();
			}
			else if (a.PropertyName == nameof(NewVoxelStageViewModel.WiringChanged))
				refreshWiring();
		}

		private void refreshCloud()
		{
			points.Points = m_vm.Positions;
			try { viewPort.ZoomExtents(0); } catch { }
		}

		/// <summary>Update the wiring preview from the current model.</summary>
		private void refreshWiring()
		{
			m_wire.setData(m_vm.previewWiringStrips(), m_vm.previewBounds(), null);
		}

		private void setPlaying(bool play)
		{
			m_playing   = play;
			playBtn.Content = play ? Localizer.T("Stop") : Localizer.T("Play");
			if (play) m_wire.Play();
			else      m_wire.Pause();
		}

		/// <param name="index">Step index (0-based); -1 = not yet started</param>
		/// <param name="total">Total number of steps</param>
		/// <param name="strip">Source strip number (0-based)</param>
		private void onCurrentChanged(int index, int total, int strip, string anode)
		{
			// Index and strip arrive 0-based and are shown 1-based: index 4, total 20, strip 2
			// shows "5 / 20 · strip 3" framed by en spaces; a negative index clears the readout.
			readout.Text = index >= 0
			                       ? $"\u2002{index + 1} / {total}\u2002·\u2002strip {strip + 1}"
			                       : "";
		}
	}
}
