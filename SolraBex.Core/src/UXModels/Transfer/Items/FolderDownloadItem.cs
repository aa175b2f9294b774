/*
 * Turns a cloud folder into a transfer item whose only work is creating the matching local
 * directory. That work finishes synchronously inside Transfer, with the result recorded in State
 * and ErrorState.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using Platform.Utility;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// Creates the local folder of a cloud folder, DestinationPath\node.Path; it has no bytes.
    /// </summary>
    public class FolderDownloadItem : TransferItem
    {
        public FolderDownloadItem(CDSNode node, string localParentDirectory, string completionPath,
            CancellationToken globalCancellationToken)
            : base(new QueueFolder(node.Path), string.Empty, localParentDirectory, completionPath, globalCancellationToken)
        {
        }

        public override IObservable<long> Transfer(NetworkDetector detector)
        {
            // A non-null result means the item had already started, which gives an error
            // observable, or was cancelled before starting, which gives an empty one.
            var ended = BeginTransfer(detector);
            if (ended != null)
            {
                return ended;
            }

            try
            {
                FileSystemUtility.CreateDirectory(LocalPath);
                State = FileState.Completed;
            }
            catch (Exception ex)
            {
                State = FileState.Error;
                // Only UnauthorizedAccessException counts as a permission error; any other
                // exception is reported as ParentDoesNotExist. State is set first, so both changes
                // are published in turn.
                ErrorState = ex is UnauthorizedAccessException
                    ? TransferErrorState.FolderPermissionViolation
                    : TransferErrorState.ParentDoesNotExist;
            }

            // The directory already exists by the time anyone subscribes; the single zero delta
            // adds no bytes to progress and then completes.
            return Observable.Return(0L);
        }
    }
}
