/*
 * Classes that Newtonsoft.Json fills from the getAccountDetails and getEndpointsExternal JSON
 * replies, with wrapper classes mirroring the reply's nesting. The constructors pre-create nested
 * objects, so a reply that omits an outer level keeps these defaults rather than leaving nulls.
 * HttpADriveAccountService reads only CustomerId and the endpoint map.
 */
using System.Collections.Generic;

namespace SolraBex.Services.Account.Types
{
	public class GADWrapper
	{
		public GADWrapper()
		{
			this.GetAccountDetailsResponse = new GetAccountDetailsResponse();
		}

		public GetAccountDetailsResponse GetAccountDetailsResponse { get; set; }
	}

	public class GetAccountDetailsResponse
	{
		public GetAccountDetailsResponse()
		{
			this.GetAccountDetailsResult = new GetAccountDetailsResult();
		}

		public GetAccountDetailsResult GetAccountDetailsResult { get; set; }
		/// <summary>
		/// Not pre-created, so it stays null when the reply has no ResponseMetadata.
		/// </summary>
		public ResponseMetadata ResponseMetadata { get; set; }
	}

	public class GetAccountDetailsResult
	{
		public string AccountStatusReason { get; set; }
		public long Capacity { get; set; }
		public long CreationDate { get; set; }
		public string CustomerId { get; set; }
		public long FreeSpace { get; set; }
		public long LastUpdatedDate { get; set; }
		public long ObjectCountAvailable { get; set; }
		public long ObjectCountCapacity { get; set; }
		public long ObjectCountOverage { get; set; }
		public long ObjectCountUsage { get; set; }
		public long Overage { get; set; }
		public string SharingStatus { get; set; }
		public string Status { get; set; }
		/// <summary>
		/// Each entry is a free-form string map rather than a typed object.
		/// </summary>
		public Dictionary<string, string>[] StatusChangeList { get; set; }
		public Dictionary<string, string>[] StorageDetails { get; set; }
		public string SubscriptionId { get; set; }
		public string TermsOfUse { get; set; }
		public bool UnlimitedMusicFlag { get; set; }
		public long Usage { get; set; }
	}

	public class GEEWrapper
	{
		public GEEWrapper()
		{
			this.GetEndpointsExternalResponse = new GetEndpointsExternalResponse();
		}

		public GetEndpointsExternalResponse GetEndpointsExternalResponse { get; set; }
	}
	public class GetEndpointsExternalResponse
	{
		public GetEndpointsExternalResponse()
		{
			this.GetEndpointsExternalResult = new Dictionary<string, string>();
		}

		/// <summary>
		/// A flat string map; the caller reads the configured endpoint key and "customerExists"
		/// from it, and any other entries pass through unused.
		/// </summary>
		public Dictionary<string, string> GetEndpointsExternalResult { get; set; }

		public ResponseMetadata ResponseMetadata { get; set; }
	}

	public class ResponseMetadata
	{
		public string RequestId { get; set; }
	}
}
