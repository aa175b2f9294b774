/*
 * Shows a notification whose body is either a UIElement given through GrowlContent or one built
 * from the DynamicContent string, with link markup turned into clickable hyperlinks. Every setting
 * is a dependency property, so styles and bindings drive the look, and the property wrappers only
 * forward to GetValue and SetValue. The markdown builder scans DynamicContent with a regular
 * expression. It turns the text before each link into a TextBlock and each link into a Hyperlink
 * whose command comes from DynamicLinks, then assigns the resulting panel to GrowlContent. A mouse
 * button handler runs GrowlCloseCommand when one is set.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ReactiveUI.Legacy;

namespace SolraBex.Notification
{
    public partial class Growl : UserControl
    {
        /// <summary>
        /// With no metadata the default is TextAlignment.Left, the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty _contentAlignment =
            DependencyProperty.Register("ContentAlignment",
                typeof (TextAlignment), typeof (Growl));

        public static readonly DependencyProperty _dynamicallyGenerateContent =
            DependencyProperty.Register("DynamicallyGenerateContent",
                typeof (bool), typeof (Growl), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to an empty string rather than null, so the markdown builder can read Length
        /// and call Regex.Matches even when nothing has been set.
        /// </summary>
        public static readonly DependencyProperty _dynamicContent =
            DependencyProperty.Register("DynamicContent",
                typeof (string), typeof (Growl), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Defaults to GrowlDynamicContentFormat.None.
        /// </summary>
        public static readonly DependencyProperty _dynamicContentFormat =
            DependencyProperty.Register("DynamicContentFormat",
                typeof (GrowlDynamicContentFormat), typeof (Growl),
                new PropertyMetadata(GrowlDynamicContentFormat.None));

        /// <summary>
        /// Maps a link's display text to the command it runs. It has no default and is null until
        /// set, so it must be set before DynamicContent with a link is built into content.
        /// </summary>
        public static readonly DependencyProperty _dynamicLinks =
            DependencyProperty.Register("DynamicLinks",
                typeof (Dictionary<string, ICommand>),
                typeof (Growl));

        public static readonly DependencyProperty _growlBackground =
            DependencyProperty.Register("GrowlBackground",
                typeof (Brush), typeof (Growl));

        /// <summary>
        /// The default brush is parsed by BrushConverter once, when the class is initialized, and
        /// that single object is the default for every Growl that sets no border.
        /// </summary>
        public static readonly DependencyProperty _growlBorder =
            DependencyProperty.Register("GrowlBorder",
                typeof (Brush), typeof (Growl), new PropertyMetadata(new BrushConverter().ConvertFrom("#b3ceeb")));

        /// <summary>
        /// An int with no metadata, so it is 0 until set; GrowlCornerRadius below behaves the same
        /// way.
        /// </summary>
        public static readonly DependencyProperty _growlBorderThickness =
            DependencyProperty.Register("GrowlBorderThickness",
                typeof (int), typeof (Growl));

        public static readonly DependencyProperty _growlCloseCommand =
            DependencyProperty.Register("GrowlCloseCommand",
                typeof (ReactiveCommand), typeof (Growl));

        public static readonly DependencyProperty _growlCloseIcon =
            DependencyProperty.Register("GrowlCloseIcon",
                typeof (Visual), typeof (Growl));

        public static readonly DependencyProperty _growlContent =
            DependencyProperty.Register("GrowlContent",
                typeof (UIElement), typeof (Growl));

        public static readonly DependencyProperty _growlCornerRadius =
            DependencyProperty.Register("GrowlCornerRadius",
                typeof (int), typeof (Growl));

        public static readonly DependencyProperty _growlHeight =
            DependencyProperty.Register("GrowlHeight",
                typeof (double), typeof (Growl));

        /// <summary>
        /// Typed as Visibility rather than bool, so Hidden keeps the icon's layout space while
        /// Collapsed frees it. The default is Visible.
        /// </summary>
        public static readonly DependencyProperty _showCloseIcon =
            DependencyProperty.Register("ShowCloseIcon",
                typeof (Visibility), typeof (Growl), new PropertyMetadata(Visibility.Visible));

        public Growl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bindings, styles and XAML call SetValue directly and skip these wrappers, so logic added
        /// to any setter here would not run for them.
        /// </summary>
        public TextAlignment ContentAlignment
        {
            get { return (TextAlignment) GetValue(_contentAlignment); }
            set { SetValue(_contentAlignment, value); }
        }

        public bool DynamicallyGenerateContent
        {
            get { return (bool) GetValue(_dynamicallyGenerateContent); }
            set { SetValue(_dynamicallyGenerateContent, value); }
        }

        public string DynamicContent
        {
            get { return (string) GetValue(_dynamicContent); }
            set { SetValue(_dynamicContent, value); }
        }

        public GrowlDynamicContentFormat DynamicContentFormat
        {
            get { return (GrowlDynamicContentFormat) GetValue(_dynamicContentFormat); }
            set { SetValue(_dynamicContentFormat, value); }
        }

        public Dictionary<string, ICommand> DynamicLinks
        {
            get { return (Dictionary<string, ICommand>) GetValue(_dynamicLinks); }
            set { SetValue(_dynamicLinks, value); }
        }

        public Brush GrowlBackground
        {
            get { return (Brush) GetValue(_growlBackground); }
            set { SetValue(_growlBackground, value); }
        }

        public Brush GrowlBorder
        {
            // Uses as rather than a cast, so a value that is not a Brush reads as null instead of
            // throwing.
            get { return GetValue(_growlBorder) as Brush; }
            set { SetValue(_growlBorder, value); }
        }

        public int GrowlBorderThickness
        {
            get { return (int) GetValue(_growlBorderThickness); }
            set { SetValue(_growlBorderThickness, value); }
        }

        public ReactiveCommand GrowlCloseCommand
        {
            get { return (ReactiveCommand) GetValue(_growlCloseCommand); }
            set { SetValue(_growlCloseCommand, value); }
        }

        public Visual GrowlCloseIcon
        {
            get { return (Visual) GetValue(_growlCloseIcon); }
            set { SetValue(_growlCloseIcon, value); }
        }

        public UIElement GrowlContent
        {
            get { return (UIElement) GetValue(_growlContent); }
            set { SetValue(_growlContent, value); }
        }

        public int GrowlCornerRadius
        {
            get { return (int) GetValue(_growlCornerRadius); }
            set { SetValue(_growlCornerRadius, value); }
        }

        public double GrowlHeight
        {
            get { return (double) GetValue(_growlHeight); }
            set { SetValue(_growlHeight, value); }
        }

        public Visibility ShowCloseIcon
        {
            get { return (Visibility) GetValue(_showCloseIcon); }
            set { SetValue(_showCloseIcon, value); }
        }

        /// <summary>
        /// Runs the close command with a null parameter. With no command set the mouse event is
        /// ignored, and this method does not change the control's visibility itself.
        /// </summary>
        private void CloseGrowl(object sender, MouseButtonEventArgs e)
        {
            if (GrowlCloseCommand != null)
            {
                GrowlCloseCommand.Execute(null);
            }
        }

        /// <summary>
        /// Looks the command up by display text, not by linkId. TryGetValue leaves linkCommand null
        /// when the key is absent, so such a link renders but runs nothing. DynamicLinks must not
        /// be null here.
        /// </summary>
        private Hyperlink CreateHyperlinkFromString(string linkDisplay, string linkId)
        {
            ICommand linkCommand;
            DynamicLinks.TryGetValue(linkDisplay, out linkCommand);

            // Hyperlink is an inline, so the text goes in a Run here and the caller hosts the
            // Hyperlink in a TextBlock.
            return new Hyperlink(new Run(linkDisplay)) {Command = linkCommand};
        }

        /// <summary>
        /// Takes the characters from beginIndex up to but not including endIndex. For example, 0
        /// and 14 give the first 14 characters. endIndex below beginIndex throws.
        /// </summary>
        private TextBlock CreateTextBlockFromString(string content, int beginIndex, int endIndex)
        {
            var contentSubString = content.Substring(beginIndex, endIndex - beginIndex);
            return new TextBlock {Text = contentSubString};
        }

        private TextBlock CreateTextBlockFromString(string contentChunk)
        {
            return new TextBlock {Text = contentChunk};
        }

        private void GenerateContentFromHTML()
        {
            var dynamicContentWrapper = new StackPanel();
            var dynamicContentWrapPanel = new WrapPanel();

            var content = DynamicContent;
            var currentIndex = 0;

            do
            {
            } while (currentIndex < content.Length);
        }

        /// <summary>
        /// Runs the markdown build, whose finished panel replaces GrowlContent.
        /// </summary>
        private void GenerateContentFromMarkdown()
        {
            GenerateContentFromMarkdown(GrowlContent);
        }

        private void GenerateContentFromMarkdown(UIElement element)
        {
            // The WrapPanel lets the text and link blocks flow onto new lines as width runs out,
            // and the StackPanel is the single element handed to GrowlContent.
            var dynamicContentWrapper = new StackPanel();
            var dynamicContentWrapPanel = new WrapPanel();

            // A match is a non-blank word, then whitespace, then letters, digits, braces, dots,
            // commas and whitespace (any case, because of IgnoreCase). It is followed by [display]
            // and [id], with optional whitespace between the brackets. For "Upload failed [Retry now]
            // [retry]" the text is "Upload failed ", the display is "Retry now" and the id is
            // "retry". No quantifier is nested, so a bracket that is never closed fails fast.
            var markdownLinkPattern = @"(?<textBlockContent>\S+\s+[A-Z\d{}\.\,\s]*)\[(?<linkDisplayText>\w[\w\s]*)\]\s*\[(?<linkId>\w[\w\s]*)\]";

            string linkDisplayText, linkId, textBlockContent;
            TextBlock leftAlignedTextBlock;
            Hyperlink linkToDisplay;
            TextBlock rightAlignedTextBlock;

            // Each match adds two children in order: the text since the previous match, then the
            // link. Text after the last match (or a message with no link) ends the panel.
            var currentIndex = 0;
            foreach (
                Match match in Regex.Matches(DynamicContent, markdownLinkPattern, RegexOptions.IgnoreCase))
            {
                linkDisplayText = string.Empty;
                linkId = string.Empty;
                textBlockContent = string.Empty;

                textBlockContent = match.Groups["textBlockContent"].Value;
                linkDisplayText = match.Groups["linkDisplayText"].Value;
                linkId = match.Groups["linkId"].Value;

                // The block starts at the end of the previous match, so text that the pattern
                // skipped between matches is kept. For "Upload failed [Retry now] [retry]" the
                // match starts at 0 and textBlockContent has length 14, which gives characters 0
                // to 13.
                leftAlignedTextBlock = CreateTextBlockFromString(DynamicContent, currentIndex, match.Index + textBlockContent.Length);
                // In the same example the match length is 33, so currentIndex becomes 33, the
                // whole string, and no trailing block is added.
                currentIndex = match.Index + match.Length;
                linkToDisplay = CreateHyperlinkFromString(linkDisplayText, linkId);

                dynamicContentWrapPanel.Children.Add(leftAlignedTextBlock);

                // Panel children must be UIElements and a Hyperlink is not one, so the
                // TextBlock(Inline) constructor hosts it.
                rightAlignedTextBlock = new TextBlock(linkToDisplay);
                dynamicContentWrapPanel.Children.Add(rightAlignedTextBlock);
            }
            // Adds the text after the last link. For "Saved [Undo] [undo] to disk" the match ends
            // at 19 of 27, so " to disk" becomes a final block. With no match at all the whole
            // string is one block, and an empty string adds nothing.
            if (currentIndex < DynamicContent.Length)
                dynamicContentWrapPanel.Children.Add(CreateTextBlockFromString(DynamicContent, currentIndex, DynamicContent.Length));

            dynamicContentWrapper.Children.Add(dynamicContentWrapPanel);
            // Assigning this replaces any content set before.
            GrowlContent = dynamicContentWrapper;
        }
    }
}
