using System;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using SolraBex.Configuration;
using SolraBex.Markup;
using SolraBex.Translations;
using SolraBex.Utility;
using SolraBex.ViewModels;
using SolraBex.ViewModels.Transfer;
using ReactiveUI;
using MainWindowViewModel = SolraBex.UXModels.Main.MainWindowViewModel;

namespace SolraBex.Views.Main
{
    /// <summary>
    /// The main window: the menu over SambaMainView, which it sets up with the view models and its
    /// own UIStateManager. Closing it ends the program, once the user has agreed to cancel the
    /// running transfers. After a halt it takes no more input.
    /// </summary>
    public partial class SambaWindow : Window
    {
        private readonly DownloadViewModel _downloadVM;
        private readonly UploadViewModel _uploadVM;

        public SambaWindow(MainWindowViewModel mainVM, DownloadViewModel downloadVM, UploadViewModel uploadVM,
            AccountViewModel acctVM, BannerViewModel bannerViewModel, IObservable<Unit> halt)
        {
            _downloadVM = downloadVM;
            _uploadVM = uploadVM;
            DataContext = mainVM;
            InitializeComponent();

            MainView.Setup(downloadVM, uploadVM, mainVM, this, new UIStateManager(), acctVM, bannerViewModel);
            halt.ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ => IsEnabled = false);
        }

        /// <summary>
        /// Names the signed-in user in the sign-out item, and shows the window unless it is to stay
        /// hidden for now (behind a promotion).
        /// </summary>
        public void OnLoginComplete(bool hideWindow)
        {
            SignOutMenuItem.Header = string.Format(Translate.cloud_drive_desktop_sign_out_menu_item_format, UserInfo.Email.Value);

            if (!hideWindow)
            {
                Show();
                Activate();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = MessageBoxHelpers.CancelUploadDownloads(_downloadVM.State, _uploadVM.State, CancelUploadDownloadsMsgTypes.Closing) == MessageBoxResult.No;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }
    }
}
