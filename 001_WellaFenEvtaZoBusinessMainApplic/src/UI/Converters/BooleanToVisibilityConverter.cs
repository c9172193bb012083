/*
 * Maps a bool to Visibility; the converter parameter decides which way round.
 */
using System;
using System.Windows;
using System.Windows.Data;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.Converters
{
    [ValueConversion(typeof (Boolean), typeof (Visibility))]
    public class BooleanToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var flag = (bool) value;
            // System.Convert.ToBoolean gives false for a null parameter and true for the string
            // "True". So with no parameter, true maps to Collapsed; with "True", true maps to
            // Visible.
            if (System.Convert.ToBoolean(parameter))
            {
                return flag ? Visibility.Visible : Visibility.Collapsed;
            }
            return flag ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A reverse binding always gets false, whatever the Visibility value is.
            return false;
        }

        #endregion
    }
}
