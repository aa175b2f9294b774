using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.Utility;
using SolraBex.Services;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// Uploads one local file to CloudDriveParentDirectory\CompletionPath. An identical file already
    /// there is Skipped, other content at that path is a Conflict.
    /// </summary>
    public class FileUploadItem : TransferItem
    {
        private readonly CDSStorageService _storageService;

        /// <summary>
        /// hasRoomForUpload is the quota gate the queue's feeder applies before the item reaches
        /// the queue (UploadViewModel filters with it and counts what it turns away), so Transfer
        /// does not apply it a second time; an upload that finds the account full ends as
        /// AccountOverQuota.
        /// </summary>
        public FileUploadItem(QueueItem item, string cloudDriveParentDirectory, string localParentDirectory,
            string completionPath, CDSStorageService storageService, CancellationToken globalCancellationToken,
            Func<FileUploadItem, bool> hasRoomForUpload, string overriddenFileName = null)
            : base(item, cloudDriveParentDirectory, localParentDirectory, completionPath, globalCancellationToken)
        {
            _storageService = storageService;
            OverriddenFileName = overriddenFileName;
        }

        /// <summary>
        /// The MD5 of the local file, computed when the transfer starts.
        /// </summary>
        public byte[] MD5 { get; private set; }

        public string OverriddenFileName { get; private set; }

        public override IObservable<long> Transfer(NetworkDetector detector)
        {
            return BeginTransfer(detector) ?? Observable.FromAsync(UploadAsync);
        }

        private async Task<long> UploadAsync()
        {
            var uploadItem = new UploadItem(this);
            try
            {
                MD5 = await Platform.Utility.MD5.ComputeMD5Async(FileSystemUtility.OpenRead(LocalPath), ItemCancellationToken);
                var response = await _storageService.UploadAsync(uploadItem, cancellationTokenNullable: ItemCancellationToken);
                switch (response.Status)
                {
                    case RequestStatus.Success:
                        State = FileState.Completed;
                        break;
                    case RequestStatus.ObjectExists:
                        State = FileState.Skipped;
                        break;
                    case RequestStatus.ObjectConflict:
                        Cancel(FileState.Conflict, TransferErrorState.ObjectConflict);
                        break;
                    case RequestStatus.OverQuota:
                        Cancel(FileState.Error, TransferErrorState.AccountOverQuota);
                        break;
                    default:
                        Cancel(FileState.Error, MyNetworkDetector.IsAvailable ? TransferErrorState.UnknownError : TransferErrorState.NetworkError);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                State = FileState.Canceled;
            }
            catch (FileNotFoundException)
            {
                Cancel(FileState.Error, TransferErrorState.FileNotFound);
            }
            catch (UnauthorizedAccessException)
            {
                Cancel(FileState.Error, TransferErrorState.FilePermissionViolation);
            }
            catch (IOException)
            {
                Cancel(FileState.Error, TransferErrorState.FileInUse);
            }
            finally
            {
                uploadItem.FileStream?.Dispose();
            }

            return Item.Size;
        }
    }
}
