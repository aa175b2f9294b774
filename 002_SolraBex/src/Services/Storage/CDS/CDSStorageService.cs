using SolraBex.Models.CDS;
using SolraBex.Models.Common;
using SolraBex.Services.CDS;
using SolraBex.Services.Miscellaneous;
using SolraBex.UXModels;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using Common.Models.Database.ModelExtensions;
using Platform.Diagnostics;
using Platform.Extensions;
using Platform.Models;
using Platform.Platform;
using Platform.Utility;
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
		private const string FileType = "FILE";

		private const string GroupType = "GROUP";

		private readonly CancellationToken _cancellationToken;

		public bool EnumeratingCloud { get; set; }

		public CDSService Service { get; private set; }

		public CDSStorageService(CDSAuthentication cdsAuthentication, AuthenticatedClientProvider authenticatedClientProvider, CancellationToken cancellationToken, NetworkDetector detector)
		{
			Require.IsNotNull(cdsAuthentication, () => cdsAuthentication);
			Require.IsNotNull(authenticatedClientProvider, () => authenticatedClientProvider);
			_cancellationToken = Require.IsNotNull(cancellationToken, () => cancellationToken);
			Service = new CDSService(cdsAuthentication, authenticatedClientProvider, _cancellationToken, detector);
		}

		public async Task<CDSResponse<Dictionary<string, CDSNode>>> CleanUpAccountAsync(CancellationToken? cancellationTokenNullable = null)
		{
			// A null token falls back to the one supplied at construction; the same pattern is
			// used throughout the class.
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			object postObject =
				new
					{
						filters = "kind:FOLDER",
						recursive = "true"
					};

			var response = await Service.SearchNodesPostAsync(postObject, cancellationToken);
			if (response.Success)
			{
				return new CDSResponse<Dictionary<string, CDSNode>>(response.Url, response.StatusCode);
			}
			else
			{
				return  new CDSResponse<Dictionary<string, CDSNode>>(response.Url, response.StatusCode);
			}

		}

		public async Task<CDSResponse<Stream>> DownloadFileAsync(CDSNode cdsNode, CancellationToken? cancellationTokenNullable = null)
		{
			// A null node gives status -1 and an empty URL without making a request.
			if (cdsNode == null) return new CDSResponse<Stream>(string.Empty, -1);
			
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;

			var request = Service.DownloadAsync(cdsNode.Id, true, cancellationToken);
			return await request;
		}

		public async Task EnumerateCloudAsync(CDSNode startNode, CancellationToken? cancellationTokenNullable = null, IObserver<CDSResponse<CDSNode>> observer = null)
		{
			EnumeratingCloud = true;
			
			char directorySeparator = DirectorySeparator;

			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;

			// ignoreConflicts=true lets the call succeed when the folder already exists, returning
			// the existing node instead of failing.
			var metadata = new CDSDataItem(null, "ignoreConflicts=true");
			var response = await Service.CreateFolderAsync(startNode.Path, Assets.DidacloudString, metadata);
			CDSNode rootFolderNode;
			if (response.Success)
			{
				rootFolderNode = response.Node;
			}
			else
			{
				return;
			}

			var rootChildrenQuery = await Service.GetChildrenAsync(rootFolderNode.Id);
			if (rootChildrenQuery.Success)
			{
				Dictionary<Func<string, string>, IEnumerable<CDSNode>> sorted;
				IEnumerable<CDSNode> rootChildren = rootChildrenQuery.Node;

				if (rootChildren == null)
					return;

				var localAccumulator = new ConcurrentBag<CDSNode>();
				foreach (var nextStart in rootChildren)
				{
					try
					{
						// EnsurePath is called again for every root child. The local root and
						// start entries are therefore looked up or created each time.
						var localRoot = CdsDatabase.EnsurePath(null, Assets.DidacloudString);
						var localStart = CdsDatabase.EnsurePath(localRoot, nextStart.ParentPath + directorySeparator + nextStart.Name);

						if (nextStart.IsFolder)
						{
							var cloudAccumulator = new Dictionary<string, CDSNode>();
							await GetNodesRecursiveAsync(cloudAccumulator, new List<CDSNode> { nextStart }, cancellationToken, observer);
							sorted = Sort(cloudAccumulator);
						}
						else
						{
							sorted = Sort(new List<CDSNode> { nextStart });
						}

						var folders = Filter(sorted);
						// localStart is seeded here so that the upward parent walk below always
						// has an ancestor to stop at.
						var localPathBag = new ConcurrentDictionary<string, CDSNode> { [localStart.Path] = localStart };
						var stopWatch = new Stopwatch();
						stopWatch.Start();

						foreach (var folder in folders)
						{
							// Each top-level folder's nodes are built on a worker thread, and this
							// loop awaits that work before writing anything to the database. So
							// folders are processed one at a time, never concurrently.
							await Task.Run(() =>
							{
								foreach (var cloudFileInternal in folder)

								{
									var cloudFile = cloudFileInternal;
									cancellationToken.ThrowIfCancellationRequested();
									// The relative part is whatever follows the CloudPath prefix.
									// Path must be at least as long as CloudPath, or Substring
									// throws.
									var relativePath = cloudFile.Path.Substring(cloudFile.CloudPath.Length);
									var localPath = localStart.Path + DirectorySeparator + relativePath;
									var node = new CDSNode(cloudFile) { Path = localPath };

									// Walks upward from the node, creating a folder entry for each
									// missing parent. It stops at the first parent already in
									// localPathBag, which is at the latest the seeded localStart
									// entry, or at a deleted-file marker or an array-index path.
									do
									{
										var parentLocalPath = DatabaseServices.GetPathAndFileNameFromPath(node.Path, directorySeparator).Path;

										CDSNode localParent;
										if (localPathBag.ContainsKey(parentLocalPath) == false)
										{
											var parentCloudPath = DatabaseServices.GetPathAndFileNameFromPath(cloudFile.Path, directorySeparator).Path;

											if (parentLocalPath == Assets.DeletedFile || parentCloudPath == Assets.DeletedFile)
											{
												System.Diagnostics.Debugger.Break();
												break;
											}

											if (parentCloudPath.ContainsArrayIndex() || parentLocalPath.ContainsArrayIndex())
											{
												break;
											}

											localParent = new CDSNode
											{
												Path = parentLocalPath,
												CloudPath = parentCloudPath,
												Name = parentLocalPath.GetName(),
												IsFolder = true
											};
											// TryAdd keeps the first entry for a path, so a parent
											// that is already present is never replaced.
											localPathBag.TryAdd(localParent.Path, localParent);

											node = localParent;
										}
										else
										{
											break;
										}
									} while (true);

									localPathBag.TryAdd(node.Path, node);
								}
							});
							// localPathBag is not cleared between folders. Each bulk add therefore
							// includes every node gathered so far for this root child, not just
							// the current folder.
							if (folder.Count != 0)
							{
								stopWatch.Stop();
								var nodes = localPathBag.Select(nodeEntry => nodeEntry.Value);
								localAccumulator.AddRange(nodes);
								// Takes the same lock used by AddToDatabaseWithRetry, so bulk
								// writes from enumeration never interleave with single-node
								// writes.
								await CdsDatabase.AsyncLock.WaitAsync();
								CdsDatabase.AddBulk(nodes);
								CdsDatabase.AsyncLock.Release();
								stopWatch.Stop();
							}
						}
					}
					catch (Exception exception)
					{
						// A failure on one root child stops the whole loop. Later root children
						// are not enumerated, but EnumeratingCloud is still reset below.
						exception.Log();
						break;
					}
				}
			}

			EnumeratingCloud = false;
			if (observer != null)
			{
				observer.OnCompleted();
				return;
			}
		}

		public IObservable<CDSNode> EnumerateDatabase(TransferQueueModel queue, CancellationToken cancelToken)
		{
			return Observable.Create<CDSNode>(async observer =>
				   {
					   cancelToken.ThrowIfCancellationRequested();
					   // Prefixes the root folder when it is missing. For example, "\Docs" becomes
					   // "\" + RootFolder + "\Docs", while a directory that already starts with
					   // the root is kept as is.
					   var correctedPutDirectory = queue.PutDirectory.StartsWith($@"\{Constants.RootFolder}") ? queue.PutDirectory : $@"\{Constants.RootFolder}{queue.PutDirectory}";

					   RecurseObserve(observer, correctedPutDirectory, $@"\{Constants.RootFolder}", cancelToken);
					   observer.OnCompleted();
					   return;
				   });
		}

		public async Task<CDSResponse<Dictionary<string, CDSNode>>> GetAllCDSNodesAsync(bool shortCircuitOnFile = false, CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			Dictionary<string, CDSNode> rtnResult = new Dictionary<string, CDSNode>();

			var getChildrenResult = await Service.GetChildrenAsync(null, cancellationToken);

			if (getChildrenResult.Success)
			{
				var getNodesRecursiveResult = await GetNodesRecursiveAsync(rtnResult, getChildrenResult.Node, cancellationToken, null, shortCircuitOnFile);
			}

			return new CDSResponse<Dictionary<string, CDSNode>>(rtnResult, getChildrenResult.StatusCode, getChildrenResult.Url);
		}

		public async Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenefitsAsync(CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetAvailableBenefitsAsync(cancellationToken);
			return await request;
		}

		public async Task<CDSResponse<CDSCampaignResponse>> GetCampaignAsync(CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetCampaignAsync(cancellationToken);
			return await request;
		}

		public async Task<CDSResponse<List<CDSNode>>> GetChildrenAsync(CDSNode parentNode, CancellationToken? cancellationTokenNullable = null)
		{
			string parentPath = null;
			string parentLocalPath = null;
			if (parentNode != null)
			{
				parentPath = parentNode.CloudPath;
				parentLocalPath = parentNode.Path;
			}

			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetChildrenAsync(parentPath, cancellationToken);
			var result = await request;
			if (result.Success)
			{
				var childrenList = result.Node;
				// A null parentNode gives local paths of the form ":" plus the name, because the
				// null prefix adds nothing.
				var list = childrenList.Select(child => new CDSNode(child) { Path = parentLocalPath + $@":{child.Name}" }).ToList();

				return new CDSResponse<List<CDSNode>>(list, result.StatusCode, result.Url);
			}
			else
			{
				return new CDSResponse<List<CDSNode>>(null, result.StatusCode, result.Url);
			}
		}

		public async Task<CDSResponse<long>> GetFileTotalAsync(CancellationToken? cancellationTokenNullable = null)
		{
			long totalCount = 0;
			var nodeInfo = await GetRootAsync(cancellationTokenNullable);
			if (!nodeInfo.Success)
			{
				// Status -1 with an empty URL signals that the root could not be read, so no
				// request URL exists.
				return new CDSResponse<long>(String.Empty, -1);
			}

			var newCancellationTokenNullable = cancellationTokenNullable ?? _cancellationToken;
			var startNode = nodeInfo.Node;
			// A successful root call with no node returns that call's URL and status instead of a
			// total.
			if (startNode == null) return new CDSResponse<long>(nodeInfo.Url, nodeInfo.StatusCode);
			await ProcessChildren(startNode, newCancellationTokenNullable);

			// Local recursive function that adds into the captured totalCount. GROUP items are
			// never descended into. Any kind other than FILE or GROUP is treated as a folder and
			// recursed.
			async Task ProcessChildren(CDSNode node, CancellationToken cancellationToken)
			{
				var folderType = node?.Kind;

				if (folderType == GroupType)
					return;

				var getChildrenResponse = Service.GetChildrenAsync(node?.Path, cancellationToken);
				var response = await getChildrenResponse;

				// A cancelled response only throws if the token itself is cancelled; otherwise
				// processing continues with the Success check.
				if (response.IsCancelled)
				{
					cancellationToken.ThrowIfCancellationRequested();
				}

				if (response.Success)
				{
					var children = response.Node;
					if (children != null)
					{
						foreach (var item in children)
						{
							folderType = item?.Kind;

							if (folderType == FileType)
							{
								// Sizes that do not parse as long are left out of the total.
								var success = long.TryParse(item?.Size, out long itemSize);

								if (success)
								{
									totalCount += itemSize;
								}
								else
								{
									System.Diagnostics.Debugger.Break();
								}
							}
							else if (folderType == GroupType)
							{
								// do nothing, continue to next item
							}
							else
							{
								await ProcessChildren(item, cancellationToken);
							}
						}
					}
				}
				else
				{
					Debug.WriteLine($"Error getting file total for the folder: {node.Name}");
				}
			}
			return new CDSResponse<long>(totalCount, 0);
		}

		public async Task<CDSResponse<CDSNode>> GetNodeAsync(string cdsPath, CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetNodeAsync(cdsPath, cancellationToken);
			return await request;
		}


		/// <summary>
		/// Breadth-first walk: each queued list holds the children of one folder, and only folders
		/// trigger a children request. nodeDictionary.Add throws on a duplicate path. Folders whose
		/// children request fails are skipped silently. The returned status code and URL belong to
		/// the last folder queried, not to the whole walk.
		/// </summary>
		public async Task<CDSResponse<Dictionary<string, CDSNode>>> GetNodesRecursiveAsync(Dictionary<string, CDSNode> nodeDictionary, List<CDSNode> childrenIn, CancellationToken? cancellationTokenNullable = null, IObserver<CDSResponse<CDSNode>> observer = null, bool shortCircuitOnFile = false)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;

			if (nodeDictionary == null)
			{
				nodeDictionary = new Dictionary<string, CDSNode>();
			}

			var queue = new Queue<List<CDSNode>>();
			queue.Enqueue(childrenIn);
			int statusCode = 0;
			string url = string.Empty;
			while (queue.Count != 0)
			{
				var tempChildren = queue.Dequeue();
				foreach (var node in tempChildren)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						cancellationToken.ThrowIfCancellationRequested();
					}

					if (node.IsFolder)
					{
						var getChildrenResult = await Service.GetChildrenAsync(node.CloudPath, cancellationToken);
						url = getChildrenResult.Url;
						statusCode = getChildrenResult.StatusCode;

						if (!getChildrenResult.Success)
						{
							continue;
						}

						var children = getChildrenResult.Node;

						if (children != null)
						{
							if (children.Count == 0) continue;
							var localChildren = new List<CDSNode>(children.Count);

							foreach (var child in children)
							{
								if (cancellationToken.IsCancellationRequested)
								{
									cancellationToken.ThrowIfCancellationRequested();
								}

								// Local paths join parent path and name with ':'. For example, a
								// parent ":Photos" and child "a.jpg" give ":Photos:a.jpg".
								var localChildNode = new CDSNode(child) { Path = node.Path + $@":{child.Name}" };

								// While benefits are hidden, .png files and the QR file inside the
								// keepsakes folder are left out of the dictionary, the queue and
								// the observer.
								if (AppSettings.Instance.BenefitsVisible == false)
								{
									if (localChildNode.Path.EndsWith(".png") && localChildNode.Path.Contains(Constants.MyKeepsakesFolder))
									{
										continue;
									}

									if (localChildNode.Path.EndsWith(Constants.QRName) && localChildNode.Path.Contains(Constants.MyKeepsakesFolder))
									{
										continue;
									}
								}

								nodeDictionary.Add(localChildNode.Path, localChildNode);
								localChildren.Add(localChildNode);
								observer?.OnNext(new CDSResponse<CDSNode>(localChildNode, statusCode, url));
							}

							// With shortCircuitOnFile set, only the folders in childrenIn are
							// expanded. Their children are recorded but never queued, so the walk
							// goes one level deep.
							if (shortCircuitOnFile == false)
							{
								queue.Enqueue(localChildren);
							}
						}
					}
				}
			}

			return new CDSResponse<Dictionary<string, CDSNode>>(nodeDictionary, statusCode, url);
		}

		public async Task<CDSResponse<CDSGetQuotaResponse>> GetQuotaAsync(CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetQuotaAsync(cancellationToken);
			return await request;
		}

		public async Task<CDSResponse<CDSNode>> GetRootAsync(CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetRootAsync(cancellationToken);
			return await request;
		}

		public async Task<CDSResponse<CDSGetUsageResponse>> GetUsageAsync(CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var request = Service.GetUsageAsync(cancellationToken);
			return await request;
		}

		public void ResetCache()
		{
			// The root node is reset before the database is cleared.
			CdsDatabase.RootNodeReset();
			CdsDatabase.Clear();
		}

		public async Task<CDSResponse<CDSUploadResponse>> UploadAsync(UploadItem uploadItem, CancellationToken? cancellationTokenNullable = null, bool deduplication = false)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var node = uploadItem.CloudNode;
			var stream = uploadItem.FileStream(cancellationToken);
			return await Service.UploadAsync(node, stream, cancellationToken);
		}

		public void AddToDatabaseBulkWithRetry(IEnumerable<CDSNode> nodes)
		{
			AddToDatabaseWithRetry(() => CdsDatabase.AddBulk(nodes));
		}

		public void AddToDatabaseWithRetry(CDSNode node)
		{
			AddToDatabaseWithRetry(() => CdsDatabase.Add(node));
		}

		/// <summary>
		/// Retries with no limit or delay until the action completes without throwing. The lock is
		/// released in finally so a failed attempt cannot block the next one. Being async void, the
		/// public wrappers return before the write has finished.
		/// </summary>
		private async void AddToDatabaseWithRetry(Action addToDatabase)
		{
			var retry = true;
			do
			{
				try
				{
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
					exception.Log();
				}
			} while (retry);
		}

		/// <summary>
		/// Returns how many leading elements of subPath match targetPath. For example, target
		/// "a/b/c" with sub "a/b" gives 2, and an empty or null sub gives 0. Throws if subPath has
		/// more elements or any element differs.
		/// </summary>
		private int AdvancePathIndex(string targetPath, string subPath)
		{
			if (string.IsNullOrEmpty(subPath) == false)
			{
				var targetPathElements = targetPath.Split(DirectorySeparator);
				var subPathElements = subPath.Split(DirectorySeparator);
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

		private async Task<CDSResponse<CDSUploadResponse>> ChangeContentsAsync(UploadItem uploadItem, CDSNode node, CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			var stream = uploadItem.FileStream(cancellationToken);
			return await Service.UploadAsync(node, stream, cancellationToken);
		}

		private async Task<CDSResponse<CDSNode>> ChangeMetadataAsync(UploadItem uploadItem, CDSNode node, CDSDataItem metadata, CancellationToken? cancellationTokenNullable)
		{
			// Removes the name from the end of the path to get the parent. For example,
			// ":Docs:x.txt" with name "x.txt" gives ":Docs:", keeping the trailing separator.
			var trimmedParentPath = uploadItem.CloudNode.Path.Substring(0, uploadItem.CloudNode.Path.Length - uploadItem.CloudNode.Name.Length);

			var childrenResult = await Service.GetChildrenAsync(trimmedParentPath);
			if (childrenResult.Success == false)
			{
				return new CDSResponse<CDSNode>(childrenResult.Url, childrenResult.StatusCode);
			}

			var children = childrenResult.Node;
			if (children == null)
			{
				return new CDSResponse<CDSNode>(childrenResult.Url, childrenResult.StatusCode);
			}

			// The node is matched by comparing each child's Path with the given node's CloudPath;
			// the first match wins.
			var nodeToChange = children.FirstOrDefault(child => child?.Path == node.CloudPath);
			if (nodeToChange == null)
			{
				return new CDSResponse<CDSNode>(childrenResult.Url, childrenResult.StatusCode);
			}

			return await Service.ChangeMetadataAsync(nodeToChange.Id, metadata);
		}

		private async Task<CDSResponse<CDSNode>> CheckCDSPathAsync(string targetPath, CDSNode startNode, CancellationToken? cancellationTokenNullable = null)
		{
			// An empty target gives a 404 response without calling the service.
			if (targetPath.IsNullOrEmpty())
			{
				return new CDSResponse<CDSNode>(null, 404);
			}

			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			return await Service.GetNodeAsync(targetPath, cancellationToken);
		}

		private async Task<CDSResponse<CDSNode>> CreateCDSPathAsync(UploadItem uploadItem, string owner, CancellationToken? cancellationTokenNullable = null)
		{
			var metadata = new CDSDataItem(null, "ignoreConflicts=true");
			var response = await Service.CreateFolderAsync(uploadItem.CloudNode.CloudPath, owner, metadata);
			if (response.Success)
			{
				return new CDSResponse<CDSNode>(response.Node, response.StatusCode, response.Url);
			}
			else
			{
				return new CDSResponse<CDSNode>(response.Node, response.StatusCode, response.Url);
			}
		}

		private async Task<CDSResponse<CDSNode>> CreateCDSPathWithOwnerAsync(UploadItem uploadItem, CDSNode startNode, string owner, CancellationToken? cancellationTokenNullable = null)
		{
			var cancellationToken = cancellationTokenNullable ?? _cancellationToken;
			// Trim removes separators at both ends, so the parent path is passed without a leading
			// or trailing separator.
			var parentPath = uploadItem.CloudNode.ParentPath.Trim(DirectorySeparator);
			var childName = uploadItem.CloudNode.Name;
			var metadata = new CDSDataItem(null, "ignoreConflicts=true");
			var getIdForChildResult = await Service.GetIdForChildAsync(parentPath, childName, owner, metadata);
			var response = await Service.CreateNodeAsync(getIdForChildResult.Id);
			if (response.Success)
			{
				return new CDSResponse<CDSNode>(response.Node, response.StatusCode, response.Url);
			}
			else
			{
				Debugger.Break();
				return new CDSResponse<CDSNode>(response.Url, response.StatusCode);
			}
		}

		private async Task<CDSResponse<Dictionary<string, CDSNode>>> GetAllNodesAsync(CancellationToken? cancellationTokenNullable = null)
		{
			var nodes = new Dictionary<string, CDSNode>();
			var root = await Service.GetRootAsync();
			if (!root.Success)
			{
				return new CDSResponse<Dictionary<string, CDSNode>>(string.Empty, root.StatusCode);
			}

			var childrenResult = await Service.GetChildrenAsync(root.Node.Id);
			if (!childrenResult.Success)
			{
				return new CDSResponse<Dictionary<string, CDSNode>>(childrenResult.Url, childrenResult.StatusCode);
			}

			foreach (var child in childrenResult.Node)
			{
				// Only the child named after the mounted drive is walked; all other root children
				// are ignored.
				if (child.Name == AppSettings.Instance.MountedDriveDescription)
				{
					var nodeResult = await GetNodesRecursiveAsync(new Dictionary<string, CDSNode>(), new List<CDSNode>
					{
						new CDSNode
						{
							// The start node's paths are built from the child name alone, so every
							// path in the result begins with ":" plus that name.
							CloudPath = $@":{child.Name}",
							Path = $@":{child.Name}",
							IsFolder = true
						}
					}, cancellationTokenNullable);

					if (nodeResult.Node != null)
					{
						foreach (var node in nodeResult.Node)
						{
							nodes.Add(node.Key, node.Value);
						}
					}
				}
			}

			return new CDSResponse<Dictionary<string, CDSNode>>(nodes, root.StatusCode, root.Url);
		}

		private string GetPropertyFromMetadata(string property, CDSDataItem metadata)
		{
			Require.IsNotNull(property, () => property);
			Require.IsNotNull(metadata, () => metadata);
			string value;
			bool found = false;
			var key = Service.FriendlyName;
			// Two-level lookup: the outer key is the service's FriendlyName, the inner key is the
			// property. Any level that is missing yields null.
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
