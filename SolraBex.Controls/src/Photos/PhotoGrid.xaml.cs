using System.Windows.Controls;

namespace SolraBex.Photos
{
    /// <summary>
    ///     Interaction logic for PhotoGrid.xaml
    /// </summary>
    public partial class PhotoGrid : UserControl
    {
        /// <summary>
        /// Exposes no properties; the constructor only loads the grid's markup.
        /// </summary>
        public PhotoGrid()
        {
            InitializeComponent();
        }
    }
}
