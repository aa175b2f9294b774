using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using SolraBex.Services;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using Platform.Utility;
using SolraBex.UXModels.Transfer;
using static SolraBex.Utility.Configurables;
using System.Web;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;
using SolraBex.Utility.UI;
using SolraBex.Diagnostics.Metrics;
using SolraBex.UXModels.Transfer.Items;

namespace SolraBex.ViewModels.Transfer {
  public class UploadViewModel : TransferViewModel {
    private static class LogEvents {
      public static LogEventTemplate DirectoryError = new LogEventTemplate.Builder { Name = "DirectoryError", Message = "{0}", Level = Level.Error }.Build();

      public static LogEventTemplate DragDropGetDataError = new LogEventTemplate.Builder { Name = "DragDropGetDataError", Level = Level.Info }.Build();
      public static LogEventTemplate EnumerationFailure = new LogEventTemplate.Builder { Name = "EnumerationFailure", Message = "Drop target: {0}", Level = Level.Error }.Build();
      public static LogEventTemplate FileError = new LogEventTemplate.Builder { Name = "FileError", Message = "{0}", Level = Level.Error }.Build();
      public static LogEventTemplate UploadQueueCanceled = new LogEventTemplate.Builder { Name = "UploadQueueCanceled", Level = Level.Info }.Build();
      public static LogEventTemplate UploadQueueCompleted = new LogEventTemplate.Builder { Name = "UploadQueueCompleted", Level = Level.Info }.Build();
      public static LogEventTemplate UploadQueueError = new LogEventTemplate.Builder { Name = "UploadQueueError", Level = Level.Error }.Build();
      public static LogEventTemplate WorkQueueError = new LogEventTemplate.Builder { Name = "WorkQueueError", Level = Level.Error }.Build();
    }
    private static Logger _log = LogManager.GetLogger(typeof(UploadViewModel));
    // Drops are enumerated one at a time, so the shared counts add up; the enumerating flag stays
    // set until no drop is waiting or enumerating.
    private readonly SemaphoreSlim _enumerationGate = new SemaphoreSlim(1, 1);
    private int _pendingEnumerations;

    public UploadViewModel(UploadQueueModel queue, CDSStorageService storageService, IObservable<Unit> halt, NetworkDetector detector,
      IPowerModeChangeEventSource powerModeChangeSource, AccountViewModel acctViewModel)
      : base(queue, storageService, halt, detector, acctViewModel, powerModeChangeSource) {
      UploadQueue = queue;
      DropPathsCommand = new ReactiveCommand();
      DropPathsCommand.Subscribe(OnUploadCommandExecutedHandler);
      SelectFolderToUploadCommand = new RelayCommand(SelectFolderToUpload);
      Cancel.Subscribe(CancelUpload);
      _acctViewModel.WhenAnyValue(vm => vm.AccountQuotaAvailableBytes).Subscribe(UpdateRemainingCloudDriveSpace);
    }

    public ReactiveCommand DropPathsCommand { get; private set; }

    public override bool Enumerating => UploadQueue.EnumeratingFileSystem;

    public IObservable<Unit> EnumerationsCompleted { get; private set; }

    public long RemainingCloudDriveSpace { get; set; }

    public RelayCommand SelectFolderToUploadCommand { get; set; }

    public override TransferType TransferType {
      get { return TransferType.Uploading; }
    }

    public UploadQueueModel UploadQueue { get; private set; }

    protected override BusinessMetricEventName ComputerSuspendingMetricEvent {
      get { return BusinessMetricEventName.ComputerSuspendingDuringUpload; }
    }

    protected override BusinessMetricEventName NetworkDisconnectedMetricEvent {
      get { return BusinessMetricEventName.NetworkDisconnectedDuringUpload; }
    }

    // This is how the non-backup folder decides whether or not the file can pass through and be uploaded.
    // It is not used for backup files because we don't want to cancel the entire backup if the drive
    // is full and we only have enough space for half the files.
    bool CanUploadTransferItem(TransferItem item) {
      // don't cancel when unlimited
      if(IsUnlimitedEverything) {
        return true;
      }

      string mimeType = MimeMapping.GetMimeMapping(item.LocalPath);
      // Photos skip the space checks only when the mime type contains "image/" and the account has
      // unlimited photos.
      if(mimeType.Contains("image/") && IsUnlimitedPhotos) {
        return true;
      }

      // A zero or negative remaining space cancels every file as AccountOverQuota, even an empty one.
      if(RemainingCloudDriveSpace <= 0) {
        item.Cancel(FileState.Error, TransferErrorState.AccountOverQuota);

        // set to completed since there's no way to reduce the total except when item state is
        // cancelled when it connects.
        TransferQueue.TotalCompleted += 1;
        return false;
      }

      // The check uses only this file's size. RemainingCloudDriveSpace is not reduced here, so two
      // 60-byte files with 100 bytes free both pass.
      if(RemainingCloudDriveSpace < item.Item.Size) {
        item.Cancel(FileState.Error, TransferErrorState.FilePutsAccountOverQuota);

        // set to completed since there's no way to reduce the total except when item state is
        // cancelled when it connects.
        TransferQueue.TotalCompleted += 1;
        return false;
      }

      return true;
    }

    private async Task<CDSResponse<CDSUploadResponse>> CreateFolderAsync(string directory, string userSelectedPath, CancellationToken transferCancellationToken) {
      string localParentDirectory = TransferItem.CalculateLocalParentDirectory(userSelectedPath);
      string completionPath = TransferItem.CalculateCompletionPath(directory, localParentDirectory);

      UploadItem newUploadItem = new UploadItem(completionPath);

      CDSResponse<CDSUploadResponse> response = await _storageService.UploadAsync(newUploadItem, false, transferCancellationToken);
      // Error, OverQuota and RetryLater raise an UnknownError transfer error.
      // Any other status than Success or ObjectExists only writes a DirectoryError log event.
      if(response.Status == RequestStatus.Error || response.Status == RequestStatus.OverQuota || response.Status == RequestStatus.RetryLater) {
        OnTransferErrorOccurred(new TransferError(TransferErrorState.UnknownError, directory, TransferType.Uploading));
      } else if(response.Status != RequestStatus.Success && response.Status != RequestStatus.ObjectExists) {
        _log.Event(LogEvents.DirectoryError, directory);
      }
      return response;
    }

    private string[] GetPathsToUpload(object pathsObj) {
      if(pathsObj == null) {
        return new string[0];
      }

      // Only FileDrop data is accepted. A missing format, a null payload or a COMException reading
      // the data object gives an empty array, so nothing is queued.
      if(pathsObj is IDataObject) {
        try {
          IDataObject iDataObj = pathsObj as IDataObject;
          if(iDataObj.GetDataPresent(DataFormats.FileDrop)) {
            string[] paths = iDataObj.GetData(DataFormats.FileDrop) as string[];
            return paths ?? new string[0];
          } else {
            return new string[0];
          }
        }
        catch(System.Runtime.InteropServices.COMException ex) {
          _log.Event(LogEvents.DragDropGetDataError, ex); // swallow any exception when accessing the data object
          return new string[0];
        }
      }

      // A string array, as sent by the folder picker, is used as is.
      if(pathsObj is string[]) {
        return pathsObj as string[];
      }

      // Any other argument type is ignored and gives an empty array.
      return new string[0];
    }

    private async Task PopulateStats(string[] paths, CancellationToken transferCancellationToken) {
      if(transferCancellationToken.IsCancellationRequested) {
        return;
      }

      foreach(string path in paths) {
        // First we check if this is a file or a directory
        bool isDirectory = FileSystemUtility.DirectoryExists(path);

        // A path that is neither an existing file nor an existing directory is skipped without
        // notice.
        if(FileSystemUtility.FileExists(path) || isDirectory) {
          if(!isDirectory) {
            string file = path;
            long length = FileSystemUtility.FileSize(file);

            FileTotal += 1;
            TransferBytes += length;

            UploadQueue.Add(file, path, length);
          } else {
            // The dropped folder's own remote folder is created before its files are queued. Its
            // files are enumerated recursively.
            await CreateFolderAsync(path, path, transferCancellationToken);
            foreach(FileData fileData in FastDirectoryEnumerator.EnumerateFiles(path, "*", SearchOption.AllDirectories, false, true)) {
              // Each file's path is rebuilt relative to the dropped root. The root is also passed
              // to UploadQueue.Add, and CreateFolderAsync uses it to work out the remote
              // completion path.
              string relativePath = PathUtilityCore.PathSubtract(fileData.Path, path);
              string absolutePath = Path.Combine(path, relativePath);

              isDirectory = FileSystemUtility.DirectoryExists(absolutePath);
              if(FileSystemUtility.FileExists(absolutePath) || isDirectory) {
                if(isDirectory) {
                  await CreateFolderAsync(absolutePath, path, TransferCancellationToken);
                  continue;
                } else {
                  // Cancellation is checked before each file, so queued counts stop growing once a
                  // cancel is requested. Folder creation in this loop gets the
                  // TransferCancellationToken property instead.
                  if(transferCancellationToken.IsCancellationRequested) {
                    return;
                  }

                  long length = FileSystemUtility.FileSize(absolutePath);

                  FileTotal += 1;
                  TransferBytes += length;

                  UploadQueue.Add(absolutePath, path, length);
                }
              }
            }
          }
        }
      }
    }

    private void SelectFolderToUpload(object nopParam) {

      BusinessMetrics.Fire(BusinessMetricEventName.DropdownArrow, "Upload");

      string[] paths = Platform.Utility.Pickers.GetFolderFromOFDPicker("");
      // A cancelled picker returns null or an empty array, and then nothing is sent to
      // DropPathsCommand.
      if(paths == null || paths.Length == 0) {
        return;
      }

      DropPathsCommand.Execute(paths);
    }

    /// <summary>
    /// The parameter is not used. RemainingCloudDriveSpace is always copied from the account view
    /// model's available quota.
    /// </summary>
    private void UpdateRemainingCloudDriveSpace(long nopParam) {
      RemainingCloudDriveSpace = _acctViewModel.AccountQuotaAvailableBytes;
    }

    private void CancelUpload(object nopParam) {
      CancelTransfer();
    }

    private async void OnUploadCommandExecutedHandler(object pathsObj) {
      // If needed, we pull the quota and usage before running the upload.
      await Task.WhenAll(_acctViewModel.AwaitQuotaTask(), _acctViewModel.AwaitUsageTask());

      if(State != TransferState.Running) {
        State = TransferState.Running;
        Reset();
        FrozenProgressTimer.Start();

        MetricLoggerConnection = _metricLogger.Connect();

        UploadQueue.EnumeratingFileSystem = true;

        // The transfer pipeline is subscribed only when no upload is running. Later drops during a
        // run skip this block and only add paths, which the running pipeline picks up from the
        // queue database.
        TransferQueue
          .Transfer(
            UploadQueue.EnumerateDatabase(TransferCancellationToken)
              .Select(item => new FileUploadItem(item, CloudDriveParentDirectoryDefault.Value, item.LocalParentDirectory, item.CompletionPath, _storageService, TransferCancellationToken, CanUploadTransferItem, item.OverriddenFileName))
              .Where(CanUploadTransferItem
              )
        )
          .Scan(0L, (total, chunk) => total + chunk)
          .Subscribe(
            total => this.OnTransferNext(total),
            ex => this.OnTransferError(LogEvents.UploadQueueError, ex),
            () => this.OnTransferComplete<UploadsMetricCounters>(metricName: "Uploads", completedEvent: LogEvents.UploadQueueCompleted, metricCounter: UploadsMetricCounters.SuccessfulUploads, logger: _log), TransferCancellationToken);
      }
      // This is triggered by dropping folders and files into the app or the main window
      string[] paths = GetPathsToUpload(pathsObj);
      // Enumeration runs off the caller's thread, so the handler returns while files are still
      // being found. UploadQueue.FileTotal is set only after PopulateStats finishes or fails (a
      // failure is logged), and EnumeratingFileSystem goes back to false only when the last
      // pending drop is done.
      Task.Run(async () => {
        lock(_enumerationGate) {
          _pendingEnumerations++;
          UploadQueue.EnumeratingFileSystem = true;
        }
        await _enumerationGate.WaitAsync();
        try {
          await PopulateStats(paths, TransferCancellationToken);
        } catch(Exception ex) {
          _log.Event(LogEvents.EnumerationFailure, ex, string.Join(", ", paths));
        }
        UploadQueue.FileTotal = FileTotal;
        lock(_enumerationGate) {
          if(--_pendingEnumerations == 0) {
            UploadQueue.EnumeratingFileSystem = false;
          }
        }
        _enumerationGate.Release();
      }, TransferCancellationToken);
    }
  }
}
