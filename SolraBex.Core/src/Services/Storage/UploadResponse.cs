/*
 * Carries the result of a file upload: the base request status, the item being uploaded, and an
 * upload-specific status for finer detail.
 */
using SolraBex.UXModels.Transfer.Items;

namespace SolraBex.Services.Storage
{
	public class UploadResponse: ServiceResponse 
	{
		public UploadResponse(FileUploadItem uploadItem) : this(RequestStatus.Unknown, uploadItem)
		{
		}

		public UploadResponse(RequestStatus status, FileUploadItem uploadItem) : base(status)
		{
			FileUploadItem = uploadItem;	
		}

		public FileUploadItem FileUploadItem { get; set; }

		public UploadStatus UploadStatus { get; set; }

		/// <summary>
		/// Reports an oversize file as a Fatal request with FileTooLarge.
		/// </summary>
		public static UploadResponse TooLargeResponse(FileUploadItem uploadItem)
		{
			return new UploadResponse (RequestStatus.Fatal, uploadItem) {
				UploadStatus = UploadStatus.FileTooLarge
			};
		}
	}
}
