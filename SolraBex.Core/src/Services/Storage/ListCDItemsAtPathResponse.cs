/*
 * Service response holding a public CDItem list; the constructor leaves that list null.
 */
using System.Collections.Generic;
using SolraBex.DataObjects;

namespace SolraBex.Services.Storage
{
    public class ListCDItemsAtPathResponse : ServiceResponse
    {
        public List<CDItem> CloudDriveItems;

        public ListCDItemsAtPathResponse()
            : base() { }
    }
}
