/*
 * Queues local files and folders for upload to cloud storage and exposes them as one observable
 * stream. AddToQueue queues a selected file at once; for a selected folder it first creates the
 * folder remotely, then walks it recursively, creating subfolders remotely and wrapping each file
 * as a FileUploadItem. Items are sorted by MIME type into three Subjects (files, pictures,
 * videos), and GetMergedQueue merges them, cancelling items that do not fit
 * RemainingCloudDriveSpace. IsPrime and RemainingCloudDriveSpace are set from outside and read
 * both by the merged-stream checks and by the EnoughQuotaExists callback given to each item. A
 * Subject does not replay, so a consumer must subscribe to GetMergedQueue before items are added
 * or it never receives them.
 */
#region

using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

#endregion

namespace SolraBex.UXModels.Transfer
{
    public class UploadQueueModel : TransferQueueModel
    {
        private const int QueueGateSleepTime = 500;

        /// <summary>
        /// Creates remote folders here and is also handed to every FileUploadItem, which uploads
        /// through it.
        /// </summary>
        private readonly CDSStorageService _storageService;

        /// <summary>
        /// One Subject per WorkQueues value, indexed by the enum's ordinal and filled once by
        /// InitWorkQueues in the constructor.
        /// </summary>
        private List<Subject<TransferItem>> _workQueues;

        public UploadQueueModel(
            CDSStorageService storageService,
            NetworkDetector detector)
            : base(detector)
        {
            _storageService = Platform.Diagnostics.Require.IsNotNull(storageService, () => storageService);
            // With these defaults, every item reaching GetMergedQueue is cancelled with
            // UploadSpaceExceededError (0 <= 0) until a caller sets RemainingCloudDriveSpace.
            IsPrime = false;
            RemainingCloudDriveSpace = 0;
            InitWorkQueues();
        }

        /// <summary>
        /// When true, pictures skip the space checks both in GetMergedQueue and in
        /// EnoughQuotaExists.
        /// </summary>
        public bool IsPrime { get; set; }

        /// <summary>
        /// Compared directly with each item's Item.Size; nothing in this class lowers it as uploads
        /// are queued, so callers keep it current.
        /// </summary>
        public long RemainingCloudDriveSpace { get; set; }

        /// <summary>
        /// Supplies the upload-specific limit on concurrent transfers to the base class.
        /// </summary>
        protected override Configurable<int> MaxTransfers
        {
            get { return Configurables.UploadMaxTransfers; }
        }

        /// <summary>
        /// These three accessors pick a Subject by enum ordinal, which relies on InitWorkQueues
        /// adding them in enum order.
        /// </summary>
        private Subject<TransferItem> FileQueue
        {
            get { return _workQueues[(int) WorkQueues.Files]; }
        }

        private Subject<TransferItem> PicturesQueue
        {
            get { return _workQueues[(int) WorkQueues.Pictures]; }
        }

        private Subject<TransferItem> VideosQueue
        {
            get { return _workQueues[(int) WorkQueues.Videos]; }
        }

        /// <summary>
        /// A null array does nothing, and paths that do not exist are skipped without logging.
        /// Paths are handled one after another, each folder's remote creation being awaited before
        /// the next path.
        /// </summary>
        public async Task AddToQueue(string[] paths, CancellationToken transferCancellationToken)
        {
            if (paths == null)
            {
                return;
            }
            foreach (var path in paths)
            {
                if (!FileSystemUtility.PathExists(path))
                {
                    continue;
                }

                if (FileSystemUtility.IsFile(path))
                {
                    // A lone file is queued with its own path as the selection root, so its
                    // completion path is computed from that file's path.
                    var queueItems = new List<QueueFile>();
                    long fileSize = FileSystemUtility.FileSize(path);
                    var item = new QueueFile(path, fileSize);
                    queueItems.Add(item);
                    AddFilesToQueue(queueItems, path, transferCancellationToken);
                }
                else
                {
                    try
                    {
                        // The same folder is passed as both the directory and the selection root,
                        // so the remote path is built from where the folder itself sits.
                        var response = await CreateFolderAsync(path, path, transferCancellationToken);
                        // A folder just created (Success) or already there (ConflictError) has
                        // its contents enumerated and queued. Any other status queues no files
                        // from this folder.
                        if (response.Status == RequestStatus.Success || response.Status == RequestStatus.ConflictError)
                        {
                            // Recursive walk; the result still contains directory entries, which
                            // the FileData overload creates remotely and then filters out.
                            var files = FastDirectoryEnumerator.EnumerateFiles(path, "*", SearchOption.AllDirectories,
                                                                               false, true);

                            AddFilesToQueue(files, path, transferCancellationToken);
                        }
                        else if (response.Status == RequestStatus.UnauthorizedAccess || response.Status == RequestStatus.DriveFull || response.Status == RequestStatus.QuotaExceeded)
                        {
                            // These three statuses are reported to the user as a
                            // ParentDirectoryDoesntExistError upload error rather than only
                            // logged.
                            TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.ParentDirectoryDoesntExistError, path, TransferType.Upload));
                        }
                        else
                        {
                            // Any other status is only logged, and none of the folder's files are
                            // queued.
                            _log.Event(LogEvents.DirectoryError, path);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in remote creation or in queuing this folder is logged, and
                        // the loop moves on to the next path.
                        _log.Event(LogEvents.DirectoryError, e, path);
                    }
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh pipeline over the shared Subjects; the Do checks run once per
        /// subscriber. A cancelled item is still emitted downstream in its cancelled state.
        /// Example: remaining 100 and size 150 gives FileTooLargeError; remaining 0 gives
        /// UploadSpaceExceededError whatever the size.
        /// </summary>
        public IObservable<TransferItem> GetMergedQueue()
        {

            // Pictures are checked only when IsPrime is false.
            var pictures = PicturesQueue.Do(
                x =>
                    {
                        if (!IsPrime)
                        {
                            if (RemainingCloudDriveSpace <= 0)
                            {
                                x.Cancel(FileState.Failed, TransferErrorState.UploadSpaceExceededError);
                            }
                            else if (RemainingCloudDriveSpace < x.Item.Size)
                            {
                                x.Cancel(FileState.Failed, TransferErrorState.FileTooLargeError);
                            }
                        }
                    });

            // Files and videos are checked regardless of IsPrime.
            var files = FileQueue.Do(
                x =>
                {
                    if (RemainingCloudDriveSpace <= 0)
                    {
                        x.Cancel(FileState.Failed, TransferErrorState.UploadSpaceExceededError);
                    }
                    else if (RemainingCloudDriveSpace < x.Item.Size)
                    {
                        x.Cancel(FileState.Failed, TransferErrorState.FileTooLargeError);
                    }
                });

            var videos = VideosQueue.Do(
                x =>
                {
                    if (RemainingCloudDriveSpace <= 0)
                    {
                        x.Cancel(FileState.Failed, TransferErrorState.UploadSpaceExceededError);
                    }
                    else if (RemainingCloudDriveSpace < x.Item.Size)
                    {
                        x.Cancel(FileState.Failed, TransferErrorState.FileTooLargeError);
                    }
                });

            // Items interleave in arrival order; no queue gets priority over another.
            return Observable.Merge(files, pictures, videos);

        }

        private void AddFilesToQueue(
            IEnumerable<FileData> files,
            string userSelectedPath,
            CancellationToken transferCancellationToken)
        {
            // Select is lazy, so each subfolder is created remotely, blocking on Wait, only when
            // the other overload's foreach reaches it. The folder therefore exists before the
            // files enumerated after it are queued. The response status is not checked here.
            var queueItems = files.Select(
                fileData =>
                    {
                        if ((fileData.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            CreateFolderAsync(fileData.Path, userSelectedPath, transferCancellationToken).Wait();
                        }
                        return fileData;
                    })
                .Where(fileData => (fileData.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                .Select(fileData => new QueueFile(fileData.Path, fileData.SizeBytes));

            AddFilesToQueue(queueItems, userSelectedPath, transferCancellationToken);
        }

        /// <summary>
        /// A null sequence is ignored. An exception for one file is logged as FileError and the
        /// loop continues. An exception thrown while fetching the next item, including one from a
        /// folder-creation Wait, ends the loop and is logged as EnumerationFailure.
        /// </summary>
        private void AddFilesToQueue(
            IEnumerable<QueueFile> queueItems,
            string userSelectedPath,
            CancellationToken transferCancellationToken)
        {
            if (queueItems != null)
            {
                // Computed once so every file from this selection shares the same root for its
                // completion path.
                string userSelectedDirectory = TransferItem.CalculateLocalParentDirectory(userSelectedPath);
                try
                {
                    foreach (var queueFile in queueItems)
                    {
                        string itemPath = queueFile.SourcePath;
                        try
                        {
                            string completionPath = TransferItem.CalculateCompletionPath(
                                itemPath,
                                userSelectedDirectory);
                           // Every item targets the configured default cloud parent directory and
                           // gets EnoughQuotaExists as a callback, so its quota check reads the
                           // current IsPrime and space values.
                           var fileUploadItem = new FileUploadItem(
                                queueFile,
                                Configurables.CloudDriveParentDirectoryDefault.Value,
                                userSelectedDirectory,
                                completionPath,
                                _storageService,
                                transferCancellationToken,
                                EnoughQuotaExists);

                            AddFileToQueue(fileUploadItem);
                        }
                        catch (Exception e)
                        {
                            _log.Event(LogEvents.FileError, e, itemPath);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Event(LogEvents.EnumerationFailure, e, userSelectedPath);
                }
            }
            userSelectedPath.ToString();
        }

        /// <summary>
        /// The queue is chosen from the MIME mapping of the local path: anything containing
        /// "image/" goes to pictures, "video/" to videos, and everything else to files.
        /// </summary>
        private void AddFileToQueue(FileUploadItem fileUploadItem)
        {
            WorkQueues workQueue;
            string fileExtension = Path.GetExtension(fileUploadItem.LocalPath);

            string mimeType = MimeMapping.GetMimeMapping(fileUploadItem.LocalPath);

            if (mimeType.Contains(@"image/"))
            {
                workQueue = WorkQueues.Pictures;
            }
            else if (mimeType.Contains(@"video/"))
            {
                workQueue = WorkQueues.Videos;
            }
            else
            {
                workQueue = WorkQueues.Files;
            }

            switch (workQueue)
            {
                case WorkQueues.Pictures:
                    {
                        if (PicturesQueue != null)
                        {
                            PicturesQueue.OnNext(fileUploadItem);
                        }
                    }
                    break;
                case WorkQueues.Videos:
                    {
                        if (VideosQueue != null)
                        {
                            VideosQueue.OnNext(fileUploadItem);
                        }
                    }
                    break;
                default:
                    {
                        if (FileQueue != null)
                        {
                            FileQueue.OnNext(fileUploadItem);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds an UploadItem from the remote completion path alone and sends it through the
        /// storage service; callers read the response status to see whether the folder was made or
        /// already exists.
        /// </summary>
        private async Task<CDSResponse<CDSUploadResponse>> CreateFolderAsync(string directory, string userSelectedPath, CancellationToken transferCancellationToken)
        {
            string userSelectedDirectory = TransferItem.CalculateLocalParentDirectory(userSelectedPath);
            string completionPath = TransferItem.CalculateCompletionPath(directory, userSelectedDirectory);
            UploadItem item = new UploadItem(completionPath);
            return await _storageService.UploadAsync(item, transferCancellationToken, false);
        }

        /// <summary>
        /// Pictures pass whenever IsPrime is set; otherwise the item passes if its size does not
        /// exceed the remaining space. Example: remaining 500 and size 500 returns true, and size
        /// 501 returns false.
        /// </summary>
        private bool EnoughQuotaExists(FileUploadItem item)
        {
            bool isPicture = MimeMapping.GetMimeMapping(item.LocalPath).Contains(@"image/");
            bool retVal = false;
            if (isPicture && IsPrime)
            {
                retVal = true;
            }
            else
            {
                if (RemainingCloudDriveSpace >= item.Item.Size)
                {
                    retVal = true;
                }
            }
            return retVal;
        }
      
        /// <summary>
        /// Shared by all instances; the LogEvents templates below are written through it.
        /// </summary>
        private static Logger _log = LogManager.GetLogger(typeof (UploadQueueModel));

        /// <summary>
        /// Adds one Subject per enum value below NumQueues, in enum order, which is what the
        /// ordinal lookups in FileQueue, PicturesQueue and VideosQueue depend on.
        /// </summary>
        private void InitWorkQueues()
        {
            _workQueues = new List<Subject<TransferItem>>();
            for (var index = 0; index < (int) WorkQueues.NumQueues; ++index)
            {
                _workQueues.Add(new Subject<TransferItem>());
            }
        }

        #region Nested type: LogEvents

        /// <summary>
        /// Each {0} placeholder is filled with the path passed to _log.Event, alongside the
        /// exception where one is given.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate DirectoryError = new LogEventTemplate.Builder
                                                                {
                                                                    Name = "DirectoryError",
                                                                    Message = "{0}",
                                                                    Level = Level.Error
                                                                }.Build();

            public static LogEventTemplate EnumerationFailure = new LogEventTemplate.Builder
                                                                    {
                                                                        Name = "EnumerationFailure",
                                                                        Message = "Drop target: {0}",
                                                                        Level = Level.Error
                                                                    }.Build();

            public static LogEventTemplate FileError = new LogEventTemplate.Builder
                                                           {
                                                               Name = "FileError",
                                                               Message = "{0}",
                                                               Level = Level.Error
                                                           }.Build();
        }

        #endregion

        #region Nested type: WorkQueues

        /// <summary>
        /// NumQueues must stay last because it doubles as the queue count. A new value placed
        /// before it gets a Subject automatically, but it also needs an accessor and a branch in
        /// AddFileToQueue and GetMergedQueue.
        /// </summary>
        private enum WorkQueues
        {
            Files,
            Pictures,
            Videos,

            NumQueues
        }

        #endregion
    }
}
