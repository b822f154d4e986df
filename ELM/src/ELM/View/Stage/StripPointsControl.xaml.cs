/*
 * Draws a filled dot at each point on the bound strip's path and redraws when the view model
 * reports new points. On each DataContext change, the subscription moves from the old view model
 * to the new one, so only the current one triggers redraws.
 */
using System.Windows;
using System.Windows.Media;
using ELM.ViewModel.Stage;

namespace ELM.View.Stage
{
	public partial class StripPointsControl : FrameworkElement
	{
		static readonly Brush m_pointBrush = Application.Current.FindResource( "PointHighlightBrush" ) as Brush;

		public StripPointsControl()
		{
			InitializeComponent();
			this.DataContextChanged += StripView_DataContextChanged;
		}

		protected override void OnRender( DrawingContext dc )
		{
			if ( DataContext is null )
				return;

			// The radius is half the stroke, so a stroke of 4 gives dots 4 wide, matching the
			// path's width.
			double r = this.ViewModel.PathStrokeThickness / 2;
			foreach ( var pt in this.ViewModel.Model.Geometry.PointsOnPath )
				dc.DrawEllipse( m_pointBrush, null, pt, r, r );
		}

		private void StripView_DataContextChanged( object sender, DependencyPropertyChangedEventArgs args )
		{
			if ( args.OldValue is StripViewModel oldViewModel )
				oldViewModel.PointsOnPathUpdated -= newViewModel_PointsOnPathUpdated;

			if ( args.NewValue is StripViewModel newViewModel )
				newViewModel.PointsOnPathUpdated += newViewModel_PointsOnPathUpdated;
		}

		private void newViewModel_PointsOnPathUpdated( StripViewModel sender, Point[] points )
		{
			this.InvalidateVisual();
		}

		private StripViewModel ViewModel => ( DataContext as StripViewModel )!;
	}
}
