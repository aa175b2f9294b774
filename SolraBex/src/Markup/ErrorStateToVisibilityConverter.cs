using System.Windows.Data;

namespace SolraBex.Markup
{
    public partial class ErrorStateToVisibilityConverter : IValueConverter
    {
    }
}
