/*
 * Converts a Boolean into WPF Visibility with the sense inverted, so true collapses and false
 * shows; a "True" converter parameter flips the result back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvteTo.Agent
{
    [ValueConversion(typeof(Boolean), typeof(Boolean))]
    public class InvertBooleanToVisibilityConverter : IValueConverter
    {        
        /// <summary>
        /// Null, false or any non-Boolean value gives Visible; the parameter must be a string that
        /// Boolean.Parse accepts.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b = false;
            if (value is Boolean)
            {
                b = ((Boolean)value);
            }
            else if (value is Boolean?)
            {
                b = ((Boolean?)value) ?? false;
            }

            if ((parameter != null) && Boolean.Parse((String)parameter))
            {
                b = !b;
            }

            return b ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed and Hidden both map to true; Visible or a non-Visibility value maps to
            // false.
            bool b = (value is Visibility) && (((Visibility)value) != Visibility.Visible);
            if ((parameter != null) && System.Convert.ToBoolean(parameter))
            {
                b = !b;
            }

            return b;
        }
    }
}
