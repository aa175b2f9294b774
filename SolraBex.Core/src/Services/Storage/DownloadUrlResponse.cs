/*
 * Service response carrying a download URL string; constructing with a URL sets Success status,
 * while the default and status-only constructors leave DownloadURL null.
 */
using System;

namespace SolraBex.Services.Storage
{
    public class DownloadUrlResponse : ServiceResponse
    {
        public string DownloadURL { get; set; }

        public DownloadUrlResponse()
            : base()
        {
        }

        public DownloadUrlResponse(RequestStatus status)
            : base(status)
        {
        }

        public DownloadUrlResponse(String downloadURL)
            : base(RequestStatus.Success)
        {
            this.DownloadURL = downloadURL;
        }
    }
}
