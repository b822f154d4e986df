using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace TalmeZa.View
{
    /// <summary>
    /// Converter of a boolean to a visibility value 
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// bool to Visibility conversion
        /// </summary>
        /// <param name="value">bool value to convert</param>
        /// <param name="targetType">visibility type</param>
        /// <param name="parameter">If the parameter is "I", then the inverse of the value is returned</param>
        /// <param name="culture">culture</param>
        /// <returns>Visibility value</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the exact string "I" reverses the value; any other parameter, including null,
            // does not.
            bool isReversed = ((parameter as string) == "I");
            // A value that is not a bool, including null, throws here.
            bool val = (bool)value;
            if (isReversed)
                val = !val;
            // False gives Collapsed rather than Hidden, so the element takes up no layout space.
            return val ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// Converting back a visibility value to a boolean is useless, let's do nothing
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture)
        {
            // The binding is meant to flow one way only; this always returns Collapsed whatever
            // the input.
            return Visibility.Collapsed;
        }
        #endregion
    }

    /// <summary>
    /// Puts the element for a true value in front of its siblings. The value 10000 is a fixed
    /// number meant to sit above the ordinary value 1.
    /// </summary>
    public class BoolToZIndexConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// bool to ZIndex conversion
        /// </summary>
        /// <param name="value">bool value to convert</param>
        /// <param name="targetType">ZIndex type</param>
        /// <param name="parameter">unused</param>
        /// <param name="culture">culture</param>
        /// <returns>ZIndex value</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a bool, including null, throws here.
            if ((bool)value)
                return 10000;
            else
                return 1;
        }


        /// <summary>
        /// Converting back a ZIndex value to a boolean is useless, let's do nothing
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return false;
        }
        #endregion
    }
}
