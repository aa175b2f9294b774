namespace SolraBex.Display
{
    using System;
    using System.Windows.Media;
    using System.Windows;
    using System.Linq;
    using System.Globalization;
    using System.Windows.Controls;

    /// <summary>
    /// Helper class to dynamically change UI elements
    /// </summary>
    public class StyleHelpers
    {
        
        /// <summary>
        /// Resolve the font for the current element
        /// </summary>
        /// <param name="el">UI element</param>
        public static string GetFontFamilyForElement(FrameworkElement el)
        {
            Style curStyle = el.Style;
            // The parent is read before the TextBlock check, so a parent that is not a
            // FrameworkElement throws even for a TextBlock.
            FrameworkElement parentEl = (FrameworkElement)el.Parent;

            //In case of textblocks, the font family is defined at the control level.
            //Converting to string avoids problems with Clipboard.SetText causing the application to crash
            if (el is TextBlock)
            {
                return ((TextBlock)el).FontFamily.ToString();
            }
            
            
            // For any other element both Parent and Style must be non-null, or this throws.
            Style parentStyle = parentEl.Style;
            var styleFontFamily = from singleStyleProperty in curStyle.Setters
                                  where singleStyleProperty is Setter && ((Setter)singleStyleProperty).Property.Name == "FontFamily"
                                  select singleStyleProperty;

            // The query is never null; only an empty result triggers the fallback to the parent
            // style's setters.
            if (styleFontFamily == null || styleFontFamily.Count() == 0)
            {
                if (parentStyle != null)
                {
                    styleFontFamily = from singleStyleProperty in parentStyle.Setters
                                      where singleStyleProperty is Setter && ((Setter)singleStyleProperty).Property.Name == "FontFamily"
                                      select singleStyleProperty;
                }
            }
            
            if (styleFontFamily != null && styleFontFamily.Count() > 0)
            {
                var fontfamily = ((Setter)styleFontFamily.First()).Value;
                return fontfamily.ToString();
            }
            else
                return null;
        }

        /// <summary>
        /// Get the line height of the font in the current element
        /// </summary>
        /// <param name="el">UI element</param>
        /// <param name="text">Text to display</param>
        /// <returns>Height of a line of text</returns>
        public static double GetFontHeightForElement(FrameworkElement el, string text, System.Globalization.CultureInfo culture)
        {
            FontFamily fontFamily = new FontFamily(GetFontFamilyForElement(el) ?? SystemFonts.MessageFontFamily.Source);
            double fontsize = GetFontSizeForElement(el);
            // Line height is the font size times the family's line-spacing ratio; for example size
            // 12 with LineSpacing 1.25 gives 15.
            return fontsize * fontFamily.LineSpacing;
        }

        /// <summary>
        /// Resolve the font size for the element
        /// </summary>
        /// <param name="el">UI element</param>
        public static double GetFontSizeForElement(FrameworkElement el)
        {
            Style curStyle = el.Style;

            //As for the font family, a textblock's font size is defined at the control level.
            if (el is TextBlock)
            {
                return ((TextBlock)el).FontSize;
            }

            var styleFontSize = from singleStyleProperty in curStyle.Setters
                                where singleStyleProperty is Setter && ((Setter)singleStyleProperty).Property.Name == "FontSize"
                                select singleStyleProperty;

            // For other elements only the element's own style is searched, with no parent
            // fallback; a missing FontSize setter throws.
            return (double)((Setter)styleFontSize.First()).Value;
        }

        /// <summary>
        /// Get the width of the font in the current element
        /// </summary>
        /// <param name="el">UI element</param>
        /// <param name="text">Text to display</param>
        /// <returns>Length of string in points</returns>
        public static double GetFontWidthForElement(FrameworkElement el, string text, System.Globalization.CultureInfo culture)
        {
            FormattedText formattedText = GetFormattedTextForCalculations(el, text, culture);

            return formattedText.Width;
        }

        protected static FormattedText GetFormattedTextForCalculations(FrameworkElement el, string text, System.Globalization.CultureInfo culture)
        {
            // Unused here; font family and size are resolved through the public helpers.
            Style curStyle = el.Style;

            FlowDirection fd = FlowDirection.LeftToRight;
            if (culture.TextInfo.IsRightToLeft)
                fd = FlowDirection.RightToLeft;

            Typeface typeface = new Typeface(GetFontFamilyForElement(el) ?? SystemFonts.MessageFontFamily.Source);
            
            double fontSize = GetFontSizeForElement(el);

            SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            // The brush has no effect on measurement; FormattedText just requires one.
            return new FormattedText(text, culture, fd, typeface, fontSize, brush);
        }
    }
}
