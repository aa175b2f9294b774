using System.Windows;
using System.Windows.Controls;

namespace SolraBex.Views.Main
{
    /// <summary>
    /// Interaction logic for BannerView.xaml
    /// </summary>
    public partial class BannerView : UserControl
    {
        public BannerView()
        {

            // Loads BannerView.xaml and creates the Banner grid; Banner stays null until this
            // runs.
            InitializeComponent();
        }
    }
}
