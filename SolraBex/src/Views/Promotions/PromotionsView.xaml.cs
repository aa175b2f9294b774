using System.Windows;
using System.Windows.Media;
using SolraBex.ViewModels.Promotions;

namespace SolraBex.Views.Promotions
{
    /// <summary>
    /// Shows the promotion page in the view model's browser. The screen's DPI is handed to the view
    /// model once the window is loaded, so the page can be zoomed to match.
    /// </summary>
    public partial class PromotionsView : Window
    {
        public PromotionsView(PromotionsViewModel viewModel)
        {
            InitializeComponent();
            BrowserHost.Content = viewModel.Browser;
            Loaded += (s, e) => viewModel.DpiValue = VisualTreeHelper.GetDpi(this).PixelsPerInchX;
        }
    }
}
