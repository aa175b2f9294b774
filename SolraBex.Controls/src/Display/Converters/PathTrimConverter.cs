/*
 * Shortens a backslash-separated path so it fits an available width, keeping as many trailing
 * segments as fit and putting an ellipsis in front of them. The second binding value is the width.
 * Text is measured with FormattedText, using the FontFamily and FontSize setters of the Style
 * passed as the third value. If the whole path fits, it is returned unchanged. Otherwise segments
 * are added from the end, right to left, until the next one would overflow. Conversion is one-way
 * only.
 */
namespace  SolraBex.Display.Converters
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    public class PathTrimConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A fixed amount counted as used from the start, plus a margin for each separator;
            // both are compared with the available width together with the measured segment
            // widths.
            double usedWidth = 35;
            double pathSeparatorMargin = 2;
            string sRet = "";

            FlowDirection fd = FlowDirection.LeftToRight;
            if (culture.TextInfo.IsRightToLeft)
                fd = FlowDirection.RightToLeft;

            // This returns before values[1] and values[2] are cast, so they need not be valid when
            // the path is unset or null.
            if (values[0] == DependencyProperty.UnsetValue || null == values[0])
                return "";

            string sPath = values[0].ToString();
            double width = (double)values[1];

            #region Measure the string

            // The style's own Setters must include FontFamily and FontSize, because First() throws
            // if either one is missing.
            Style style = (Style)values[2];
            var styleFontFamily = from singleStyleProperty in style.Setters
                                  where singleStyleProperty is Setter && ((Setter)singleStyleProperty).Property.Name == "FontFamily"
                                  select singleStyleProperty;

            var fontfamily = ((Setter)styleFontFamily.First()).Value;

            Typeface typeface = new Typeface(fontfamily.ToString());

            var styleFontSize = from singleStyleProperty in style.Setters
                                where singleStyleProperty is Setter && ((Setter)singleStyleProperty).Property.Name == "FontSize"
                                select singleStyleProperty;

            var fontSizeValue = (double)((Setter)styleFontSize.First()).Value;

            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            FormattedText formattedText = new FormattedText(sPath, culture, fd, typeface, fontSizeValue, brush);

            double pathWidth = formattedText.Width;
            #endregion

            //If enough room to display, return string as-is
            if (pathWidth <= width)
                return sPath;

            string[] pathChunks = sPath.Split('\\');
            // The last segment is always kept, even if it alone is wider than the available width.
            string lastChunk = pathChunks[pathChunks.Length - 1];
            sRet = lastChunk;
            FormattedText lastChunkText = new FormattedText(lastChunk, culture, fd, typeface, fontSizeValue, brush);

            double lastChunkLength = lastChunkText.Width;

            usedWidth += pathSeparatorMargin;
            usedWidth += lastChunkLength;

            for (int i = pathChunks.Length - 2; i >= 0; i--)
            {
                string current = pathChunks[i];
                FormattedText currentText = new FormattedText(current, culture, fd, typeface, fontSizeValue, brush);

                // Example: width 200, used 35+2+60=97 after the last chunk; a 10-wide segment
                // gives 107 ≤ 200 and is kept (used 119). The loop stops at the first segment that
                // overflows, so earlier, narrower segments are never tried.
                if (usedWidth + currentText.Width > width)
                    break;

                sRet = current + "\\" + sRet;
                usedWidth += pathSeparatorMargin;
                usedWidth += currentText.Width;
            }

            string ellipsis = "...";
            // The ellipsis is added even when the loop kept every segment, because the loop's sums
            // leave out the ellipsis and backslash widths.
            sRet = ellipsis + "\\" + sRet;

            return sRet;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
