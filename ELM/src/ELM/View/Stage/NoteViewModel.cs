/*
 * Wraps one StageNote for binding, relaying its text, scale and position events as PropertyChanged
 * and deriving layout sizes from the note scale and a button scale. Edits to Text, X and Y go
 * through EditStageNoteCommand objects handed to the owning StageViewModel. The first edit of a
 * kind creates and executes a command, and later edits of that kind only snapshot into it.
 * Switching between text and position edits, or calling lostFocus, ends the pending command.
 * onDeleted must be called when the note is removed, to detach the handlers.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ELM.Command.Stage;
using ELM.Model;
using ELM.ViewModel.Stage;

namespace ELM.View.Stage
{
	/// <summary>
	/// Data model for a displayable note
	/// </summary>
	public class NoteViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Pending commands for the current run of position or text edits; null means the next edit
		/// of that kind starts a new command.
		/// </summary>
		ELM.Command.Stage.EditStageNoteCommand m_editPositionCommand = null;
		ELM.Command.Stage.EditStageNoteCommand m_editTextCommand		= null;

		StageViewModel  m_stage 			= null;
		StageNote       m_note          	= null;
		double          m_buttonScale      	= 1;

		public NoteViewModel(StageNote note, StageViewModel stage)
		{
			m_stage		= stage;
			m_note		= note;
			m_note.TextChanged		+= M_note_TextChanged;
			m_note.ScaleChanged 	+= M_note_ScaleChanged;
			m_note.XChanged			+= M_note_XChanged;
			m_note.YChanged			+= M_note_YChanged;
		}

		/// <summary>
		/// Without this the note keeps this view model referenced through its events and keeps
		/// raising changes on it.
		/// </summary>
		public void onDeleted()
		{
			m_note.TextChanged		-= M_note_TextChanged;
			m_note.ScaleChanged 	-= M_note_ScaleChanged;
			m_note.XChanged			-= M_note_XChanged;
			m_note.YChanged			-= M_note_YChanged;
		}
		
		/// <class>
		/// Reference to the data model of the 
		/// note being displayed.
		/// </class>
		public StageNote Model
		{
			get {
				return m_note;
			}
		}
		
		private void M_note_YChanged(object sender, double a)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Y"));
		}
		
		private void M_note_XChanged(object sender, double a)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("X"));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MaxWidth"));
		}

		private void M_note_TextChanged(object sender, string a)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Text"));
		}
		
		
		private void M_note_ScaleChanged(object sender, double a)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextScale"));
		}
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		public string Text
		{
			get { return m_note.Text; }
			set {
				if (Text == value) return;
				// A pending position command is passed to the stage and dropped, so the following
				// text edits get their own command.
				if (m_editPositionCommand != null)
				{
					m_stage.executeCommand(m_editPositionCommand);
					m_editPositionCommand = null;
				}
				bool executeCommand = false;
				if (m_editTextCommand == null)
				{
					executeCommand = true;
					m_editTextCommand = new EditStageNoteCommand(m_stage.Model, m_note);
				}
				m_note.Text = value;
				// The snapshot is taken after every change, so a command created on an earlier
				// edit keeps up with the latest text; it is executed only when it was just
				// created.
				m_editTextCommand.takeSnapshot();
				if (executeCommand)
				{
					m_stage.executeCommand(m_editTextCommand);
				}
			}
		}
		
		public event EventHandler StartMove;
		public void startMove()
		{
			StartMove?.Invoke(this, new EventArgs());
		}

		public event EventHandler RequestDelete;
		public void delete()
		{
			RequestDelete?.Invoke(this, new EventArgs());
		}
		
		public event EventHandler LostFocus;
		public void lostFocus()
		{
			// Clearing both commands means the next edit after this starts a fresh command.
			if (m_editTextCommand != null) 		m_editTextCommand = null;
			if (m_editPositionCommand != null) 	m_editPositionCommand = null;
			LostFocus?.Invoke(this, new EventArgs());	
		}
		
		
		
		public void goToScale()
		{
			// ZoomLevel is the inverse of the note scale: TextScale 2 gives 0.5, and a TextScale
			// of 0 gives infinity through double division.
			m_stage.ZoomLevel = 1 / TextScale;
		}
		
		/// <class>
		/// Horizontal position of the note in Stage space.
		/// </class>
		public double X
		{
			get
			{
				return m_note.X;
			}
			set
			{
				if (X == value) return;
				bool executePositoinCommand = beforeEditingPosition();
				m_note.X = value;
				m_editPositionCommand.takeSnapshot();
				if (executePositoinCommand)
				{
					m_stage.executeCommand(m_editPositionCommand);
				}
			}
		}
		
		/// <summary>
		/// Width left to the stage's right edge, in note units: stage width 1000, X 200, TextScale
		/// 2 gives 400.
		/// </summary>
		public double MaxWidth { get { return (m_stage.Width - X) / TextScale; } }
		
		public double MinWidth => 65 * ButtonScale;
		/// <class>
		/// Vertical position of the note in Stage space.
		/// </class>
		public double Y
		{
			get
			{
				return m_note.Y;
			}
			set
			{
				if (Y == value) return;
				bool executePositoinCommand = beforeEditingPosition();
				m_note.Y = value;
				m_editPositionCommand.takeSnapshot();
				if (executePositoinCommand)
				{
					m_stage.executeCommand(m_editPositionCommand);
				}
			}
		}
		
		public double TextScale { get { return m_note.Scale; } }
		
		/// <summary>
		/// Divided by TextScale to offset the note's scaling: ButtonScale 2 and TextScale 0.5 give
		/// 60.
		/// </summary>
		public double TextMinWidth => 15 * ButtonScale / TextScale;
		
		public double TextMinHeight => 15 * ButtonScale / TextScale;

		public double ButtonScale
		{
			get { return m_buttonScale; }
			set {
				if (m_buttonScale == value) return;
				m_buttonScale = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonScale"));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MinWidth"));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextMinWidth"));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TextMinHeight"));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ButtonMargin"));
			}
		}
		
		/// <summary>
		/// Shifts the buttons upward by 26 units per ButtonScale: 1.5 gives a top margin of -39.
		/// </summary>
		public Thickness ButtonMargin => new Thickness(0, ButtonScale * -26, 0, 0);
		
		/// <summary>
		///  Snapshot the current position before editing is done
		/// </summary>
		private bool beforeEditingPosition()
		{
			if (m_editTextCommand != null)
			{
				m_stage.executeCommand(m_editTextCommand);
				m_editTextCommand = null;
			}
			if (m_editPositionCommand == null)
			{
				m_editPositionCommand =	new EditStageNoteCommand(m_stage.Model, m_note);
				return true;
			}
			else {
				return false;
			}
		}
	
	}
}
