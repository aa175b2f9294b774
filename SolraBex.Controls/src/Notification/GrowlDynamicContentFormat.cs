using System.Windows;

namespace SolraBex.Notification
{
    /// <summary>
    /// Defines the format of dynamic content
    /// </summary>
    public enum GrowlDynamicContentFormat
    {
        /// <summary>
        /// No formatting of content
        /// </summary>
        None = 0,

        /// <summary>
        /// Use the Markdown format
        /// </summary>
        Markdown = 1,

        /// <summary>
        /// Use HTML format
        /// </summary>
        HTML = 2
    }
}
