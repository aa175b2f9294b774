/*
 * Shows an error dialog bound to an ErrorWindowViewModel. The constructor sets the view model as
 * DataContext, wires the OK button to a command that closes the window, and prepends the system
 * warning icon to the top panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using SolraBex.ViewModels;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;
using Platform.Diagnostics;
using System.Reactive.Concurrency;
using System.Drawing;

namespace SolraBex.Views.Errors
{
    // <summary>
    // Interaction logic for ErrorWindow.xaml
    // </summary>
    public partial class ErrorWindow : Window{
        private const int warningIconHeight = 32;
        private const int warningIconWidth = 32;

        private readonly ErrorWindowViewModel _viewModel;

        public ReactiveCommand CloseCommand { get; private set; }

        public ErrorWindow(ErrorWindowViewModel viewModel){
            Require.IsNotNull(viewModel, "errorWindowViewModel");
            _viewModel = viewModel;
            DataContext = _viewModel;
            // Must run before OKCloseButton and TopErrorWindowPanel are used, because those named
            // elements are created when the XAML loads.
            InitializeComponent();

            CloseCommand = new ReactiveCommand();
            // Close runs on RxApp.MainThreadScheduler because a WPF window may only be closed from
            // the thread that owns it.
            CloseCommand.RegisterAsyncAction(_ => Close(), RxApp.MainThreadScheduler);
            OKCloseButton.Command = CloseCommand;

            // Get warning system icon and insert it into the top window panel
            Icon warningIcon = SystemIcons.Warning;
            // The GDI icon handle is converted to a WPF bitmap sized 32 by 32; Int32Rect.Empty
            // takes the whole icon rather than a cropped area.
            System.Windows.Controls.Image warningElement = new System.Windows.Controls.Image
            {
                Width = warningIconWidth,
                Height = warningIconHeight,
                Source = Imaging.CreateBitmapSourceFromHIcon
                (warningIcon.Handle,Int32Rect.Empty,BitmapSizeOptions.FromWidthAndHeight(warningIconWidth,warningIconHeight))
            };
            // Index 0 puts the icon ahead of the panel's existing children, so it appears first.
            TopErrorWindowPanel.Children.Insert(0, warningElement);
        }
    }
}
