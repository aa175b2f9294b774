/*
 * Shows a notification with a fixed body, a border and a close control, all styled through
 * dependency properties that bindings and styles set. It registers the same styling and close
 * properties as Growl, but separately for this type, and has no dynamic content building. Its body
 * is whatever UIElement is assigned to GrowlContent. The property wrappers only forward to
 * GetValue and SetValue, and a mouse button handler runs GrowlCloseCommand when one is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ReactiveUI.Legacy;

namespace SolraBex.Notification
{
    public partial class NotificationBox : UserControl
    {
        /// <summary>
        /// With no metadata the default is TextAlignment.Left.
        /// </summary>
        public static readonly DependencyProperty _contentAlignment =
            DependencyProperty.Register("ContentAlignment",
                typeof (TextAlignment), typeof (NotificationBox));

        public static readonly DependencyProperty _growlBackground =
            DependencyProperty.Register("GrowlBackground",
                typeof (Brush), typeof (NotificationBox));

        /// <summary>
        /// The default brush is parsed once, when the class is initialized, and that single object
        /// serves every NotificationBox that sets no border.
        /// </summary>
        public static readonly DependencyProperty _growlBorder =
            DependencyProperty.Register("GrowlBorder",
                typeof (Brush), typeof (NotificationBox), new PropertyMetadata(new BrushConverter().ConvertFrom("#b3ceeb")));

        /// <summary>
        /// Registered as int without metadata, so thickness and, below, corner radius start at 0.
        /// </summary>
        public static readonly DependencyProperty _growlBorderThickness =
            DependencyProperty.Register("GrowlBorderThickness",
                typeof (int), typeof (NotificationBox));

        /// <summary>
        /// Holds a legacy ReactiveUI command that is null until set; CloseGrowl checks for that
        /// before running it.
        /// </summary>
        public static readonly DependencyProperty _growlCloseCommand =
            DependencyProperty.Register("GrowlCloseCommand",
                typeof (ReactiveCommand), typeof (NotificationBox));

        public static readonly DependencyProperty _growlCloseIcon =
            DependencyProperty.Register("GrowlCloseIcon",
                typeof (Visual), typeof (NotificationBox));

        public static readonly DependencyProperty _growlContent =
            DependencyProperty.Register("GrowlContent",
                typeof (UIElement), typeof (NotificationBox));

        public static readonly DependencyProperty _growlCornerRadius =
            DependencyProperty.Register("GrowlCornerRadius",
                typeof (int), typeof (NotificationBox));

        public static readonly DependencyProperty _growlHeight =
            DependencyProperty.Register("GrowlHeight",
                typeof (double), typeof (NotificationBox));

        public NotificationBox()
        {
            InitializeComponent();
        }

        public TextAlignment ContentAlignment
        {
            get { return (TextAlignment) GetValue(_contentAlignment); }
            set { SetValue(_contentAlignment, value); }
        }

        public Brush GrowlBackground
        {
            get { return (Brush) GetValue(_growlBackground); }
            set { SetValue(_growlBackground, value); }
        }

        public Brush GrowlBorder
        {
            // Uses as, so a value that is not a Brush reads as null instead of throwing.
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

        /// <summary>
        /// A double with no metadata, so it reads 0.0 until set.
        /// </summary>
        public double GrowlHeight
        {
            get { return (double) GetValue(_growlHeight); }
            set { SetValue(_growlHeight, value); }
        }

        /// <summary>
        /// Runs the close command with a null parameter and ignores the mouse event when no command
        /// is set. The command decides what closing means, because this method does not hide the
        /// control.
        /// </summary>
        private void CloseGrowl(object sender, MouseButtonEventArgs e)
        {
            if (GrowlCloseCommand != null)
            {
                GrowlCloseCommand.Execute(null);
            }
        }
    }
}
