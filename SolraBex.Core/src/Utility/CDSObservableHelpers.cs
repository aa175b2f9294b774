/*
 * Turns a stream of CDS responses into a stream of their content. A Success response passes its
 * Content on, and any other status ends the stream with CdsRequestFailedException carrying the
 * response.
 */
using SolraBex.Services;
using SolraBex.Services.CDS;
using System;
using System.Reactive.Linq;

namespace SolraBex.Utility
{
	public static class CDSObservableHelpers
	{
		public class CdsRequestFailedException<TContent> : Exception
		{
			public CdsRequestFailedException(CDSResponse<TContent> response) : base("CDS Request failed.")
			{
				Response = response;
			}

			public CDSResponse<TContent> Response { get; private set; }
		}

		public static IObservable<TContent> RetryCDSRequest<TContent>(this IObservable<CDSResponse<TContent>> responseObs, int retryCount = 1)
		{
			// Rx Retry counts the first subscription, so the default of 1 makes a single attempt,
			// and each extra count resubscribes after a failure.
			return responseObs
				.UnwrapCDSRequest(1)
				.Retry(retryCount);
		}

		public static IObservable<TContent> UnwrapCDSRequest<TContent>(this IObservable<CDSResponse<TContent>> responseObs, int retryCount = 1)
		{
			return responseObs.Select((response) =>
			{
				if (response.Status == RequestStatus.Success)
				{
					return response.Content;
				}
				else
				{
					throw new CdsRequestFailedException<TContent>(response);
				}
			});
		}
	}
}
