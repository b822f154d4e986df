/*
 * Shows the stage preview scaled to fit the control at the stage's aspect ratio, with two media
 * layers placed by transform matrices from the view model. OnRenderSizeChanged resizes the canvas
 * and both media layers. It then reapplies both matrices, which the Media1MatrixChanged and
 * Media2MatrixChanged handlers also rebuild. Dispose detaches those handlers and releases the
 * canvas shader effect.
 */
using ELM.ViewModel.Stage;
using System;
using System.Windows;
using System.Windows.Media;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for BigLivePreviewControl.xaml
    /// </summary>
    public partial class BigLivePreviewControl : System.Windows.Controls.UserControl, IDisposable
    {
        StageViewModel m_viewModel;

        public BigLivePreviewControl(StageViewModel viewModel)
        {
            InitializeComponent();
            m_viewModel = viewModel;
            m_viewModel.Media1MatrixChanged += M_viewModel_Media1MatrixChanged;
            m_viewModel.Media2MatrixChanged += M_viewModel_Media2MatrixChanged;

            DataContext = viewModel;
        }

        private void M_viewModel_Media1MatrixChanged(object? sender, EventArgs a)
        {
            media1Matrix.Matrix = computeMatrixForSize(m_viewModel.Media1Matrix, canvas.Width, canvas.Height);
        }

        private void M_viewModel_Media2MatrixChanged(object? sender, EventArgs a)
        {
            media2Matrix.Matrix = computeMatrixForSize(m_viewModel.Media2Matrix, canvas.Width, canvas.Height);
        }

        /// <summary>
        /// Matrix is a struct, so this changes a copy. Only the offsets are converted from stage
        /// units to canvas units; scale and skew stay as they are. For example, OffsetX 960 on a
        /// 1920-wide stage with an 800-wide canvas becomes 400.
        /// </summary>
        Matrix computeMatrixForSize(Matrix matrix, double width, double height)
        {
            matrix.OffsetX = (matrix.OffsetX / m_viewModel.Width) * width;
            matrix.OffsetY = (matrix.OffsetY / m_viewModel.Height) * height;
            return matrix;
        }

        public StageViewModel ViewModel { get { return m_viewModel; } }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            var newSize = sizeInfo.NewSize;

            ViewConstants.computeSizeToFitIn((double)m_viewModel.Width / m_viewModel.Height,
                newSize.Width, newSize.Height, out var width, out var height);

            canvas.Width = width;
            canvas.Height = height;
            media1.Width = media1Canvas.Width = width;
            media1.Height = media1Canvas.Height = height;
            media2.Width = media2Canvas.Width = width;
            media2.Height = media2Canvas.Height = height;
            // Both matrices depend on the canvas size, so they are rebuilt after every resize and
            // not only when the view model raises its events.
            M_viewModel_Media1MatrixChanged(null, default);
            M_viewModel_Media2MatrixChanged(null, default);
        }

        public void Dispose()
        {
            m_viewModel.Media1MatrixChanged -= M_viewModel_Media1MatrixChanged;
            m_viewModel.Media2MatrixChanged -= M_viewModel_Media2MatrixChanged;
            ViewConstants.disposeShaderEffectRGBFilter(canvas);
        }
    }
}
