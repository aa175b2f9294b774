/*
 * Maps the cancelled-download warning count to the visibility of its element. Any count above zero
 * collapses the element, and zero or a negative count shows it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolraBex.Markup
{
   class DownloadCompletedWithoutErrorsConverter : IValueConverter
   {
      public object Convert( object value, Type targetType,
         object parameter, CultureInfo culture )
      {
         // The direct unbox needs a boxed int. A long or a null value throws here.
         int downloadCancelledWarningCount = ( int )value;
         if ( downloadCancelledWarningCount > 0 )
         {
            return Visibility.Collapsed;
         }
         return Visibility.Visible;
      }

      public object ConvertBack( object value, Type targetType,
        object parameter, CultureInfo culture )
      {
         // Only one-way bindings are supported.
         throw new NotSupportedException();
      }
   }
}
