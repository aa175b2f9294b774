/*
 * Converts a bound file path into that file's associated shell icon as a 32-by-32 image, and
 * supports one-way binding only. Images are cached in a static dictionary keyed by file extension
 * and shared by every instance, so later paths with the same extension reuse the first image. When
 * extraction fails, the failure is logged and the converter returns DependencyProperty.UnsetValue.
 */
namespace SolraBex.Markup
{
    using SolraBex.Diagnostics.Logging;
    using Platform.Diagnostics;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public class PathToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string path = value as string;
            if ( Assume.IsNotNullOrEmpty( path, "Empty path to file" ) )
            {
                try
                {
                    String key = Path.GetExtension( path );
                    // Executables bypass the cache and are extracted every time, because each file
                    // can carry its own icon. Their entry is overwritten on each call. For
                    // example, a.txt then b.txt extracts once, while a.exe then b.exe extracts
                    // twice.
                    if ( !_imageCache.ContainsKey( key ) || key.Equals( ".exe", StringComparison.OrdinalIgnoreCase ) )
                    {
                        using ( Icon iconForFile = Icon.ExtractAssociatedIcon( path ) )
                        {
                            // The bitmap is built from the icon handle before the using block
                            // disposes the Icon.
                            _imageCache[ key ] = Imaging.CreateBitmapSourceFromHIcon( iconForFile.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight( 32, 32 ) );
                        }
                    }

                    return _imageCache[ key ];
                }
                catch ( Exception e )
                {
                    // Only the exception type and path are logged, and the method then falls
                    // through to UnsetValue.
                    _log.Event( LogEvents.IconExtractionFailure, e.GetType(), path );
                }
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static class LogEvents
        {
            public static readonly LogEventTemplate IconExtractionFailure = new LogEventTemplate.Builder { Level = Level.Warn, Name = "IconExtractionFailure", Message = "exceptionType={0}, path={1}" }.Build();
        }

        private static Dictionary<string, ImageSource > _imageCache = new Dictionary<string, ImageSource>();

        private static Logger _log = LogManager.GetLogger( typeof( PathToImageConverter ) );
    }
}
