/*
 * Downloads one cloud storage file to a local path as a queue item and reports byte progress
 * through an observable. Transfer builds the pipeline: the service's download stream, wrapped in a
 * retry helper, is copied into a temporary file that GetLocalStreamAsync opens, and that file's
 * position reports feed TransferPosition. On completion, the temporary file's MD5 is compared with
 * the node's MD5. Disposing the subscription moves a verified file into place and deletes the
 * temporary file. Failures map to FileState and TransferErrorState values, and a stalled-progress
 * timer and network address changes both cancel the item through DownloadInterruptionEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Platform.Utility;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using Platform;
using Platform.Utility.Streams;
using SolraBex.ViewModels.Transfer;
using Environment = Platform.Environment;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// An instance only starts a transfer from WaitingToTransfer, and Transfer moves the state on
    /// straight away, so each item downloads once.
    /// </summary>
    public class FileDownloadItem : TransferItem
    {
        private static SolraBex.Diagnostics.Logging.Logger _log = SolraBex.Diagnostics.Logging.LogManager.GetLogger(typeof(FileDownloadItem));

        /// <summary>
        /// Truncated names get "~" plus this many leading hex characters of an MD5 of the cloud
        /// path.
        /// </summary>
        private const int MaxTruncateHashLength = 6;
        /// <summary>
        /// The hash characters plus the "~" separator, so truncation adds seven characters to the
        /// kept part of the name.
        /// </summary>
        private const int MaxTruncatePrefixLength = MaxTruncateHashLength + 1;
        /// <summary>
        /// Name stems of this length or shorter are never truncated, and a truncation that would
        /// keep fewer characters than this is abandoned.
        /// </summary>
        private const int MinOriginFileNameLength = 8;

        private readonly CDSStorageService _service;

        private CancellationTokenSource _linkedCancellationTokenSource;
        /// <summary>
        /// Holds the last computed hash bytes; each GetLocalMD5String call overwrites it.
        /// </summary>
        private byte[] _MD5;
        private CDSNode _node;
        /// <summary>
        /// Observer of the current Transfer subscription, kept so DownloadInterruptionEvent can
        /// complete it from outside the pipeline.
        /// </summary>
        private IObserver<long> _observer;
        private string _temporaryFileDownloadPath;
        /// <summary>
        /// Composite of the download subscription and the temporary-file cleanup; disposing it runs
        /// the move-or-delete step.
        /// </summary>
        private IDisposable _transfer;
        /// <summary>
        /// Bytes written to the temporary file so far, set through Interlocked from the stream's
        /// position reports and reset to zero by each Transfer call.
        /// </summary>
        private long _transferPosition;

        /// <summary>
        /// The queued item is the node's path and size. TruncatePath runs after the base
        /// constructor, so the paths it reads and rewrites are already set.
        /// </summary>
        public FileDownloadItem(CDSNode node, string localParentDirectory, string completionPath,
            CDSStorageService service, CancellationToken globalCancellationToken)
            : base(new QueueFile(node.Path, node.Size), string.Empty, localParentDirectory, completionPath, globalCancellationToken)
        {
            _node = node;
            _service = service;
            TruncatePath();
        }

        public string TemporaryFileDownloadPath
        {
            get
            {
                // A temporary path is fetched once and then reused, so writing, hashing, moving
                // and deleting within a transfer all act on the same file.
                if ((string.IsNullOrWhiteSpace(_temporaryFileDownloadPath)))
                {
                    _temporaryFileDownloadPath = FileSystemUtility.GetTemporaryFileDownloadPath();
                }

                return _temporaryFileDownloadPath;
            }
        }

        public long TransferPosition
        {
            get
            {
                return _transferPosition;
            }
        }

        /// <summary>
        /// Creates a directory under a static lock that every instance shares. Reserved leaf names,
        /// compared in upper case, are refused. Creation is only attempted when
        /// LocalParentDirectory already exists. Each failure is logged, reported to the view model
        /// as a TransferError and then thrown as BadFolderException, which Transfer's error handler
        /// maps to ParentDoesNotExist.
        /// </summary>
        public void CreateFolder(string path)
        {
            lock (_folderCreationLock)
            {
                // An existing directory counts as success; the check inside the lock also covers
                // another item that created it while this one was waiting.
                if ((FileSystemUtility.DirectoryExists(path)))
                {
                    return;
                }

                string ucaseLeafName = Path.GetFileName(path).ToUpperInvariant();

                if ((Environment.InvalidFileNames.Contains(ucaseLeafName)))
                {
                    _log.Event(LogEvents.FolderCreateFailed, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.InvalidPath, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }

                try
                {
                    // Without the download root nothing is created, so a folder can only appear
                    // beneath a root that already exists.
                    if ((FileSystemUtility.DirectoryExists(LocalParentDirectory)))
                    {
                        FileSystemUtility.CreateDirectory(path);
                        _log.Event(LogEvents.FolderCreateCompleted, path);
                        return;
                    }

                    _log.Event(LogEvents.FolderCreateFailed, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.InvalidPath, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Permission failures get their own error state; other I/O failures are
                    // reported as unknown errors.
                    _log.Event(LogEvents.FolderCreateFailed, ex, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.FolderPermissionViolation, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }
                catch (IOException ex)
                {
                    _log.Event(LogEvents.FolderCreateFailed, ex, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.UnknownError, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }
            }
        }

        /// <summary>
        /// Prepares the write target for one download. It first ensures the destination folder
        /// exists. It then uses exceptions to signal that the download is unneeded
        /// (FileExistsException, when the local file's MD5 equals remoteMD5String) or would replace
        /// different content (FileConflictException); Transfer turns these into Skipped and
        /// Conflict. Otherwise it opens the temporary file and wraps it twice: once to report
        /// positions into TransferPosition, and once to stop on item cancellation.
        /// </summary>
        public async Task<Stream> GetLocalStreamAsync(string remoteMD5String, CancellationToken opToken)
        {
            _linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ItemCancellationToken, opToken);

            // Ensure parent directory exists.
            var localDirectory = Path.GetDirectoryName(LocalPath);
            if (!FileSystemUtility.DirectoryExists(localDirectory))
            {
                CreateFolder(localDirectory);
            }

            // If the file already exists, compute hash of local file now so that can skip it without download if not needed.
            if (FileSystemUtility.FileExists(LocalPath))
            {
                // The hash is computed before anything is written, so an identical local file
                // costs a read but no download.
                var localHash = await GetLocalMD5String(LocalPath).ConfigureAwait(false);

                // A null hash means the file exists but could not be hashed. Execution then falls
                // through and downloads to the temporary file without deciding about the existing
                // one.
                if (localHash != null)
                {
                    // string.Equals is ordinal and case-sensitive, so both hashes must use the
                    // same hex formatting for a match.
                    if (localHash.Equals(remoteMD5String))
                    {
                        throw new FileExistsException(LocalPath);
                    }
                    throw new FileConflictException(LocalPath);
                }
            }

            // Copy the stream to the temporary location, cancelling the stream copy if we see the cancellation token pull.
            var fileStream = FileSystemUtility.OpenWrite(TemporaryFileDownloadPath);
            // Writes go to the temporary file, never to LocalPath; only the cleanup in Transfer
            // moves a verified file there.
            var stream = new PositionReportingStream(fileStream);

            // Every position the wrapper reports replaces TransferPosition, and errors in that
            // report stream are only logged.
            stream.Subscribe(position => UpdateTransferPosition(position), ex => LogTransferPositionException(ex));

            // Transfer's inner Observable.Using disposes the returned stream when the copy task
            // ends or the subscription is disposed.
            return new CancellableStream(stream, ItemCancellationToken);
        }

        /// <summary>
        /// Returns a cold progress observable; nothing downloads until it is subscribed. Early
        /// exits for a wrong state, a cancelled item or a reserved name return ready-made
        /// sequences. Most failures still end with OnNext and OnCompleted, leaving State and
        /// ErrorState to describe the outcome. Only COR_E_IO and unrecognised exceptions reach
        /// OnError.
        /// </summary>
        public override IObservable<long> Transfer(NetworkDetector detector)
        {
            MyNetworkDetector = detector;
            // The position is reset before the state check, so even a rejected call zeroes it.
            _transferPosition = 0;

            // A repeated call fails through the returned sequence rather than by throwing to the
            // caller.
            if (State != FileState.WaitingToTransfer)
            {
                return Observable.Throw<long>(new InvalidOperationException("Transfer already started!"));
            }

            // An item cancelled before it starts ends as Canceled with no values when the global
            // token caused it. Otherwise it ends in Error and reports its full size at once.
            if ((ItemCancellationToken.IsCancellationRequested))
            {
                // Cancel if global token cancelled.
                if (GlobalCancellationToken != null)
                {
                    if (((CancellationToken)GlobalCancellationToken).IsCancellationRequested)
                    {
                        State = FileState.Canceled;
                        return Observable.Empty<long>();
                    }
                }

                State = FileState.Error;
                return Observable.Return(Item.Size);
            }

            State = FileState.Transferring;

            // Check for bad folders that should not be downloaded to.
            string ucaseLeafName = Path.GetFileNameWithoutExtension(Item.SourcePath).ToUpperInvariant();
            if ((Environment.InvalidFileNames.Contains(ucaseLeafName)))
            {
                State = FileState.Error;
                ErrorState = TransferErrorState.InvalidPath;
                return Observable.Return(Item.Size);
            }

            return Observable.Create<long>(obs =>
            {
                // The observer is saved so that DownloadInterruptionEvent can complete a sequence
                // that is already in Error.
                _observer = obs;

                // On resubscription the previous pipeline is disposed first, which also runs its
                // temporary-file cleanup.
                if (_transfer != null)
                {
                    _transfer.Dispose();
                }

                // Both handlers are attached per subscription, and the error and completion
                // callbacks detach them again.
                MyNetworkDetector.AddressChanged += NetworkDisconnectionEvent;
                TransferItemFrozenProgressTimer.Start();
                TransferItemFrozenProgressTimer.IntervalElapsed += FrozenProgressEvent;

                // The download request goes through the retry helper with a count of 2. The
                // response stream it yields is owned and disposed by the Observable.Using below.
                var downloadStream = CDSObservableHelpers.RetryCDSRequest(Observable.FromAsync(_ => _service.DownloadFileAsync(_node, ItemCancellationToken)), 2);

                // For each response stream, the local stream is opened only once the download has
                // started, so the existence checks and folder creation happen at that point. The
                // copy itself runs in Task.Run.
                IDisposable download = downloadStream.Do(_ => { _log.Event(LogEvents.DownloadStarted, LocalPath); })
                    .SelectMany(stream =>
                        Observable.Using(() => stream, src =>
                            Observable.Using(async _ => await GetLocalStreamAsync(_node.MD5, ItemCancellationToken),
                                (fileStream, _) =>
                                    Task.Run(() => src.NetworkCopyToObservable(fileStream)))))
                    .Subscribe(
                        total =>
                        {
                            // Each progress value restarts the stall timer, so only a pause longer
                            // than its interval cancels the item.
                            TransferItemFrozenProgressTimer.Reset();
                            obs.OnNext(total);
                        },
                        ex =>
                        {
                            TransferItemFrozenProgressTimer.Stop();
                            TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                            MyNetworkDetector.AddressChanged -= NetworkDisconnectionEvent;

                            // Catch and handle inner exceptions, if applicable.
                            while (ex is AggregateException)
                            {
                                ex = ex.InnerException;
                            }
                            // The HResult is made unsigned so it can be compared with the Win32
                            // and CLR constants and logged in hex by DownloadFailed.
                            uint hr = (uint)ex.HResult;

                            // In the handled cases the bytes not yet reported are emitted as
                            // Item.Size - TransferPosition before completing. For example, a
                            // 1000-byte file stopped at 300 emits 700.
                            if (ex is BadFolderException)
                            {
                                _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hr);

                                State = FileState.Error;
                                ErrorState = TransferErrorState.ParentDoesNotExist;
                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            if (ex is FileConflictException)
                            {
                                _log.Event(LogEvents.DownloadFileConflict, LocalPath);

                                State = FileState.Conflict;
                                ErrorState = TransferErrorState.ObjectConflict;
                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            if (ex is FileExistsException)
                            {
                                _log.Event(LogEvents.DownloadFileExists, LocalPath);

                                State = FileState.Skipped;
                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            // Cancellation caused by the global token marks the item Canceled. Any
                            // other cancellation, such as one triggered by
                            // DownloadInterruptionEvent, leaves State as it already is.
                            if (ex is OperationCanceledException)
                            {
                                if (GlobalCancellationToken != null && ((CancellationToken)(GlobalCancellationToken)).IsCancellationRequested)
                                {
                                    State = FileState.Canceled;
                                    obs.OnNext(Item.Size - TransferPosition);
                                    obs.OnCompleted();

                                    return;
                                }

                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            if (ex is IOException)
                            {
                                _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hr);

                                // Both disk-full codes map to OutOfStorage; the path-length and
                                // file-in-use codes get their own states.
                                if (hr == Constants.ERROR_DISK_FULL || hr == Constants.ERROR_HANDLE_DISK_FULL)
                                {
                                    State = FileState.Error;
                                    ErrorState = TransferErrorState.OutOfStorage;
                                }
                                else if (hr == Constants.COR_E_PATHTOOLONG)
                                {
                                    State = FileState.Error;
                                    ErrorState = TransferErrorState.PathTooLong;
                                }
                                else if (hr == Constants.COR_E_FILEINUSE)
                                {
                                    State = FileState.Error;
                                    ErrorState = TransferErrorState.FileInUse;
                                }
                                else if (hr == Constants.COR_E_IO)
                                {
                                    // COR_E_IO is the only IOException passed to OnError. The
                                    // innermost exception is raised, and -TransferPosition first
                                    // takes back the bytes already reported, for example -300
                                    // after 300 bytes.
                                    while (ex.InnerException != null)
                                    {
                                        ex = ex.InnerException;
                                    }
                                    // Notify UI that this file's download has been cancelled, so
                                    // that progress bars, etc. may be removed.
                                    obs.OnNext(-TransferPosition);
                                    obs.OnError(ex);
                                    return;
                                }

                                // Every other IOException completes normally with whatever State
                                // is set at this point.
                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            if (ex is UnauthorizedAccessException)
                            {
                                _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hr);

                                State = FileState.Error;
                                ErrorState = TransferErrorState.FilePermissionViolation;
                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            // A disposed stream or a web failure during the copy is treated as a
                            // network error.
                            if (ex is ObjectDisposedException || ex is System.Net.WebException)
                            {
                                _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hr);
                                State = FileState.Error;
                                ErrorState = TransferErrorState.NetworkError;
                                obs.OnNext(Item.Size - TransferPosition);
                                obs.OnCompleted();

                                return;
                            }

                            // An unrecognised exception still reports the remaining bytes before
                            // OnError, unlike COR_E_IO, which takes back the progress instead.
                            _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hr);

                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnError(ex);
                        },
                        async () =>
                        {
                            // This completion handler is async, so State is decided only after the
                            // temporary file has been hashed, and OnCompleted follows that
                            // decision.
                            TransferItemFrozenProgressTimer.Stop();
                            TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                            MyNetworkDetector.AddressChanged -= NetworkDisconnectionEvent;

                            _log.Event(LogEvents.DownloadCompleted, LocalPath);

                            var tempHash = await GetLocalMD5String(TemporaryFileDownloadPath).ConfigureAwait(false);

                            // Check MD5
                            if (tempHash == _node.MD5)
                            {
                                // A matching hash is the only way to reach Completed, and the
                                // cleanup requires Completed before it moves the file into place.
                                State = FileState.Completed;
                            }
                            else
                            {
                                // A failed hash also ends here, because GetLocalMD5String returns
                                // null in that case.
                                State = FileState.Error;
                                ErrorState = TransferErrorState.FileIncomplete;
                            }

                            obs.OnCompleted();
                        });

                // Runs when the subscription is disposed, not when the sequence completes. A
                // Completed download is moved to LocalPath and given the cloud timestamps.
                // Deletion of the temporary path is attempted in every case, and failures in
                // either step are only logged.
                var cleanup = Disposable.Create(() =>
                {
                    // Final location depends on whether or not we successfully completed the download.
                    if (State == FileState.Completed)
                    {
                        try
                        {
                            FileSystemUtility.MoveFile(TemporaryFileDownloadPath, LocalPath);

                            // Setting local file modified date same as that of the file on cloud
                            FileSystemUtility.ChangeFileDateTimes(LocalPath, _node.CreatedDate, _node.ModifiedDate);
                        }
                        catch (Exception ex)
                        {
                            _log.Event(LogEvents.MoveFromTemporaryLocationFailed, ex, TemporaryFileDownloadPath, LocalPath);
                        }
                    }

                    try
                    {
                        FileSystemUtility.DeleteFile(TemporaryFileDownloadPath);
                    }
                    catch (Exception ex)
                    {
                        _log.Event(LogEvents.CleanupFromTemporaryLocationFailed, ex, TemporaryFileDownloadPath, LocalPath);
                    }
                });

                // CompositeDisposable disposes its items in the order they were added, so the
                // download is torn down before the cleanup moves or deletes the file.
                _transfer = new CompositeDisposable(download, cleanup);

                return _transfer;
            });
        }

        /// <summary>
        /// The subscription and the linked token source are released only while Disposed is false.
        /// The timer and network handlers are detached and nulled on every call, guarded by null
        /// checks, before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((!Disposed))
            {
                if (_transfer != null)
                {
                    _transfer.Dispose();
                }

                if (_linkedCancellationTokenSource != null)
                {
                    _linkedCancellationTokenSource.Dispose();
                }
            }

            if (TransferItemFrozenProgressTimer != null)
            {
                TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                TransferItemFrozenProgressTimer.Dispose();
                TransferItemFrozenProgressTimer = null;
            }

            if (MyNetworkDetector != null)
            {
                MyNetworkDetector.AddressChanged -= NetworkDisconnectionEvent;
                MyNetworkDetector = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Handles both a stalled transfer and a network change. An active or waiting item is
        /// cancelled and marked as a network error. An item already in Error has its observer
        /// completed and its timer and network handler detached. Any other state is ignored.
        /// </summary>
        private void DownloadInterruptionEvent()
        {
            if (State == FileState.Transferring || State == FileState.WaitingToTransfer)
            {
                CancelCurrentItem();

                State = FileState.Error;
                ErrorState = TransferErrorState.NetworkError;
            }

            else if (State == FileState.Error)
            {
                if (_observer != null)
                {
                    _observer.OnCompleted();
                }

                if (TransferItemFrozenProgressTimer != null)
                {
                    TransferItemFrozenProgressTimer.Stop();
                    TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                }

                if (MyNetworkDetector != null)
                {
                    MyNetworkDetector.AddressChanged -= NetworkDisconnectionEvent;
                }
            }
        }

        /// <summary>
        /// Raised by the stall timer when no progress value has reset it within one interval.
        /// </summary>
        private void FrozenProgressEvent(object sender, EventArgs args)
        {
            _log.Event(LogEvents.DownloadCanceledDueToFrozenProgress, Item.SourcePath);
            DownloadInterruptionEvent();
        }

        /// <summary>
        /// Static, so folder creation is serialized across every download item, not only within
        /// one.
        /// </summary>
        private static readonly object _folderCreationLock = new object();

        /// <summary>
        /// Returns the hex MD5 of a file, or null when the file is missing or hashing throws, which
        /// includes cancellation through ItemCancellationToken. Callers treat null as having no
        /// usable hash. The raw bytes are also kept in _MD5.
        /// </summary>
        private async Task<string> GetLocalMD5String(string path)
        {
            try
            {
                if ((FileSystemUtility.FileExists(path)))
                {
                    _MD5 = await MD5.ComputeMD5Async(FileSystemUtility.OpenRead(path), ItemCancellationToken);
                    return MD5.GetMD5String(_MD5);
                }
            }
            // This wil thow whenever the file is locked by another process or the path is too long
            catch (Exception ex)
            {
                _log.Event(LogEvents.MD5Failed, ex, Item.SourcePath);
                // could not even compute MD5 so cannot transfer this file
            }

            return null;
        }

        private void NetworkDisconnectionEvent(object sender, EventArgs args)
        {
            _log.Event(LogEvents.DownloadCanceledDueToNetwork, Item.SourcePath);
            DownloadInterruptionEvent();
        }

        /// <summary>
        /// Shortens the local file name once LocalPath reaches the OS path limit. It keeps a prefix
        /// of the name stem and appends "~" and six hex characters of an MD5 of the whole cloud
        /// path, so long names that share a prefix still differ. It gives up, logging PathTooLong
        /// and leaving the paths as they are, when the parent is too long, the directories exceed
        /// the directory limit, the stem has eight or fewer characters, or too little room remains.
        /// The result goes to CompletionPath.
        /// </summary>
        private void TruncatePath()
        {
            int localPathSize = LocalPath.Length;
            if (localPathSize < Environment.OsFilePathLimit)
            {
                return;
            }

            int localParentDirectorySize = LocalParentDirectory.Length;
            // parent directory too long
            // MyDocuments as parent theoretically could be more than 260 chars long
            if (localParentDirectorySize > Environment.OsFilePathLimit)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }

            // Adds one for the separator between the local parent and the relative cloud path.
            localParentDirectorySize++; // include dir-separator char (\)

            // Length of the cloud path's directory part, including its trailing separator. For
            // a\b\file.txt this is 12 - 8 = 4, which is "a\b\".
            int cloudDriveParentDirSize = CloudDrivePath.Length - Path.GetFileName(CloudDrivePath).Length;
            if (cloudDriveParentDirSize + localParentDirectorySize > Environment.OsDirNameLimit)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }

            string relativeCloudDriveParentDir = CloudDrivePath.Substring(0, cloudDriveParentDirSize);

            string cloudDriveLeafName = Path.GetFileNameWithoutExtension(CloudDrivePath);
            string cloudDriveLeafExtn = Path.GetExtension(CloudDrivePath);
            if (cloudDriveLeafName.Length <= MinOriginFileNameLength)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }

            string localParentDirectoryPath = Path.Combine(LocalParentDirectory, relativeCloudDriveParentDir);

            int isIncludeDirSep = 1;
            // When the combined parent already ends with a backslash, no extra separator is
            // counted.
            if(localParentDirectoryPath.EndsWith((@"\")))
            {
                isIncludeDirSep = 0;
            }
            // Room left for the kept part of the name, after the parent, the separator, "~" plus
            // six hash characters, and the extension, the path staying shorter than the limit. For
            // example, a limit of 260 with a parent of 200, a separator of 1, 7 and ".txt" (4) leaves 47.
            int maxSuffixLength = Environment.OsFilePathLimit - 1 - (localParentDirectoryPath.Length + isIncludeDirSep + MaxTruncatePrefixLength + cloudDriveLeafExtn.Length);

            // A result below eight is refused, so a truncated name always keeps at least eight
            // original characters.
            if (maxSuffixLength <= 0 || maxSuffixLength < MinOriginFileNameLength)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                // Parent directory is long!
                // Even we truncate file name to 1 char, the entire path goes beyond limit!
                // So cannot transfer this file to local;
                return;
            }

            // The hash covers the UTF-8 bytes of the whole cloud path, so the suffix depends on
            // the folder as well as the name.
            byte[] fileNameHash = MD5.ComputeMD5(Encoding.UTF8.GetBytes(CloudDrivePath));
            var fileNameHashAsHexString = MD5.GetMD5String(fileNameHash);

            // Keeps the first maxSuffixLength characters. With the 47 from the example above, a
            // 100-character stem becomes 47 characters plus "~" and six hex digits, 54 in all.
            cloudDriveLeafName = cloudDriveLeafName.Remove(maxSuffixLength);
            // gettin hex tring of hash of absolute cloud drive path
            cloudDriveLeafName = cloudDriveLeafName + "~" + fileNameHashAsHexString.Substring(0, MaxTruncateHashLength);

            var pathWithMD5AndTruncatedName = Path.Combine(relativeCloudDriveParentDir, cloudDriveLeafName) + cloudDriveLeafExtn;
            // Only CompletionPath changes, made relative to CloudDriveParentDirectory; the parent
            // directories keep their full names.
            CompletionPath = PathUtilityCore.PathSubtract(pathWithMD5AndTruncatedName, CloudDriveParentDirectory);

            _log.Event(LogEvents.FilePathRenamed, LocalPath);
        }

        private void UpdateTransferPosition(long bytesTransferred)
        {
            // Positions come from the copy running in Task.Run, while the Rx callbacks read
            // TransferPosition, so the write is atomic.
            Interlocked.Exchange(ref _transferPosition, bytesTransferred);
        }

        private static void LogTransferPositionException(Exception ex)
        {
            _log.Event(LogEvents.TransferPositionPropertyException, ex, new object[0]);
        }

        /// <summary>
        /// Log templates. Placeholders follow the order of the arguments given to _log.Event, so
        /// DownloadFailed shows the local path and then the HRESULT in hex.
        /// </summary>
        private static class LogEvents
        {
            /// <summary>
            /// Callers pass the temporary path first and the local path second, so {1} is the
            /// destination file and {0} is the temporary file.
            /// </summary>
            public static LogEventTemplate CleanupFromTemporaryLocationFailed = new LogEventTemplate.Builder()
            {
                Name = "CleanupFromTemporaryLocationFailed",
                Message = "File: {1}, Temp: {0}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate DownloadCanceledDueToFrozenProgress = new LogEventTemplate.Builder()
            {
                Name = "DownloadCanceledDueToFrozenProgress",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate DownloadCanceledDueToNetwork = new LogEventTemplate.Builder()
            {
                Name = "DownloadCanceledDueToNetwork",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate DownloadCompleted = new LogEventTemplate.Builder()
            {
                Name = "DownloadCompleted",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate DownloadFailed = new LogEventTemplate.Builder()
            {
                Name = "DownloadFailed",
                Message = "{0} HRESULT 0x{1:X}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate DownloadFileConflict = new LogEventTemplate.Builder()
            {
                Name = "DownloadFileConflict",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate DownloadFileExists = new LogEventTemplate.Builder()
            {
                Name = "DownloadFileExists",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate DownloadStarted = new LogEventTemplate.Builder()
            {
                Name = "DownloadStarted",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate FilePathRenamed = new LogEventTemplate.Builder()
            {
                Name = "FilePathRenamed",
                Message = "{0}",
                Level = Level.Debug
            }.Build();

            public static LogEventTemplate FolderCreateCompleted = new LogEventTemplate.Builder()
            {
                Name = "FolderCreateCompleted",
                Message = "{0}",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate FolderCreateFailed = new LogEventTemplate.Builder()
            {
                Name = "FolderCreateFailed",
                Message = "{0}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate MD5Failed = new LogEventTemplate.Builder()
            {
                Level = Level.Warn,
                Name = "MD5Failed",
                Message = "Path: {0}"
            }.Build();

            /// <summary>
            /// Uses the same argument order as the cleanup template: the temporary path is {0} and
            /// the destination is {1}.
            /// </summary>
            public static LogEventTemplate MoveFromTemporaryLocationFailed = new LogEventTemplate.Builder()
            {
                Name = "MoveFromTemporaryLocationFailed",
                Message = "File: {1}, Temp: {0}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate NetworkAddressChanged = new LogEventTemplate.Builder()
            {
                Level = Level.Debug,
                Name = "NetworkAddressChanged"
            }.Build();

            public static LogEventTemplate PathTooLong = new LogEventTemplate.Builder()
            {
                Name = "PathTooLong",
                Message = "{0}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate PowerModeChanged = new LogEventTemplate.Builder()
            {
                Level = Level.Debug,
                Name = "PowerModeChanged"
            }.Build();

            /// <summary>
            /// This template has no message, so the logged exception carries all the detail.
            /// </summary>
            public static LogEventTemplate TransferPositionPropertyException = new LogEventTemplate.Builder()
            {
                Name = "TransferPositionPropertyException",
                Level = Level.Error
            }.Build();
        }
    }
}
