/*
 * A view for one stage in the 3D display. It shows the stage name, lets callers set its font size,
 * and swaps the name and background brushes from theme resources when IsSelected changes.
 * ViewModel returns the DataContext as a StageWithZViewModel, or null if it is another type.
 */
using ELM.ViewModel.Stage;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELM.View.Stage
{
	/// <summary>
	/// Interaction logic for Stage3DIndividualView.xaml
	/// </summary>
	public partial class Stage3DIndividualView: UserControl
	{
		private bool m_isSelected;
		public Stage3DIndividualView()
		{
			InitializeComponent();
		}

		public void setFontSize(double size)
		{
			stageNameBox.FontSize = size;
		}

		public bool IsSelected
		{
			get
			{
				return m_isSelected;
			}
			set
			{
				// Returns early so brushes are looked up only on a real change.
				if (m_isSelected == value)
					return;
				
				m_isSelected = value;
				if (value)
				{
					// FindResource throws if a key is missing; the as cast then yields null for a
					// non-Brush value.
					stageNameBox.Foreground = this.FindResource("MahApps.Brushes.ThemeForeground") as Brush;
					containerGrid.Background = this.FindResource("MahApps.Brushes.ThemeBackground1") as Brush;
				}
				else
                {
					stageNameBox.Foreground = this.FindResource("MahApps.Brushes.Gray4") as Brush;
					containerGrid.Background = this.FindResource("MahApps.Brushes.Background") as Brush;
				}
			}
		}

		public StageWithZViewModel ViewModel
		{
			get { return DataContext as StageWithZViewModel; }
		}
	}
}
