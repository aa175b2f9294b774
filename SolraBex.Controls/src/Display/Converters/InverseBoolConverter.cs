/*
 * Negates a boolean for WPF bindings in both directions, and shows a null source value as true.
 */
namespace  SolraBex.Display.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class InverseBoolConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return true;
            }
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unlike Convert, there is no null check here, so a null or non-bool value throws on
            // the cast.
            return !(bool)value;
        }

        #endregion
    }
}
