/*
 * A note's editing surface that forwards button clicks, double-clicks and focus loss to the
 * NoteViewModel in its DataContext. Its move and delete buttons show only while it holds focus. A
 * click anywhere on the control is redirected into the text box. A double-click that lands inside
 * a button is ignored, so it doesn't also fire the scale action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ELM.View.Stage.NoteOverlay
{
    /// <summary>
    /// Interaction logic for NoteControl.xaml
    /// </summary>
    public partial class NoteControl : UserControl
	{
		public NoteControl()
		{
			InitializeComponent();
			// Press mode raises Click on mouse down, so startMove is called at once instead of on
			// release.
			moveBtn.ClickMode = ClickMode.Press;
			moveBtn.Click += MoveBtn_Click;
			MouseLeftButtonDown += NoteControl_MouseLeftButtonDown;
			MouseDoubleClick += NoteControl_MouseDoubleClick;
			deleteBtn.Click += DeleteBtn_Click;
			GotFocus += NoteControl_GotFocus;
			LostFocus += NoteControl_LostFocus;
			deleteBtn.Visibility = moveBtn.Visibility = Visibility.Collapsed;
		}

		private void NoteControl_MouseDoubleClick(object sender, MouseButtonEventArgs a)
		{
			// Walks up from the element actually hit, so a double-click on either button, or on
			// anything inside one, is skipped.
			bool isOneParentOfType = this.isOneParentOfType<Button>(a.OriginalSource as DependencyObject);
			if (!isOneParentOfType)
			{
				ViewModel.goToScale();
				BringIntoView();
			}
		}

		/// <summary>
		/// The generic parameter named Type shadows System.Type here. The method returns true if
		/// obj or any visual ancestor is of that type, and false once the walk passes the root or
		/// obj is null.
		/// </summary>
		private bool isOneParentOfType<Type>(DependencyObject obj)
		{
			while (obj != null)
			{
				if (obj is Type)
				{
					return true;
				}
				obj = VisualTreeHelper.GetParent(obj);
			}
			return false;
		}

		public void edit()
		{
			// Focusing and select-all are handed to a deferred action with a 100 ms delay instead
			// of running immediately.
			SnappyFiltering.DeferredAction.Create(() =>
			{
				Focus();
				textBox.SelectAll();
				textBox.Focus();
			}).Defer(TimeSpan.FromMilliseconds(100.0));
		}

		private void NoteControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs a)
		{
			// Marking the click handled stops it from bubbling on, and focus goes to the text box
			// wherever the click landed.
			a.Handled = true;
			textBox.Focus();
		}

		private void MoveBtn_Click(object sender, RoutedEventArgs a)
		{
			ViewModel.startMove();
		}

		private void DeleteBtn_Click(object sender, RoutedEventArgs a)
		{
			ViewModel.delete();
		}

		private void NoteControl_LostFocus(object sender, RoutedEventArgs a)
		{
			ViewModel.lostFocus();
			deleteBtn.Visibility = moveBtn.Visibility = Visibility.Collapsed;
		}

		private void NoteControl_GotFocus(object sender, RoutedEventArgs a)
		{
			deleteBtn.Visibility = moveBtn.Visibility = Visibility.Visible;
		}

		private NoteViewModel ViewModel => base.DataContext as NoteViewModel;
	}
}
