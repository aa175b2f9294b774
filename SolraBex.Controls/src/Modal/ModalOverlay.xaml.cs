/*
 * Holds a modal's header and body elements and the overlay's width and height as dependency
 * properties, so styles and bindings can set them. Showing and hiding works by switching the whole
 * control's Visibility.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolraBex.Modal
{
    /// <summary>
    ///     Interaction logic for ModalOverlay.xaml
    /// </summary>
    public partial class ModalOverlay : UserControl
    {
        /// <summary>
        /// Registered without metadata, so both content properties start as null and both size
        /// properties start at 0.0.
        /// </summary>
        public static readonly DependencyProperty _modalContent =
            DependencyProperty.Register("ModalContent",
                typeof (UIElement), typeof (ModalOverlay));

        public static readonly DependencyProperty _modalHeaderContent =
            DependencyProperty.Register("ModalHeaderContent",
                typeof (UIElement), typeof (ModalOverlay));

        public static readonly DependencyProperty _overlayHeight =
            DependencyProperty.Register("OverlayHeight",
                typeof (double), typeof (ModalOverlay));

        public static readonly DependencyProperty _overlayWidth =
            DependencyProperty.Register("OverlayWidth",
                typeof (double), typeof (ModalOverlay));

        public ModalOverlay()
        {
            InitializeComponent();
        }

        public UIElement ModalContent
        {
            // Reads with as, so an unset value comes back as null instead of throwing.
            get { return GetValue(_modalContent) as UIElement; }
            set { SetValue(_modalContent, value); }
        }

        public UIElement ModalHeaderContent
        {
            get { return GetValue(_modalHeaderContent) as UIElement; }
            set { SetValue(_modalHeaderContent, value); }
        }

        public double OverlayHeight
        {
            // The unboxing cast does not fail before any set, because the default is the boxed
            // double 0.0 rather than null.
            get { return (double) GetValue(_overlayHeight); }
            set { SetValue(_overlayHeight, value); }
        }

        public double OverlayWidth
        {
            get { return (double) GetValue(_overlayWidth); }
            set { SetValue(_overlayWidth, value); }
        }

        /// <summary>
        /// Hidden rather than Collapsed: the overlay stops drawing and taking input but keeps its
        /// layout space, so showing it again does not shift its neighbours.
        /// </summary>
        public void HideModal()
        {
            Visibility = Visibility.Hidden;
        }

        public void ShowModal()
        {
            Visibility = Visibility.Visible;
        }
    }
}
