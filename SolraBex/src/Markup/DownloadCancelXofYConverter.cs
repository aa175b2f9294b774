/*
 * Builds the download-cancelled status line for a multi-binding. The first value is the completed
 * count as a long, and the second is the requested count as an int. Both counts are formatted with
 * thousands separators and placed into the translated message.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SolraBex.Translations;

namespace SolraBex.Markup
{
   /// <summary>
   /// Generates the download cancellation message, using the provided download count and download progress.
   /// </summary>
   class DownloadCancelXofYConverter : IMultiValueConverter
   {
      public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
      {
         // The boxed types must match exactly. An int in the first slot fails the long test, and
         // the converter then returns an empty string.
         if ( ( values [0] is long ) && ( values [1] is Int32 ) )
         {
            string statusMessage = Translate.cloud_drive_desktop_growl_download_canceled_pt_2;
            long completedFiles = ( ( long )values [0] );
            int requestedFiles = ( ( Int32 )values [1] );
            // The requested count fills {0} and the completed count fills {1}. For example, 1234
            // and 56 become "1,234" and "56". The format uses the thread's current culture, not
            // the culture argument.
            return string.Format( statusMessage, requestedFiles.ToString( "n0" ), completedFiles.ToString( "n0" ) );
         }
         return string.Empty;
      }

      /// <summary>
      /// The binding is one-way, so ConvertBack returns null.
      /// </summary>
      public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
      {
         return null;
      }
   }
}
