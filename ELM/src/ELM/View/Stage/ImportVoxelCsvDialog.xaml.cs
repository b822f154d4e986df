/*
 * Lets the user generate or pick a voxel CSV file, then previews its positions and wiring in a 3D
 * viewport and can step or play through the wiring order. The constructor builds the view model
 * from the console's voxel stage names and output options, hooks up the buttons and listens for
 * view model changes so one specific property change redraws the preview. The VoxelWirePath object
 * owns the stepping and playback state, and m_playing mirrors whether it is playing. On closing,
 * the view model subscription is removed and playback is paused. Result hands the view model to
 * the caller once the dialog returns.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ELM.Model.Stage;
using ELM.Model.Voxel;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using MahApps.Metro.Controls;

namespace ELM.View.Stage;

public partial class ImportVoxelCsvDialog : MetroWindow
	{
		private readonly ImportVoxelCsvViewModel m_vm;
		private readonly VoxelWirePath m_wire;
		/// <summary>
		/// Only setPlaying changes this flag, and it keeps the play button label in step with it.
		/// </summary>
		private bool m_playing;
		private readonly IMainView m_mainView;
		
		public ImportVoxelCsvDialog(IMainView mainView, MainViewModel mainVm)
		{
			InitializeComponent();
			m_mainView = mainView;
			// With no main view, console or stages, the null-conditional chain falls back to an
			// empty name list rather than null.
			var names = mainView?.Console?.VoxelStages?.Select(stage => stage.Name) ?? Enumerable.Empty<string>();
			var options = new VoxelCsvOptions {AcnUniverseDisplayOffset = acnDisplayOffset(mainView), UniversesInUse = mainVm?.universesInUse()};
			m_vm = new ImportVoxelCsvViewModel(names, options);

			DataContext = m_vm;
			m_wire = new VoxelWirePath(viewPort);
			m_wire.CurrentChanged += onCurrentChanged;
			m_vm.PropertyChanged += vm_PropertyChanged;

			// A failure to set the initial camera view is swallowed so the dialog still opens.
			try
			{
				VoxelCameraControls.ApplyInitialView(viewPort);
			}
			catch
			{
			}

			templateBtn.Click += templateBtn_Click;

			browseBtn.Click += browseBtn_Click;
			reloadBtn.Click += (s, e) => m_vm.reload();

			copyReportBtn.Click += copyReportBtn_Click;

			showWiringChk.Checked += (s, e) => m_wire.ShowWiring = true;
			showWiringChk.Unchecked += (s, e) => m_wire.ShowWiring = false;

			// Manual stepping first stops playback, which also resets the play button label.
			prevBtn.Click += (s, e) => { setPlaying(false); m_wire.Step(-1); };
			nextBtn.Click += (s, e) => { setPlaying(false); m_wire.Step(1); };
			playBtn.Click += (s, e) => setPlaying(!m_playing);

			okBtn.Click += (s, e) => { DialogResult = true; Close(); };
			Closing += (s, e) =>
				{
					m_vm.PropertyChanged -= vm_PropertyChanged;
					m_wire.Pause();
				};

			// Draws once up front, so the empty-preview placeholder shows before any file is
			// loaded.
			refreshPreview();
		}
		
		private static int acnDisplayOffset(IMainView mainView)
		{
			var acn = mainView?.Console?.OutputManager?.ACNOutputServer;
			// The ACN offset is shown 1-based: an OutputUniverseOffset of 0 gives 1, and with no
			// ACN server the value is also 1.
			return acn != null ? acn.OutputUniverseOffset + 1 : 1;
		}

		public ImportVoxelCsvViewModel Result => m_vm;

		private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only this one property triggers a redraw; every other change is ignored here.
			if (e.PropertyName == awe.jlw(15211))
			{
				refreshPreview();
			}
		}

		private void templateBtn_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Title = Localizer.T(awe.jlw(15160), awe.jlw(14900));
			dialog.Filter = awe.jlw(9572);
			dialog.FileName = awe.jlw(9552);
			dialog.DefaultExt = awe.jlw(9514);
			if (dialog.ShowDialog(this) != true)
			{
				return;
			}

			try
			{
				// The freshly written template is loaded at once. IO and access errors show a
				// message box, and any other exception propagates.
				File.WriteAllText(dialog.FileName, VoxelCsvTemplate.build());
				m_vm.load(dialog.FileName);
			}
			catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
			{
				MessageBox.Show(this, Localizer.T(awe.jlw(9527), awe.jlw(9493)) + awe.jlw(9718) + x.Message, Localizer.T(awe.jlw(9712), awe.jlw(9664)), MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		
		private void browseBtn_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Title = Localizer.T(awe.jlw(9331), awe.jlw(9244));
			dialog.Filter = awe.jlw(9471);
			if (dialog.ShowDialog(this) != true)
			{
				return;
			}

			m_vm.load(dialog.FileName);
		}
		
		private void copyReportBtn_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				System.Windows.Clipboard.SetText(m_vm.buildReport());
			}
			catch (System.Runtime.InteropServices.COMException)
			{
			}
		}

		private void refreshPreview()
		{
			points.Points = m_vm.previewPositions();
			// The placeholder is visible only while the view model has no file.
			emptyPreview.Visibility = m_vm.HasFile ? Visibility.Collapsed : Visibility.Visible;
			m_wire.setData(m_vm.previewWiringStrips(), m_vm.previewBounds());
			try
			{
				// A zoom failure is ignored so that the rest of the preview still updates.
				viewPort.ZoomExtents(0);
			}
			catch
			{
			}
		}
		
		private void setPlaying(bool play)
		{
			m_playing = play;
			playBtn.Content = play ? Localizer.T(awe.jlw(9173), awe.jlw(9144)) : Localizer.T(awe.jlw(9057), awe.jlw(9193));
			if (play)
			{
				m_wire.Play();
			}
			else
			{
				m_wire.Pause();
			}
		}
		
		private void onCurrentChanged(int index, int total, int strip, string label)
		{
			// Index and strip are displayed 1-based, so index 0 of 10 on strip 2 shows 1, 10 and
			// 3. A negative index clears the readout.
			readout.Text = index < 0 ? "" : string.Format(CultureInfo.CurrentCulture, awe.jlw(9105), index + 1, total, strip + 1);
		}

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			m_mainView?.openWebLink(e.Uri.AbsoluteUri);
			// Marking the event handled stops the hyperlink from navigating on its own after the
			// main view opens the link.
			e.Handled = true;
		}
	}
