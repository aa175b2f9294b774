/*
 * Connects the StorageService base to the CDSService that the constructor builds from the given
 * authentication, client provider, cancellation token and network detector. File transfers are
 * handed to the transfer items themselves, together with the stored detector. Campaign requests go
 * to the service with the stored token unless the caller passes another one. Writes to CdsDatabase
 * go through one retry helper, which holds the database's async lock around each attempt. The
 * private helpers check that one path is a leading part of another and read a property stored
 * under the service's friendly name.
 */
using SolraBex.Services.CDS;
using SolraBex.UXModels;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using Platform.Diagnostics;
using Platform.Utility;
using SolraBex.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Services.Authentication;

namespace SolraBex.Services.Storage.CDS
{
	public partial class CDSStorageService : StorageService
	{
		private readonly CancellationToken _cancellationToken;

		private readonly NetworkDetector _detector;

		public bool EnumeratingCloud { get; set; }

		public CDSService Service { get; private set; }

		public CDSStorageService(CDSAuthentication cdsAuthentication, AuthenticatedClientProvider authenticatedClientProvider, CancellationToken cancellationToken, NetworkDetector detector)
		{
			Require.IsNotNull(cdsAuthentication, () => cdsAuthentication);
			Require.IsNotNull(authenticatedClientProvider, () => authenticatedClientProvider);
			// The stored token is the fallback for calls that pass none, such as GetCampaignAsync,
			// and it is also given to the CDSService.
			_cancellationToken = Require.IsNotNull(cancellationToken, () => cancellationToken);
			Service = new CDSService(cdsAuthentication, authenticatedClientProvider, _cancellationToken, detector);
			_detector = detector;
		}

		/// <summary>
		/// Downloads the item's node through DownloadFileAsync(CDSNode); the byte counts written come back.
		/// </summary>
		public IObservable<long> DownloadFileAsync(FileDownloadItem downloadItem)
		{
			return downloadItem.Transfer(_detector);
		}

		/// <summary>
		/// Uploads the item through UploadAsync; its size comes back once it ends.
		/// </summary>
		public IObservable<long> UploadFileAsync(FileUploadItem uploadItem)
		{
			return uploadItem.Transfer(_detector);
		}

		/// <summary>
		/// UploadAsync knows no way to resolve a clash (it reports ObjectConflict), so only None is taken.
		/// </summary>
		public IObservable<long> UploadFileAsync(FileUploadItem uploadItem, ConflictResolution resolution)
		{
			if (resolution != ConflictResolution.None)
			{
				return Observable.Throw<long>(new NotImplementedException(resolution.ToString()));
			}

			return UploadFileAsync(uploadItem);
		}

		public async Task<CDSResponse<CDSCampaignResponse>> GetCampaignAsync(CancellationToken? cancellationTokenNullable = null)
		{
			// A null argument falls back to the token given at construction.
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			return await Service.GetCampaignAsync(cancellationToken);
		}

		public void ResetCache()
		{
			CdsDatabase.RootNodeReset();
			CdsDatabase.Clear();
		}

		public Task AddToDatabaseBulkWithRetry(IEnumerable<CDSNode> nodes)
		{
			// The lambda captures the nodes sequence, so each retry passes the same sequence to
			// AddBulk again.
			return AddToDatabaseWithRetry(() => CdsDatabase.AddBulk(nodes));
		}

		public Task AddToDatabaseWithRetry(CDSNode node)
		{
			return AddToDatabaseWithRetry(() => CdsDatabase.Add(node));
		}

		/// <summary>
		/// Makes up to 7 attempts 500 ms apart until the action completes without throwing; the
		/// seventh failure is passed on to the caller through the returned task. The lock is
		/// released in finally so a failed attempt cannot block the next one.
		/// </summary>
		private async Task AddToDatabaseWithRetry(Action addToDatabase)
		{
			var retry = true;
			var attempts = 0;
			do
			{
				try
				{
					// A failure while waiting for the lock is caught by the outer handler. The
					// inner try is never entered in that case, so nothing is released for a lock
					// that was never taken.
					await CdsDatabase.AsyncLock.WaitAsync();
					try
					{
						addToDatabase();
						retry = false;
					}
					finally
					{
						CdsDatabase.AsyncLock.Release();
					}
				}
				catch (Exception exception)
				{
					_log.Event(LogEvents.UnhandledException, exception, RuntimeUtility.MethodName());
					// attempts counts failures. Failures one to six each wait and loop again. On
					// the seventh failure the counter becomes 7, which is greater than 6, so the
					// exception is rethrown.
					if (++attempts > 6) throw;
					await Task.Delay(TimeSpan.FromMilliseconds(500));
				}
			} while (retry);
		}

		/// <summary>
		/// Returns how many leading elements subPath shares with targetPath, which is the index of
		/// the next target element. For target elements [a, b, c], sub elements [a, b] give 2, and
		/// [a, x] throw. A null or empty subPath gives 0.
		/// </summary>
		private int AdvancePathIndex(string targetPath, string subPath)
		{
			if (string.IsNullOrEmpty(subPath) == false)
			{
				var targetPathElements = targetPath.Split(DirectorySeparator);
				var subPathElements = subPath.Split(DirectorySeparator);
				// Checking the lengths first keeps the loop below from indexing past the end of
				// targetPathElements.
				if (subPathElements.Length > targetPathElements.Length)
				{
					var exceptionMsg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Sub path ('{0}') elements ({1}) exceed target path ('{2}') elements ({3})",
						subPath, subPathElements.Length, // sub path vars
						targetPath, targetPathElements.Length); // target path vars
					throw new ArgumentException(exceptionMsg);
				}
				for (var elementIndex = 0; elementIndex < subPathElements.Length; elementIndex++)
				{
					if (targetPathElements[elementIndex] != subPathElements[elementIndex])
					{
						var exceptionMsg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Sub path ('{0}'), element {1} ('{2}'), does not equal target path ('{3}'), element {1} ('{4}').",
							subPath, elementIndex, subPathElements[elementIndex], // sub path vars
							targetPath, targetPathElements[elementIndex]); // target path vars
						throw new ArgumentException(exceptionMsg);
					}
				}
				return subPathElements.Length;
			}
			else
			{
				return 0;
			}
		}

		private string GetPropertyFromMetadata(string property, CDSDataItem metadata)
		{
			Require.IsNotNull(property, () => property);
			Require.IsNotNull(metadata, () => metadata);
			string value;
			bool found = false;
			var key = Service.FriendlyName;
			// Properties are nested, first under the service's friendly name and then under the
			// property name. A null or empty map, or a missing key at either level, leaves the
			// value null.
			if (metadata.properties != null && metadata.properties.Count > 0 && metadata.properties.TryGetValue(key, out _) && metadata.properties[key].TryGetValue(property, out value))
			{
				found = true;
			}
			else
			{
				value = null;
			}


			if (found == false)
			{
				value = null;
			}

			return value;
		}
	}
}
