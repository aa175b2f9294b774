/*
 * Exposes a progress display's state as dependency properties, so a host can bind file counts,
 * percent progress, error totals, network status, colors, display strings and cancel and error
 * commands onto the control. Each property is registered with no metadata, callbacks, coercion or
 * validation, so it holds its type's default until set, and the class computes nothing from any
 * value. Every wrapper property only forwards to GetValue or SetValue on its static field, so
 * state lives in the dependency property system and not in instance fields. The constructor only
 * calls InitializeComponent, which builds the control's visual tree from its paired XAML.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolraBex.Progress
{
    /// <summary>
    /// Interaction logic for ProgressArea.xaml
    /// </summary>
    public partial class ProgressArea : UserControl
    {
        /// <summary>
        /// No property is assigned here, so each one starts at its registered type default: null
        /// for strings and commands, 0 for counts, false for flags.
        /// </summary>
        public ProgressArea()
        {
            // Builds the visual tree declared in the paired XAML; without this call the control
            // shows no content.
            InitializeComponent();
        }

        /// <summary>
        /// Bindings and styles resolve the property through the name string passed to Register, so
        /// that string must stay identical to the wrapper property's name.
        /// </summary>
        public static readonly DependencyProperty _cancelButtonDisplayString
            = DependencyProperty.Register("CancelButtonDisplayString", typeof(string), typeof(ProgressArea));

        /// <summary>
        /// WPF bindings and markup may set the value through SetValue without calling this wrapper,
        /// so logic added to a getter or setter would not run for bound values; a property-changed
        /// callback in registered metadata would.
        /// </summary>
        public string CancelButtonDisplayString
        {
            get { return (string)GetValue(_cancelButtonDisplayString); }
            set { SetValue(_cancelButtonDisplayString, value); }
        }

        /// <summary>
        /// Registered as long, so SetValue rejects values of other types. An int assigned through
        /// the wrapper is widened first, but SetValue(_currentlyTransferringFileNumber, 3) throws
        /// because 3 is boxed as an int.
        /// </summary>
        public static readonly DependencyProperty _currentlyTransferringFileNumber
            = DependencyProperty.Register("CurrentlyTransferringFileNumber", typeof(long), typeof(ProgressArea));

        public long CurrentlyTransferringFileNumber
        {
            get { return (long)GetValue(_currentlyTransferringFileNumber); }
            set { SetValue(_currentlyTransferringFileNumber, value); }
        }

        /// <summary>
        /// Registered as int with no range check, so a value such as 150 or -5 is stored as given.
        /// </summary>
        public static readonly DependencyProperty _currentProgress
            = DependencyProperty.Register("CurrentProgress", typeof(int), typeof(ProgressArea));

        public int CurrentProgress
        {
            // Unboxing to int works before any assignment because the value-type default 0 is
            // returned.
            get { return (int)GetValue(_currentProgress); }
            set { SetValue(_currentProgress, value); }
        }

        /// <summary>
        /// Starts at 0; nothing in this class increments or resets it.
        /// </summary>
        public static readonly DependencyProperty _errorCount =
            DependencyProperty.Register("ErrorCount", typeof(int), typeof(ProgressArea));

        public int ErrorCount
        {
            get { return (int)GetValue(_errorCount); }
            set { SetValue(_errorCount, value); }
        }

        public static readonly DependencyProperty _errorDisplayString =
            DependencyProperty.Register("ErrorDisplayString", typeof(string), typeof(ProgressArea));

        public string ErrorDisplayString
        {
            get { return (string)GetValue(_errorDisplayString); }
            set { SetValue(_errorDisplayString, value); }
        }

        /// <summary>
        /// Only stores a converter object; this class never calls it. FormattedProcessedBytes and
        /// FormattedTotalBytes, by contrast, take strings that are already formatted.
        /// </summary>
        public static readonly DependencyProperty _fileSizeConverter
            = DependencyProperty.Register("FileSizeConverter", 
                                          typeof(System.Windows.Data.IValueConverter), 
                                          typeof(ProgressArea));

        public System.Windows.Data.IValueConverter FileSizeConverter
        {
            get { return (System.Windows.Data.IValueConverter)GetValue(_fileSizeConverter); }
            set { SetValue(_fileSizeConverter, value); }
        }

        public static readonly DependencyProperty _formattedProcessedBytes =
            DependencyProperty.Register("FormattedProcessedBytes", typeof(string), typeof(ProgressArea));

        public string FormattedProcessedBytes
        {
            get { return (string)GetValue(_formattedProcessedBytes); }
            set { SetValue(_formattedProcessedBytes, value); }
        }

        public static readonly DependencyProperty _formattedTotalBytes =
            DependencyProperty.Register("FormattedTotalBytes", typeof(string), typeof(ProgressArea));

        public string FormattedTotalBytes
        {
            get { return (string)GetValue(_formattedTotalBytes); }
            set { SetValue(_formattedTotalBytes, value); }
        }

        /// <summary>
        /// Defaults to false, so a control whose host never sets it reads as having no network.
        /// </summary>
        public static readonly DependencyProperty _isNetworkAvailable
            = DependencyProperty.Register("IsNetworkAvailable", typeof(bool), typeof(ProgressArea));

        public bool IsNetworkAvailable
        {
            get { return (bool)GetValue(_isNetworkAvailable); }
            set { SetValue(_isNetworkAvailable, value); }
        }

        public static readonly DependencyProperty _networkUnavailableDisplayString =
            DependencyProperty.Register("NetworkUnavailableDisplayString", typeof(string), typeof(ProgressArea));

        public string NetworkUnavailableDisplayString
        {
            get { return (string)GetValue(_networkUnavailableDisplayString); }
            set { SetValue(_networkUnavailableDisplayString, value); }
        }

        /// <summary>
        /// No default color is given in metadata, so an unset color is the Color struct's default
        /// value until the host assigns one.
        /// </summary>
        public static readonly DependencyProperty _progressBarBackgroundColor =
            DependencyProperty.Register("ProgressBarBackgroundColor", typeof(System.Windows.Media.Color), typeof(ProgressArea));

        public System.Windows.Media.Color ProgressBarBackgroundColor
        {
            get { return (Color)GetValue(_progressBarBackgroundColor); }
            set { SetValue(_progressBarBackgroundColor, value); }
        }

        public static readonly DependencyProperty _progressBarFillColor =
            DependencyProperty.Register("ProgressBarFillColor", typeof(System.Windows.Media.Color), typeof(ProgressArea));

        public System.Windows.Media.Color ProgressBarFillColor
        {
            get { return (Color)GetValue(_progressBarFillColor); }
            set { SetValue(_progressBarFillColor, value); }
        }

        /// <summary>
        /// Defaults to false, so the bar is determinate unless this is set.
        /// </summary>
        public static readonly DependencyProperty _progressBarIsIndeterminate
            = DependencyProperty.Register("ProgressBarIsIndeterminate", typeof(bool), typeof(ProgressArea));

        public bool ProgressBarIsIndeterminate
        {
            get { return (bool)GetValue(_progressBarIsIndeterminate); }
            set { SetValue(_progressBarIsIndeterminate, value); }
        }

        /// <summary>
        /// Stored only; this class never executes the command or checks CanExecute, and it is null
        /// until assigned.
        /// </summary>
        public static readonly DependencyProperty _progressCancelCommand
            = DependencyProperty.Register("ProgressCancelCommand", typeof(ICommand), typeof(ProgressArea));

        public ICommand ProgressCancelCommand
        {
            get { return (ICommand)GetValue(_progressCancelCommand); }
            set { SetValue(_progressCancelCommand, value); }
        }

        // Errors
        public static readonly DependencyProperty _progressErrorsCommand
            = DependencyProperty.Register("ProgressErrorsCommand", typeof(ICommand), typeof(ProgressArea));

        /// <summary>
        /// Same as ProgressCancelCommand: held for binding and null by default.
        /// </summary>
        public ICommand ProgressErrorsCommand
        {
            get { return (ICommand)GetValue(_progressErrorsCommand); }
            set { SetValue(_progressErrorsCommand, value); }
        }

        public static readonly DependencyProperty _progressSeperatorDisplayString =
            DependencyProperty.Register("ProgressSeperatorDisplayString", typeof(string), typeof(ProgressArea));

        public string ProgressSeperatorDisplayString
        {
            get { return (string)GetValue(_progressSeperatorDisplayString); }
            set { SetValue(_progressSeperatorDisplayString, value); }
        }

        /// <summary>
        /// Registered as long to match CurrentlyTransferringFileNumber, so file counts are not
        /// limited to the int range that CurrentProgress uses.
        /// </summary>
        public static readonly DependencyProperty _totalFilesToTransfer =
            DependencyProperty.Register("TotalFilesToTransfer", typeof(long), typeof(ProgressArea));

        public long TotalFilesToTransfer
        {
            get { return (long)GetValue(_totalFilesToTransfer); }
            set { SetValue(_totalFilesToTransfer, value); }
        }

        public static readonly DependencyProperty _transferringFileOrPath =
            DependencyProperty.Register("TransferringFileOrPath", typeof(string), typeof(ProgressArea));

        /// <summary>
        /// Single string for the item being transferred; nothing here checks whether it names a
        /// file or a path.
        /// </summary>
        public string TransferringFileOrPath
        {
            get { return (string)GetValue(_transferringFileOrPath); }
            set { SetValue(_transferringFileOrPath, value); }
        }

        public static readonly DependencyProperty _transferType
            = DependencyProperty.Register("TransferType", typeof(string), typeof(ProgressArea));

        /// <summary>
        /// TransferType and TransferTypeDisplayString are independent strings; setting one does not
        /// update the other.
        /// </summary>
        public string TransferType
        {
            get { return (string)GetValue(_transferType); }
            set { SetValue(_transferType, value); }
        }

        public static readonly DependencyProperty _transferTypeDisplayString
            = DependencyProperty.Register("TransferTypeDisplayString", typeof(string), typeof(ProgressArea));

        public string TransferTypeDisplayString
        {
            get { return (string)GetValue(_transferTypeDisplayString); }
            set { SetValue(_transferTypeDisplayString, value); }
        }

        /// <summary>
        /// Like the other display strings, it defaults to null and is stored unchanged.
        /// </summary>
        public static readonly DependencyProperty _viewErrorDetailsDisplayString =
            DependencyProperty.Register("ViewErrorDetailsDisplayString", typeof(string), typeof(ProgressArea));

        public string ViewErrorDetailsDisplayString
        {
            get { return (string)GetValue(_viewErrorDetailsDisplayString); }
            set { SetValue(_viewErrorDetailsDisplayString, value); }
        }
    }
}
