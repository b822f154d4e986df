/*
 * A dialog for putting a set of strips in order. It keeps two independent copies of the strips:
 * one in the order given and one sorted by SelectionOrder. The order box chooses which copy the
 * list view shows. Dragging a row moves the item only within the copy on screen. After the dialog
 * closes with a true DialogResult, OrderedStrips gives a snapshot of whichever copy is shown.
 * Window position is shared by all instances through a static field.
 */
using ELM.ViewModel.Stage;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WPF.JoshSmith.ServiceProviders.UI;

namespace ELM.View.Stage
{
	/// <summary>
	/// Interaction logic for RePatchWindow.xaml
	/// </summary>
	public partial class RePatchWindow : MahApps.Metro.Controls.MetroWindow
	{
		/// <summary>
		/// Separate collections, so reordering one by drag leaves the other unchanged when the user
		/// switches order modes.
		/// </summary>
		private ObservableCollection<StripViewModel> m_stripsListOrder;
		private ObservableCollection<StripViewModel> m_stripsSelectionOrder;
		private ListViewDragDropManager<StripViewModel> m_dragMgr;
		/// <summary>
		/// Static, so the position saved on close is restored the next time any RePatchWindow
		/// opens.
		/// </summary>
		private static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();

		public RePatchWindow(IEnumerable<StripViewModel> strips)
		{
			InitializeComponent();
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this.Owner = Application.Current.MainWindow;

			this.Title = Localizer.T(Texts.re_patch, Texts.stage_section);
			this.setTexts(Localizer.T(Texts.re_patch, Texts.stage_section));
			m_lastWindowPosition.restore(this);

			m_stripsListOrder = new ObservableCollection<StripViewModel>(strips);
			// OrderBy is stable, so strips with equal SelectionOrder keep their incoming relative
			// order.
			m_stripsSelectionOrder = new ObservableCollection<StripViewModel>(strips.OrderBy(a => a.SelectionOrder));
			this.strips.ItemsSource = m_stripsListOrder;

			closeBtn.Click += CloseBtn_Click;
			okBtn.Click += OkBtn_Click;
			this.strips.SelectionChanged += Strips_SelectionChanged;

			orderBox.SelectionChanged += OrderBox_SelectionChanged;

			m_dragMgr = new ListViewDragDropManager<StripViewModel>(this.strips);
			m_dragMgr.ShowDragAdorner = true;
			m_dragMgr.DragAdornerOpacity = 0.7;
			m_dragMgr.ProcessDrop += m_dragMgr_ProcessDrop;
		}

		public void setTexts(string action)
		{
			okBtn.Content = action;
		}

		private void OrderBox_SelectionChanged(object sender, SelectionChangedEventArgs a)
		{
			// Index 0 means list order; any other index shows the selection-order copy.
			if (orderBox.SelectedIndex == 0)
				strips.ItemsSource = m_stripsListOrder;
			else
				strips.ItemsSource = m_stripsSelectionOrder;
		}

		/// <summary>
		/// Only marks the newly selected strip; nothing here deselects the previous one.
		/// </summary>
		private void Strips_SelectionChanged(object sender, SelectionChangedEventArgs a)
		{
			(strips.SelectedItem as StripViewModel)?.select(true);
		}

		public List<StripViewModel> OrderedStrips
		{
			// Copies whatever collection is currently shown, so the result depends on the order
			// box and on any drags.
			get { return new List<StripViewModel>(strips.ItemsSource as ObservableCollection<StripViewModel>); }
		}

		/// <summary>
		/// Moving within the bound ObservableCollection updates the list view through its change
		/// notifications.
		/// </summary>
		private void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<StripViewModel> a)
		{
			(strips.ItemsSource as ObservableCollection<StripViewModel>).Move(a.OldIndex, a.NewIndex);
		}

		private void OkBtn_Click(object sender, RoutedEventArgs a)
		{
			this.DialogResult = true;
			Close();
		}

		private void CloseBtn_Click(object sender, RoutedEventArgs a)
		{
			this.DialogResult = false;
			Close();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Runs for OK, Cancel and title-bar closes alike, so the position is always saved.
			m_lastWindowPosition.save(this);
			base.OnClosing(e);
		}
	}
}
