/*
 * Holds the heading, title and error list that an error window shows for a transfer, all fixed
 * when the object is constructed.
 */
using SolraBex.ViewModels.Transfer;
using Platform.Diagnostics;
using System.Collections.Generic;

namespace SolraBex.ViewModels
{
    public class ErrorWindowViewModel
    {
        public ErrorWindowViewModel(TransferViewModel transferViewModel, string heading, string title)
        {
            // GetErrors is called once, here, and each argument passes through Require.IsNotNull
            // before it is stored.
            Errors = Require.IsNotNull(transferViewModel, "transferViewModel").GetErrors();
            Heading = Require.IsNotNull(heading, "heading");
            Title = Require.IsNotNull(title, "title");
        }

        public IEnumerable<UXModels.Transfer.TransferError> Errors { get; private set; }

        public string Heading { get; private set; }

        public string Title { get; private set; }
    }
}
