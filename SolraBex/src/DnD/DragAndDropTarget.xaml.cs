using System.Windows.Controls;

namespace SolraBex.DnD
{
    /// <summary>
    /// The drop zone of the main view, bound to UploadViewModel: it invites a drop (SambaMainView
    /// handles the drop itself), offers a folder picker and the link to the files on the web.
    /// </summary>
    public partial class DragAndDropTarget : UserControl
    {
        public DragAndDropTarget()
        {
            InitializeComponent();
        }
    }
}
