using System;
using System.Windows;
using System.Windows.Data;
namespace WellaFen.EvtaZo.Business.MainApplication.UI.Converters
{
    /// <summary>
    /// Maps true to Collapsed and false to Visible. A value that is not a bool throws on the cast.
    /// </summary>
    [ValueConversion(typeof (Boolean), typeof (Visibility))]
    public class BooleanToUnVisibilityConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool) value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any binding that writes back always receives false.
            return false;
        }

        #endregion
    }
}
