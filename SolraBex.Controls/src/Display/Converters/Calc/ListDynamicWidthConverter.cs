/*
 * A WPF binding converter that scales one way only: Convert turns the bound value and the
 * parameter into doubles and returns the percentage, while ConvertBack gives null for any input.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;

namespace SolraBex.Display.Converters.Calc
{
    /// <summary>
    /// Scales a bound value by a percentage given as the converter parameter. For example, value
    /// 400 with parameter "25" gives 100.
    /// </summary>
    public class ListDynamicWidthConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Explicitly implemented, so it is reached through IValueConverter, as the binding engine
        /// calls it, and not through the class itself.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing value or parameter yields 0.0 instead of throwing.
            if (value == null || parameter == null)
            {
                return 0d;
            }

            var value_double = System.Convert.ToDouble(value);
            var percent_double = System.Convert.ToDouble(parameter);

            // The percentage is applied as a fraction, so parameter "150" with value 80 gives 1.5
            // * 80 = 120.
            return (percent_double/100)*value_double;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1",
            Justification = "Just not implemented"),
         SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2",
             Justification = "Just not implemented"),
         SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3",
             Justification = "Just not implemented"),
         SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "4",
             Justification = "Just not implemented"),
         SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "5",
             Justification = "Just not implemented")]
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
