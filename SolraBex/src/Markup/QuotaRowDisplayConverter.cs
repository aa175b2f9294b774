/*
 * Turns four Visibility values, two for each of two rows, into a single row height. The height is
 * 38 when any of the four is Visible and 0 otherwise. ConvertBack returns null, so only one-way
 * bindings are supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolraBex.Markup
{
    public class QuotaRowDisplayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Needs at least four values, each a boxed Visibility; anything else throws. Example:
            // Collapsed, Hidden, Collapsed, Visible gives 38. Hidden, Hidden, Collapsed, Collapsed
            // gives 0, because Hidden counts as not shown.
            Visibility row1T1Display = (Visibility)values[0];
            Visibility row1T2Display = (Visibility)values[1];
            Visibility row2T1Display = (Visibility)values[2];
            Visibility row2T2Display = (Visibility)values[3];

            if (row1T1Display == Visibility.Visible || row1T2Display == Visibility.Visible)
            {
                return new GridLength(38);
            }

            if (row2T1Display == Visibility.Visible || row2T2Display == Visibility.Visible)
            {
                return new GridLength(38);
            }

            return new GridLength(0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
