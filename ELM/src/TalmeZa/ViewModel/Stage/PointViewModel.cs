/*
 * Holds one point's X and Y coordinates and its first and last flags for data binding. Each setter
 * raises a change notification only when the new value differs from the stored one. The point also
 * keeps a fixed link to the StripViewModel it was created with.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using TalmeZa.Model;

namespace TalmeZa.ViewModel.Stage
{
    public class PointViewModel : ViewModelBase
    {
        #region private members

        private double x;

        private double y;

        private bool isFirst;

        private bool isLast;

        private StripViewModel stripViewModel;

        #endregion

        #region public

        /// <summary>
        /// Only X, Y and the strip link are set here, with no change notifications. IsFirst and
        /// IsLast start false until a caller sets them.
        /// </summary>
        public PointViewModel(double x, double y, StripViewModel stripViewModel)
        {
            this.x = x;
            this.y = y;
            this.stripViewModel = stripViewModel;
        }

        public double X
        {
            get { return x; }
            set
            {
                // This is an exact double comparison: assigning an identical value is skipped
                // silently, while any difference, however small, is stored and notified.
                if (x == value)
                    return;
                x = value;
                RaisePropertyChanged("X");
            }
        }


        public double Y
        {
            get { return y; }
            set
            {
                if (y == value)
                    return;
                y = value;
                RaisePropertyChanged("Y");
            }
        }


        public bool IsFirst
        {
            get { return isFirst; }
            set
            {
                if (isFirst == value)
                    return;
                isFirst = value;
                RaisePropertyChanged("IsFirst");
            }
        }


        public bool IsLast
        {
            get { return isLast; }
            set
            {
                if (isLast == value)
                    return;
                isLast = value;
                RaisePropertyChanged("IsLast");
            }
        }

        /// <summary>
        /// Read-only, so a point stays tied to the strip given at construction.
        /// </summary>
        public StripViewModel StripViewModel
        {
            get { return stripViewModel; }
        }
        #endregion
    }
}
