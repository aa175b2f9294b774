using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using SolraBex.Utility;
using SolraBex.ViewModels;
using SolraBex.ViewModels.Transfer;
using ReactiveUI;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;

namespace SolraBex.UXModels.Main
{
    /// <summary>
    /// The main window's commands. StartDownloadCommand starts the download of the whole drive;
    /// SignOutCommand only reports the request, which CloudDriveApplication confirms and carries out.
    /// After a halt neither runs any more.
    /// </summary>
    public class MainWindowViewModel
    {
        public MainWindowViewModel(LoginViewModel loginVM, DownloadViewModel downloadVM, UploadViewModel uploadVM,
            LinkCommandFactory linkFactory, IObservable<Unit> halt)
        {
            LinkFactory = linkFactory;
            ViewFilesCommand = linkFactory.GetCommand(UserLink.CDWebFiles);

            IObservable<bool> notHalted = halt.Select(_ => false).StartWith(true);

            StartDownloadCommand = new ReactiveCommand(notHalted.CombineLatest(downloadVM.WhenAnyValue(vm => vm.State),
                (running, state) => running && state != TransferState.Running));
            StartDownloadCommand.Subscribe(_ => downloadVM.Start.Execute(null));

            SignOutCommand = new ReactiveCommand(notHalted);
        }

        public LinkCommandFactory LinkFactory { get; private set; }

        public ReactiveCommand SignOutCommand { get; private set; }

        public ReactiveCommand StartDownloadCommand { get; private set; }

        public ICommand ViewFilesCommand { get; private set; }
    }
}
