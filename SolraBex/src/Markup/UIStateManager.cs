/*
 * Holds the bindable flags that drive the transfer UI. The transfer methods set
 * CurrentUITransferState and the enable flags. The state setter and the FileDnDInProgress setter
 * both call UpdateNoticeStates, which derives the four completed and cancelled notice flags. A
 * subscription on the state sets the upload progress flags on the main-thread scheduler.
 * CompletedNoticeClosed hides every notice until a completion or cancel method clears it. Because
 * its setter does not recompute the notices, those methods must clear it before they set the
 * state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;

namespace SolraBex.Markup
{
    public class UIStateManager : ReactiveObject
    {
        public UIStateManager()
        {
            DownloadMenuItemIsDisabled = false;

            ShowUploadCompletedNotice = false;
            ShowDownloadCompletedNotice = false;

            ShowUploadProgressArea = false;

            ShowDownloadCancelledNotice = false;
            ShowUploadCancelledNotice = false;

            FileDnDInProgress = false;

            UploadIsDisabled = false;

            UploadIsIndeterminate = false;

            // The state setter also runs UpdateNoticeStates. With the state Idle, all four notices
            // come out false.
            CurrentUITransferState = UITransferState.Idle;

            GrowlCloseCommand = new ReactiveCommand();
            // Closing the notice sets the closed flag and recomputes on the main thread, where the
            // transfer methods set the notice flags, so all four notices hide until an operation
            // resets the flag.
            GrowlCloseCommand.RegisterAsyncAction(_ =>
                                                    {
                                                        CompletedNoticeClosed = true;

                                                        UpdateNoticeStates();
                                                    }, RxApp.MainThreadScheduler);

            // The progress-area flags follow the state, but ObserveOn delivers the change on the
            // main-thread scheduler, so they can update after the state setter has returned. The
            // constructor sets the same flags to false beforehand, so they start consistent with
            // Idle.
            this.ObservableForProperty(stateManager => stateManager.CurrentUITransferState)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(
                    uiTransferStateChange =>
                        {
                            var value = uiTransferStateChange.Value;

                            // Uploading shows a determinate progress area. Verifying usage and
                            // calculating show an indeterminate one, and any other state hides it.
                            if (value == UITransferState.Uploading)
                            {
                                ShowUploadProgressArea = true;
                                UploadIsIndeterminate = false;

                                return;
                            }
                            else if (value == UITransferState.VerifyingUsage ||
                                value == UITransferState.CalculatingUpload)
                            {
                                ShowUploadProgressArea = true;
                                UploadIsIndeterminate = true;

                                return;
                            }

                            ShowUploadProgressArea = false;
                            UploadIsIndeterminate = false;
                            
                        }
                    );
        }

        private bool _completedNoticeClosed;
        public bool CompletedNoticeClosed
        {
            get { return _completedNoticeClosed; }
            // This setter does not recompute the notices, which is why the close command and the
            // transfer methods call or trigger UpdateNoticeStates themselves.
            set { this.RaiseAndSetIfChanged(ref _completedNoticeClosed, value); }
        }

        /// <summary>
        /// Unlike the other flags, this is a plain auto-property and raises no change notification.
        /// </summary>
        public bool ContinueDragging { get; set; }

        private UITransferState _currentUITransferState;

        public UITransferState CurrentUITransferState
        {
            get { return _currentUITransferState; }
            set
            {
                this.RaiseAndSetIfChanged(ref _currentUITransferState, value);

                // This runs on every assignment, even when the value is unchanged, so calling a
                // completion method again still recomputes the notices.
                UpdateNoticeStates();
            }
        }

        private bool _downloadMenuItemIsDisabled;

        public bool DownloadMenuItemIsDisabled
        {
            get { return _downloadMenuItemIsDisabled; }
            set { this.RaiseAndSetIfChanged(ref _downloadMenuItemIsDisabled, value); }
        }

        private bool _fileDnDInProgress;
        public bool FileDnDInProgress
        {
            get { return _fileDnDInProgress; }
            set
            {
                this.RaiseAndSetIfChanged(ref _fileDnDInProgress, value);

                // A drag in progress hides the notices, and ending it brings them back if the
                // state and the closed flag allow. Example: after DownloadComplete, Dragging hides
                // the download notice and DnDCancelled shows it again.
                UpdateNoticeStates();
            }
        }

        private ReactiveCommand _growlCloseCommand;

        public ReactiveCommand GrowlCloseCommand
        {
            get { return _growlCloseCommand; }
            set { this.RaiseAndSetIfChanged(ref _growlCloseCommand, value); }
        }

        private bool _showDownloadCancelledNotice;
        public bool ShowDownloadCancelledNotice
        {
            get { return _showDownloadCancelledNotice; }
            set { this.RaiseAndSetIfChanged(ref _showDownloadCancelledNotice, value); }
        }

        private bool _showDownloadCompletedNotice;
        public bool ShowDownloadCompletedNotice
        {
            get { return _showDownloadCompletedNotice; }
            set { this.RaiseAndSetIfChanged(ref _showDownloadCompletedNotice, value); }
        }

        private bool _showUploadCancelledNotice;
        public bool ShowUploadCancelledNotice
        {
            get { return _showUploadCancelledNotice; }
            set { this.RaiseAndSetIfChanged(ref _showUploadCancelledNotice, value); }
        }

        private bool _showUploadCompletedNotice;
        public bool ShowUploadCompletedNotice
        {
            get { return _showUploadCompletedNotice; }
            set { this.RaiseAndSetIfChanged(ref _showUploadCompletedNotice, value); }
        }

        private bool _showUploadProgressArea;
        public bool ShowUploadProgressArea
        {
            get { return _showUploadProgressArea; }
            set { this.RaiseAndSetIfChanged(ref _showUploadProgressArea, value); }
        }


        private bool _uploadIsDisabled;
        public bool UploadIsDisabled
        {
            get { return _uploadIsDisabled; }
            set { this.RaiseAndSetIfChanged(ref _uploadIsDisabled, value); }
        }


        private bool _uploadIsIndeterminate;

        public bool UploadIsIndeterminate
        {
            get { return _uploadIsIndeterminate; }
            set { this.RaiseAndSetIfChanged(ref _uploadIsIndeterminate, value); }
        }

        /// <summary>
        /// Calculating blocks downloads but leaves upload enabled. The state subscription switches
        /// the progress area to indeterminate.
        /// </summary>
        public void CalculatingUpload()
        {
            CurrentUITransferState = UITransferState.CalculatingUpload;
            DownloadMenuItemIsDisabled = true;
            UploadIsDisabled = false;
        }

        public void DnDCancelled()
        {
            FileDnDInProgress = false;
        }

        public void DnDComplete()
        {
            FileDnDInProgress = false;
        }

        public void DownloadCanceled()
        {
            // The closed flag is cleared before the state is set, so the state setter's recompute
            // already sees it as false. In the reverse order, a notice closed earlier would stay
            // hidden, because clearing the flag alone does not recompute.
            CompletedNoticeClosed = false;
            CurrentUITransferState = UITransferState.DownloadCancelled;
            UploadIsDisabled = false;
            DownloadMenuItemIsDisabled = false;
        }

        public void DownloadComplete()
        {
            CompletedNoticeClosed = false;
            CurrentUITransferState = UITransferState.DownloadComplete;
            UploadIsDisabled = false;
            DownloadMenuItemIsDisabled = false;
        }

        /// <summary>
        /// A download matches none of the notice states, so the recompute from both setters hides
        /// all four notices. The closed flag is left as it is.
        /// </summary>
        public void Downloading()
        {
            CurrentUITransferState = UITransferState.Downloading;
            UploadIsDisabled = true;
            FileDnDInProgress = false;
            DownloadMenuItemIsDisabled = true;
        }

        /// <summary>
        /// Setting the drag flag runs UpdateNoticeStates, which hides any visible notice for as
        /// long as the drag lasts.
        /// </summary>
        public void Dragging()
        {
            FileDnDInProgress = true;
            ContinueDragging = true;
        }

        /// <summary>
        /// Each notice needs a different state, so at most one is true. Example: with state
        /// UploadCancelled, no drag and the notice not closed, only ShowUploadCancelledNotice is
        /// true.
        /// </summary>
        public void UpdateNoticeStates()
        {
            ShowDownloadCompletedNotice = CurrentUITransferState == UITransferState.DownloadComplete &&
                                            !FileDnDInProgress &&
                                            !CompletedNoticeClosed;

            ShowUploadCompletedNotice = CurrentUITransferState == UITransferState.UploadComplete &&
                                            !FileDnDInProgress &&
                                            !CompletedNoticeClosed;

            ShowDownloadCancelledNotice = CurrentUITransferState == UITransferState.DownloadCancelled &&
                                            !FileDnDInProgress &&
                                            !CompletedNoticeClosed;

            ShowUploadCancelledNotice = CurrentUITransferState == UITransferState.UploadCancelled &&
                                            !FileDnDInProgress &&
                                            !CompletedNoticeClosed;
        }

        public void UploadCanceled()
        {
            CompletedNoticeClosed = false;
            CurrentUITransferState = UITransferState.UploadCancelled;
            UploadIsDisabled = false;
            DownloadMenuItemIsDisabled = false;
        }

        public void UploadComplete()
        {
            CompletedNoticeClosed = false;
            CurrentUITransferState = UITransferState.UploadComplete;
            UploadIsDisabled = false;
            DownloadMenuItemIsDisabled = false;
        }

        /// <summary>
        /// Unlike Downloading, uploading leaves the upload control enabled and does not touch the
        /// drag flag. The state subscription shows the determinate progress area.
        /// </summary>
        public void Uploading()
        {
            CurrentUITransferState = UITransferState.Uploading;
            DownloadMenuItemIsDisabled = true;
            UploadIsDisabled = false;
        }
    }
}
