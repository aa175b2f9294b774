using System.Windows;
using System.Windows.Input;
using SolraBex.Markup;
using SolraBex.Translations;
using SolraBex.Utility.UI;
using SolraBex.ViewModels;
using SolraBex.ViewModels.Transfer;
using SolraBex.Views.Errors;

namespace SolraBex.UXModels.Main
{
    /// <summary>
    /// The data context SambaMainView shares among its progress areas and notices: the transfer view models
    /// and the UI state, and the commands that show a transfer's errors in the error window when it
    /// has any.
    /// </summary>
    public class UISharedContext
    {
        public UISharedContext(MainWindowViewModel mainVM, DownloadViewModel downloadVM, UploadViewModel uploadVM,
            UIStateManager uiManager, AccountViewModel accountVM)
        {
            DownloadVM = downloadVM;
            UploadVM = uploadVM;
            UIManager = uiManager;

            ShouldShowDownloadErrorsCommand = new RelayCommand(_ => ShowErrors(downloadVM,
                Translate.cloud_drive_desktop_error_window_header_downloading, Translate.cloud_drive_desktop_download_error_window_title));
            ShouldShowUploadErrorsCommand = new RelayCommand(_ => ShowErrors(uploadVM,
                Translate.cloud_drive_desktop_error_window_header_uploading, Translate.cloud_drive_desktop_upload_error_window_title));
        }

        public DownloadViewModel DownloadVM { get; private set; }

        public ICommand ShouldShowDownloadErrorsCommand { get; private set; }

        public ICommand ShouldShowUploadErrorsCommand { get; private set; }

        public UIStateManager UIManager { get; private set; }

        public UploadViewModel UploadVM { get; private set; }

        private static void ShowErrors(TransferViewModel transferVM, string heading, string title)
        {
            if (transferVM.ErrorCount > 0)
            {
                new ErrorWindow(new ErrorWindowViewModel(transferVM, heading, title)) { Owner = Application.Current.MainWindow }.Show();
            }
        }
    }
}
