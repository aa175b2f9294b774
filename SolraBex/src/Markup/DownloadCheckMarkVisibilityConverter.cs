using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SolraBex.Markup
{
   /// <summary>
   /// Hides the Check mark image when the DownloadCancelledWarningCount value is greater than 0, or visible if 0.
   /// </summary>
   class DownloadCheckMarkVisibilityConverter : IValueConverter
   {
      public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
      {
         int downloadCancelledWarningCount = ( int )value;

         if ( downloadCancelledWarningCount > 0 )
         {
            return Visibility.Collapsed;
         }

         return Visibility.Visible;
      }

      public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
      {
         throw new NotSupportedException();
      }
   }
}
