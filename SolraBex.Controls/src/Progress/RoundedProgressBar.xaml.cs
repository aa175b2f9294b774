/*
 * Holds a progress bar's state and colours as dependency properties: whether progress is
 * indeterminate, the amount and the background and fill colours. Bindings and styles set them, and
 * the wrappers only forward to GetValue and SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolraBex.Progress
{
    public partial class RoundedProgressBar : UserControl
    {
        /// <summary>
        /// Registered without metadata, so it starts false.
        /// </summary>
        public static readonly DependencyProperty _isIndeterminate =
            DependencyProperty.Register("IsIndeterminate",
                typeof (bool), typeof (RoundedProgressBar));

        /// <summary>
        /// A plain int with no coercion or validation callback, so any value, including a negative
        /// one, is stored as given. The default is 0.
        /// </summary>
        public static readonly DependencyProperty _progressAmount =
            DependencyProperty.Register("ProgressAmount",
                typeof (int), typeof (RoundedProgressBar));

        /// <summary>
        /// Typed as Color rather than Brush, and both colours default to default(Color), whose
        /// alpha is zero, so they are fully transparent until set.
        /// </summary>
        public static readonly DependencyProperty _progressBackground =
            DependencyProperty.Register("ProgressBackground",
                typeof (Color), typeof (RoundedProgressBar));

        public static readonly DependencyProperty _progressFill =
            DependencyProperty.Register("ProgressFill",
                typeof (Color), typeof (RoundedProgressBar));

        public RoundedProgressBar()
        {
            InitializeComponent();
        }

        public bool IsIndeterminate
        {
            get { return (bool) GetValue(_isIndeterminate); }
            set { SetValue(_isIndeterminate, value); }
        }

        public int ProgressAmount
        {
            get { return (int) GetValue(_progressAmount); }
            set { SetValue(_progressAmount, value); }
        }

        public Color ProgressBackground
        {
            get { return (Color) GetValue(_progressBackground); }
            set { SetValue(_progressBackground, value); }
        }

        public Color ProgressFill
        {
            get { return (Color) GetValue(_progressFill); }
            set { SetValue(_progressFill, value); }
        }
    }
}
