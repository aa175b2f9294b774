/*
 * A WPF user control that drives the main transfer screen. It exposes commands and bound values as
 * dependency properties, accepts dropped files for upload, and keeps a UIStateManager in step with
 * download and upload view-model state. The constructor creates a default UIStateManager and a
 * close command. Setup must run before drops or the other commands are used, because those paths
 * read fields that only Setup assigns. Setup binds child controls to a UISharedContext and
 * subscribes to state, enumeration, error-count and drop observables, moving each onto the
 * main-thread scheduler before it touches controls or UI state.
 */
#region

using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using SolraBex.DnD;
using SolraBex.Markup;
using SolraBex.Notification;
using SolraBex.Progress;
using SolraBex.UXModels.Main;
using SolraBex.ViewModels;
using SolraBex.ViewModels.Transfer;
using SolraBex.Views.About;
using SolraBex.Views.Main;
using Platform;
using Platform.Utility;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;
using MainWindowViewModel = SolraBex.UXModels.Main.MainWindowViewModel;

#endregion

namespace SolraBex.Main
{
    public partial class SambaMainView : UserControl
    {
        /// <summary>
        /// Each registration's string name is the property name that XAML bindings use, and each is
        /// paired with the same-named CLR wrapper below.
        /// </summary>
        public static readonly DependencyProperty _aboutCommand =
            DependencyProperty.Register("AboutCommand", typeof (ReactiveCommand), typeof (SambaMainView));

        public static readonly DependencyProperty _closeMainWindowCommand =
            DependencyProperty.Register("CloseMainWindowCommand", typeof (ReactiveCommand), typeof (SambaMainView));

        public static readonly DependencyProperty _customerDisplayName =
            DependencyProperty.Register("CustomerDisplayName", typeof (string), typeof (SambaMainView));

        public static readonly DependencyProperty _customerEmailAddress =
            DependencyProperty.Register("CustomerEmailAddress", typeof (string), typeof (SambaMainView));

        public static readonly DependencyProperty _sharedContext =
            DependencyProperty.Register("SharedContext", typeof (UISharedContext), typeof (SambaMainView));

        public static readonly DependencyProperty _uiManager =
            DependencyProperty.Register("UIManager", typeof (UIStateManager), typeof (SambaMainView));

        public static readonly DependencyProperty _viewCDWebCommand =
            DependencyProperty.Register("ViewCDWebCommand", typeof (ReactiveCommand), typeof (SambaMainView));

        /// <summary>
        /// These fields are assigned only in Setup and stay null until it runs.
        /// </summary>
        private AccountViewModel _acctVM;
        private BannerViewModel _bannerViewModel;
        private DownloadViewModel _downloadVM;
        private MainWindowViewModel _mainVM;
        private Window _parentWindow;
        private UploadViewModel _uploadVM;

        public SambaMainView()
        {
            // InitializeComponent runs first so the named child controls that Setup later assigns
            // DataContexts to already exist.
            InitializeComponent();
            UIManager = new UIStateManager();
            CloseMainWindowCommand = new ReactiveCommand();
            // The action runs on the main-thread scheduler because closing a window must happen on
            // the UI thread. It reads _parentWindow at execution time, so it only works once Setup
            // has supplied the window.
            CloseMainWindowCommand.RegisterAsyncAction(_ => _parentWindow.Close(), RxApp.MainThreadScheduler);
        }

        public ReactiveCommand AboutCommand
        {
            get { return (ReactiveCommand) GetValue(_aboutCommand); }
            private set { SetValue(_aboutCommand, value); }
        }

        public ReactiveCommand CloseMainWindowCommand
        {
            get { return (ReactiveCommand) GetValue(_closeMainWindowCommand); }
            private set { SetValue(_closeMainWindowCommand, value); }
        }

        public string CustomerDisplayName
        {
            get { return (string) GetValue(_customerDisplayName); }
            set { SetValue(_customerDisplayName, value); }
        }

        public string CustomerEmailAddress
        {
            get { return (string) GetValue(_customerEmailAddress); }
            set { SetValue(_customerEmailAddress, value); }
        }

        public UISharedContext SharedContext
        {
            get { return (UISharedContext) GetValue(_sharedContext); }
            private set { SetValue(_sharedContext, value); }
        }

        public UIStateManager UIManager
        {
            // The getter uses "as" rather than a cast, so a stored value of another type reads as
            // null instead of throwing.
            get { return GetValue(_uiManager) as UIStateManager; }
            set { SetValue(_uiManager, value); }
        }

        public ReactiveCommand ViewCDWebCommand
        {
            get { return (ReactiveCommand) GetValue(_viewCDWebCommand); }
            private set { SetValue(_viewCDWebCommand, value); }
        }

        /// <summary>
        /// When upload is disabled, this returns without calling DnDComplete. Otherwise DnDComplete
        /// runs even if the data held no file paths, so the drag state is cleared either way.
        /// </summary>
        public void HandleDrop(object sender, DragEventArgs e)
        {
            if (UIManager.UploadIsDisabled)
            {
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The whole data object is handed to the upload view model's command; extracting
                // the paths happens there.
                _uploadVM.DropPathsCommand.Execute(e.Data);
            }

            UIManager.DnDComplete();
        }

        /// <summary>
        /// On a file drag this sets the Copy effect and tells the UI manager a drag is under way.
        /// When upload is disabled it cancels the drag state instead. For other data the effects
        /// are left as they arrived.
        /// </summary>
        public void HandleFileDrag(object sender, DragEventArgs e)
        {
            if (UIManager.UploadIsDisabled)
            {
                UIManager.DnDCancelled();
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                UIManager.Dragging();
            }
        }

        /// <summary>
        /// Every subscription made here discards its disposable, so each call to Setup adds another
        /// full set of handlers that live as long as the view models do.
        /// </summary>
        public void Setup(DownloadViewModel dvm, UploadViewModel uvm, MainWindowViewModel mvm, Window myParentWindow,
            UIStateManager sharedUIManager, AccountViewModel acctVM, BannerViewModel bannerViewModel)
        {
            _downloadVM = dvm;
            _uploadVM = uvm;
            _mainVM = mvm;
            _acctVM = acctVM;
            _bannerViewModel = bannerViewModel;
            _parentWindow = myParentWindow;
            // The passed-in manager replaces the one the constructor created, so the shared
            // context built next receives the shared manager rather than the default one.
            UIManager = sharedUIManager;
            SharedContext = new UISharedContext(_mainVM, _downloadVM, _uploadVM, UIManager, _acctVM);
            SambaUploadProgress.DataContext = SharedContext;
            SambaDownloadProgress.DataContext = SharedContext;
            // The drop target binds straight to the upload view model, while the progress, notice
            // and drag-and-drop areas all bind to the shared context.
            SambaUploadTarget.DataContext = _uploadVM;
            DownloadCompletedNotice.DataContext = SharedContext;
            UploadCompletedNotice.DataContext = SharedContext;
            DownloadCanceledNotice.DataContext = SharedContext;
            UploadCancelledNotice.DataContext = SharedContext;
            StoragePlansNotice.DataContext = SharedContext;
            DnDContainer.DataContext = SharedContext;
            Banner.DataContext = _bannerViewModel;
            ViewCDWebCommand = new ReactiveCommand();
            // No scheduler is given here, unlike the About and close commands, because this only
            // forwards to another command rather than opening a window.
            ViewCDWebCommand.RegisterAsyncAction(_ => _mainVM.ViewFilesCommand.Execute(null));
            AboutCommand = new ReactiveCommand();
            AboutCommand.RegisterAsyncAction(_ => new AboutWindow(_mainVM.LinkFactory) {Owner = _parentWindow}.ShowDialog(),
                RxApp.MainThreadScheduler);
            // Each time a download starts, the download-errors command is executed.
            _mainVM.StartDownloadCommand.Subscribe(_ => SharedContext.ShouldShowDownloadErrorsCommand.Execute(null));
            // WhenAnyValue also emits the current value at subscription time, so both notices
            // start with the correct visibility.
            UIManager.WhenAnyValue(ui => ui.ShowUploadCompletedNotice)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(shouldShow =>
                {
                    UploadCompletedNotice.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                });
            UIManager.WhenAnyValue(ui => ui.ShowDownloadCompletedNotice).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(shouldShow =>
                {
                    DownloadCompletedNotice.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                });

            // ObservableForProperty reports only changes after subscription, so a download already
            // running when Setup is called does not trigger this.
            _downloadVM.ObservableForProperty(vm => vm.State)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(state => state.Value == TransferState.Running)
                .Subscribe(_ =>
                {
                    SambaDownloadProgress.TransferTypeDisplayString =
                        Translations.Translate.cloud_drive_desktop_transfer_type_downloading;
                    UIManager.Downloading();
                });

            // A transfer that ended in error is done as well, so it leaves the UI state the same way.
            _downloadVM.ObservableForProperty(vm => vm.State)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(state => state.Value == TransferState.Completed || state.Value == TransferState.Errored)
                .Subscribe(_ =>
                {
                    // The label is set back to the downloading text while the manager is marked
                    // complete, and the download-errors command then runs.
                    SambaDownloadProgress.TransferTypeDisplayString =
                        Translations.Translate.cloud_drive_desktop_transfer_type_downloading;
                    UIManager.DownloadComplete();
                    SharedContext.ShouldShowDownloadErrorsCommand.Execute(null);
                });
            // A cancelled download only updates the UI manager; the progress label and errors
            // command are left untouched.
            _downloadVM.ObservableForProperty(vm => vm.State)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(state => state.Value == TransferState.Cancelled)
                .Subscribe(_ => { UIManager.DownloadCanceled(); });

            // Whenever enumeration turns true, including at subscription time, the upload area
            // switches to the calculating state and label.
            _uploadVM.WhenAnyValue(vm => vm.UploadQueue.EnumeratingFileSystem)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(enumerating => enumerating)
                .Subscribe(_ =>
                {
                    UIManager.CalculatingUpload();
                    SambaUploadProgress.TransferTypeDisplayString =
                        Translations.Translate.cloud_drive_desktop_transfer_type_calculating_upload;
                });

            // This fires on every change, so the check below picks out the end of enumeration. If
            // the upload was already cancelled or completed by then, the state is left alone.
            // Otherwise the upload switches to uploading.
            _uploadVM.ObservableForProperty(vm => vm.UploadQueue.EnumeratingFileSystem)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(enumerating =>
                {
                    if (!enumerating.Value && _uploadVM.State != TransferState.Cancelled &&
                        _uploadVM.State != TransferState.Completed)
                    {
                        UIManager.Uploading();
                        SambaUploadProgress.TransferTypeDisplayString =
                            Translations.Translate.cloud_drive_desktop_transfer_type_uploading;
                    }
                });
            // Completed and errored uploads are handled alike: the label is set back, the manager
            // is marked complete, and the upload-errors command runs.
            _uploadVM.ObservableForProperty(vm => vm.State)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(state => state.Value == TransferState.Completed || state.Value == TransferState.Errored)
                .Subscribe(_ =>
                {
                    SambaUploadProgress.TransferTypeDisplayString =
                        Translations.Translate.cloud_drive_desktop_transfer_type_uploading;
                    UIManager.UploadComplete();
                    SharedContext.ShouldShowUploadErrorsCommand.Execute(null);
                });
            // Cancelled uploads set the view model state to Cancelled and notify the UI manager.
            _uploadVM.ObservableForProperty(vm => vm.State)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Where(state => state.Value == TransferState.Cancelled)
                .Subscribe(_ =>
                {
                    _uploadVM.State = TransferState.Cancelled;
                    UIManager.UploadCanceled();
                });
            // The count in front of each area's "View errors" link: "1 error", "3 errors".
            _downloadVM.WhenAnyValue(vm => vm.ErrorCount)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(count => SambaDownloadProgress.ErrorDisplayString = FormatErrorCount(count));
            // This mirrors the download subscription above for the upload area's error text.
            _uploadVM.WhenAnyValue(vm => vm.ErrorCount)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(count => SambaUploadProgress.ErrorDisplayString = FormatErrorCount(count));
            // Two separate subscribers react to each drop execution: one runs the upload-errors
            // command, and the other moves the UI into the verifying-usage state.
            _uploadVM.DropPathsCommand.Subscribe(_ => SharedContext.ShouldShowUploadErrorsCommand.Execute(null));
            _uploadVM.DropPathsCommand.Subscribe(_ =>
            {
                // This sets the state directly rather than through a UIStateManager method as the
                // other transitions do.
                UIManager.CurrentUITransferState = UITransferState.VerifyingUsage;
                SambaUploadProgress.TransferTypeDisplayString =
                    Translations.Translate.cloud_drive_desktop_transfer_type_verifying_account_usage;
            });
            // The event is adapted to an observable so the message box appears on the main thread,
            // whichever thread raised ReadOnlyFolderError.
            Observable.FromEventPattern(h => _downloadVM.ReadOnlyFolderError += h, h => _downloadVM.ReadOnlyFolderError -= h)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => Pickers.Message(Translations.Translate.cloud_drive_desktop_download_folder_missing_header,
                    Translations.Translate.cloud_drive_desktop_error_display_folder_permissions));
        }

        /// <summary>
        /// Only a count of exactly 1 uses the single-error format. Every other value, including 0,
        /// uses the multiple format. For example, 3 is passed as the format argument to the
        /// multiple-errors string.
        /// </summary>
        private static string FormatErrorCount(int count)
        {
            return string.Format(count == 1
                ? Translations.Translate.cloud_drive_desktop_single_error_format
                : Translations.Translate.cloud_drive_desktop_multiple_errors_format, count);
        }
    }
}
