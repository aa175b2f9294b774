namespace SolraBex.Graphics
{
    using System;
    using System.Globalization;
    using System.Windows;

    /// <summary>
    /// Looks a resource up by key from an element: values[0] is the element, values[1] the key. A
    /// key that is not found gives null.
    /// </summary>
    public class DynamicResourceConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return ((FrameworkElement)values[0]).TryFindResource(values[1]);
        }
    }
}
