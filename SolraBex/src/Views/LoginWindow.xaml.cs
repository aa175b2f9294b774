using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using SolraBex.Models;
using SolraBex.Translations;
using SolraBex.ViewModels;
using ReactiveUI;

namespace SolraBex.Views
{
    /// <summary>
    /// The sign-in form, bound to LoginViewModel. A successful sign-in hides it (it is shown again
    /// if a saved sign-in later fails); a failed one shows why. Closing it ends the program, whose
    /// shutdown is explicit. After a halt it takes no more input.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _viewModel;

        public LoginWindow(LoginViewModel viewModel, IObservable<Unit> halt)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();

            viewModel.LoginRequestCompleted.ObserveOn(RxApp.MainThreadScheduler).Subscribe(OnLoginRequestCompleted);
            halt.ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ => IsEnabled = false);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }

        private void OnLoginRequestCompleted(LoginResult result)
        {
            switch (result)
            {
                case LoginResult.Success:
                    ErrorText.Text = string.Empty;
                    Hide();
                    break;
                case LoginResult.BadCredentials:
                    ErrorText.Text = Translate.cloud_drive_desktop_dotnet_login_window_cred_error;
                    break;
                case LoginResult.CannotCreateAccount:
                    ErrorText.Text = Translate.cloud_drive_desktop_dotnet_login_window_acc_create_error;
                    break;
                default:
                    ErrorText.Text = Translate.cloud_drive_desktop_dotnet_login_window_conn_error;
                    break;
            }
        }

        /// <summary>A PasswordBox does not bind, so its text is handed to the view model here.</summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.Password = PasswordInput.Password;
        }
    }
}
