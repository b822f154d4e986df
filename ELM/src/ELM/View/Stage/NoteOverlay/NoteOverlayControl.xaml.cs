/*
 * Canvas that hosts one NoteControl per NoteViewModel of a StageViewModel and keeps them in step
 * with the stage's note add and delete events and its notes-visible flag. The handlers that add,
 * delete or move notes read m_stage, so setModel must come first, and cleanup detaches the stage
 * events. A drag starts when a note raises StartMove: the overlay records both start positions and
 * captures the mouse. Each move then sets the note to its start position plus the mouse offset,
 * clamped to the stage. Mouse-up or the note losing focus ends the drag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELM.Command.Stage;
using ELM.Model;
using ELM.ViewModel.Stage;

namespace ELM.View.Stage.NoteOverlay
{
    /// <summary>
    /// Interaction logic for NoteOverlayControl.xaml
    /// </summary>
    public partial class NoteOverlayControl : Canvas
	{
		private StageViewModel m_stage;

		/// <summary>
		/// Kept parallel to the canvas children: each control is added to, and removed from, both
		/// together.
		/// </summary>
		private List<NoteControl> m_controls = new List<NoteControl>();

		/// <summary>
		/// Note being dragged; set on StartMove and still set after the drag ends.
		/// </summary>
		private NoteViewModel m_selectedViewModel;

		/// <summary>
		/// Mouse position relative to this canvas when the drag began.
		/// </summary>
		private Point m_startMoveClickPos;

		/// <summary>
		/// The note's X and Y when the drag began.
		/// </summary>
		private Point m_startMovePos;

		public NoteOverlayControl()
		{
			InitializeComponent();
		}

		public void setModel(StageViewModel stage)
		{
			m_stage = stage;
			foreach (NoteViewModel note in m_stage.Notes)
			{
				rawAddNote(note);
			}
			m_stage.NoteAdded += M_stage_NoteAdded;
			m_stage.NoteDeleted += M_stage_NoteDeleted;
			m_stage.Model.IsNotesVisibleChanged += M_stage_IsNotesVisibleChanged;
			// Applies the current flag once at setup; the handler reads neither argument.
			M_stage_IsNotesVisibleChanged(null, null);
		}

		public void cleanup()
		{
			// Returns early when setModel never ran or cleanup already ran.
			if (m_stage == null)
			{
				return;
			}
			m_stage.NoteAdded -= M_stage_NoteAdded;
			m_stage.NoteDeleted -= M_stage_NoteDeleted;
			m_stage.Model.IsNotesVisibleChanged -= M_stage_IsNotesVisibleChanged;
			m_stage = null;
		}

		private void M_stage_IsNotesVisibleChanged(object sender, System.EventArgs a)
		{
			// Hidden rather than Collapsed, so the canvas keeps its layout slot.
			base.Visibility = ((!m_stage.Model.IsNotesVisible) ? Visibility.Hidden : Visibility.Visible);
		}

		private void M_stage_NoteDeleted(object sender, NoteViewModel a)
		{
			// Yields the hosted view model equal to the deleted one, or null when none matches,
			// which rawDeleteNote ignores.
			rawDeleteNote(m_controls.Select((NoteControl c) => c.DataContext as NoteViewModel).FirstOrDefault((NoteViewModel n) => n == a));
		}

		private void M_stage_NoteAdded(object sender, NoteViewModel a)
		{
			rawAddNote(a);
		}

		public void setScale(double scale)
		{
			// Button scale is the inverse of the zoom, e.g. a scale of 2 gives 0.5.
			m_controls.ForEach(delegate (NoteControl a)
			{
				(a.DataContext as NoteViewModel).ButtonScale = 1.0 / scale;
			});
		}

		public void editNote(StageNote note)
		{
			// Matches on the underlying StageNote; if no control holds it, nothing happens.
			NoteControl note2 = m_controls.FirstOrDefault((NoteControl a) => (a.DataContext as NoteViewModel)?.Model == note);
			if (note2 == null)
			{
				return;
			}
			note2.edit();
		}

		private NoteControl rawAddNote(NoteViewModel note)
		{
			// Clamps the position into the stage before the control is created.
			note.X = restrainX(note.X);
			note.Y = restrainY(note.Y);
			NoteControl result = new NoteControl();
			note.ButtonScale = 1.0 / (double)m_stage.ZoomLevel;
			note.StartMove += ViewModel_StartMove;
			note.RequestDelete += ViewModel_RequestDelete;
			result.DataContext = note;
			m_controls.Add(result);
			base.Children.Add(result);
			return result;
		}

		private void ViewModel_RequestDelete(object sender, System.EventArgs a)
		{
			NoteViewModel obj = sender as NoteViewModel;
			// Deletion goes through a stage command; the control itself is removed only in
			// rawDeleteNote, reached from NoteDeleted.
			m_stage.executeCommand(new DeleteStageNoteCommand(m_stage.Model, obj.Model));
		}

		private void rawDeleteNote(NoteViewModel viewModel)
		{
			if (viewModel == null)
			{
				return;
			}
			NoteControl noteControl = m_controls.FirstOrDefault((NoteControl n) => n.DataContext == viewModel);
			if (noteControl == null)
			{
				return;
			}
			// onDeleted runs first, then both handlers attached in rawAddNote are unhooked before
			// the control leaves the list and the canvas.
			viewModel.onDeleted();
			viewModel.StartMove -= ViewModel_StartMove;
			viewModel.RequestDelete -= ViewModel_RequestDelete;
			m_controls.Remove(noteControl);
			base.Children.Remove(noteControl);
		}

		private void ViewModel_StartMove(object sender, System.EventArgs a)
		{
			m_selectedViewModel = (sender as NoteViewModel);
			m_selectedViewModel.LostFocus += M_selectedViewModel_LostFocus;
			m_startMovePos = new Point(m_selectedViewModel.X, m_selectedViewModel.Y);
			m_startMoveClickPos = Mouse.GetPosition(this);
			MouseLeftButtonUp += NoteOverlayControl_MouseLeftButtonUp;
			MouseMove += NoteOverlayControl_MouseMove;
			// Capture keeps MouseMove and MouseLeftButtonUp coming to this canvas even when the
			// pointer leaves it.
			Mouse.Capture(this);
		}

		private void M_selectedViewModel_LostFocus(object sender, System.EventArgs a)
		{
			// Ends the drag as if the button were released; the handler ignores its arguments, so
			// null is passed.
			NoteOverlayControl_MouseLeftButtonUp(sender, null);
		}

		private void NoteOverlayControl_MouseMove(object sender, MouseEventArgs a)
		{
			a.Handled = true;
			m_stage.fireMoveTowardPointIfOutOfView(a.GetPosition(this));
			// For example, a note starting at (100,50) with the click at (300,200) and the mouse
			// now at (320,190) moves to (120,40).
			Point point = a.GetPosition(this) - m_startMoveClickPos + m_startMovePos;
			m_selectedViewModel.X = restrainX(point.X);
			m_selectedViewModel.Y = restrainY(point.Y);
		}

		private double restrainX(double value)
		{
			// X is capped at Width - 11 while Y may reach Height; a width of 500 allows X from 0
			// to 489.
			return Constants.restrainValue(value, 0.0, m_stage.Width - 11.0);
		}

		private double restrainY(double value)
		{
			return Constants.restrainValue(value, 0.0, m_stage.Height);
		}

		private double safeMargin()
		{
			return 0.0;
		}

		private void NoteOverlayControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs a)
		{
			// Releases capture and detaches the three handlers that ViewModel_StartMove attached.
			Mouse.Capture(null);
			m_selectedViewModel.LostFocus -= M_selectedViewModel_LostFocus;
			MouseLeftButtonUp -= NoteOverlayControl_MouseLeftButtonUp;
			MouseMove -= NoteOverlayControl_MouseMove;
		}
	}
}
