namespace  SolraBex.Display.Converters
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    
    public class LowercaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-string value makes prop null, and null is shown as empty.
            string prop = value as string;
            // Display uses the invariant culture, but ConvertBack uses the binding culture, so a
            // round trip can differ for culture-sensitive letters.
            return prop?.ToLowerInvariant();
        }
        

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string prop = value as string;
            return prop?.ToLower(culture);
        }

    }

    public class UppercaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string prop = value as string;
            // Same as the lowercase case: invariant forward, culture-specific back, and a
            // null or non-string value gives null.
            return prop?.ToUpperInvariant();
        }
        

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string prop = value as string;
            return prop?.ToUpper(culture);
        }

    }
}
