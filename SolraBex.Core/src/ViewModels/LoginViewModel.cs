using System;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Windows.Input;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Models;
using SolraBex.Services.Authentication;
using Platform.Diagnostics;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;
using SolraBex.Utility;

namespace SolraBex.ViewModels
{
    /// <summary>
    /// Backs a sign-in screen: SignInCommand is enabled by Email and Password, and each run's
    /// outcome is published both as the LoginRequestCompleted stream and as the LoginResult
    /// property.
    /// </summary>
    public class LoginViewModel : ReactiveObject
    {
        private static Logger _log = LogManager.GetLogger(typeof(LoginViewModel));

        private string _email;
        private LoginModel _loginModel;
        /// <summary>
        /// Backs LoginResult and holds the latest value pushed by LoginRequestCompleted.
        /// </summary>
        private ObservableAsPropertyHelper<LoginResult> _loginResult;
        private string _password;
        private bool _viewElementsAreEnabled;

        public LoginViewModel(LoginModel loginModel, LinkCommandFactory linkCommandFactory)
        {
            // The model is kept for the sign-in task; the link factory is used only here, to build
            // the three link commands.
            _loginModel = Require.IsNotNull(loginModel, "loginModel");
            Require.IsNotNull(linkCommandFactory, "linkCommandFactory");

            TermsOfUseLinkCommand = linkCommandFactory.GetCommand(UserLink.TermsOfUseFlagPage);
            CreateAccountLinkCommand = linkCommandFactory.GetCommand(UserLink.NewAccount);
            ForgotPasswordLinkCommand = linkCommandFactory.GetCommand(UserLink.ForgotPassword);

            // Sign-in can execute only while both fields are non-empty; e.g. Email "a@b" with
            // Password "" gives false, so the command stays disabled.
            SignInCommand = new ReactiveCommand(this.WhenAny(vm => vm.Email, vm => vm.Password,
                (email, pass) => !(String.IsNullOrEmpty(email.Value) || String.IsNullOrEmpty(pass.Value)) ));

            // Each successful execution yields its LoginResult, and any exception thrown by the
            // task is turned into NetworkFailure on the same stream.
            LoginRequestCompleted =
                SignInCommand.RegisterAsyncTask(
                    async _ =>
                        {
                            // The token returned by Start is handed back to Stop to pair the two
                            // calls; only Success is recorded as Complete, and every other result
                            // is recorded as Error with the result's name.
                            string metric =
                                BusinessMetrics.Start(BusinessMetricEventName.Login, string.Empty);
                            // ConfigureAwait(false) lets the rest of this lambda, including the
                            // metric stop, continue without returning to the captured context.
                            LoginResult result =
                                await _loginModel.LoginAsync(new LoginCredentials(Email, Password)).ConfigureAwait(false);
                            BusinessMetrics.Stop(BusinessMetricEventName.Login, metric,
                                                 result == LoginResult.Success
                                                     ? BusinessMetricStatus.Complete
                                                     : BusinessMetricStatus.Error, result.ToString());
                            return result;

                        }).Merge(SignInCommand.ThrownExceptions.Select(_ => LoginResult.NetworkFailure));

            // IsLoggedIn is checked once, at construction; an existing session adds one immediate
            // Success to the stream.
            if (loginModel.IsLoggedIn)
            {
                LoginRequestCompleted = LoginRequestCompleted.Merge(Observable.Return(LoginResult.Success));
            }

            // This must follow the merge above so the property receives that immediate Success;
            // before any sign-in, initialValue makes the property read Success.
            _loginResult = LoginRequestCompleted.ToProperty(this, vm => vm.LoginResult, initialValue: LoginResult.Success);

            // Exceptions are logged here as well as being mapped to NetworkFailure on the result
            // stream.
            SignInCommand.ThrownExceptions.Subscribe(e => _log.Event(LogEvents.SignInException, e));
        }

        public ICommand CreateAccountLinkCommand { get; private set; }

        public string Email
        {
            get { return _email; }
            set { this.RaiseAndSetIfChanged(ref _email, value); }
        }

        public ICommand ForgotPasswordLinkCommand { get; private set; }

        public IObservable<LoginResult> LoginRequestCompleted { get; private set; }

        public LoginResult LoginResult
        {
            get { return _loginResult.Value; }
        }

        public string Password
        {
            get { return _password; }
            set { this.RaiseAndSetIfChanged(ref _password, value); }
        }

        public ReactiveCommand SignInCommand { get; private set; }

        public ICommand TermsOfUseLinkCommand { get; private set; }

        public bool ViewElementsAreEnabled
        {
            get { return _viewElementsAreEnabled; }
            private set { this.RaiseAndSetIfChanged(ref _viewElementsAreEnabled, value); }
        }

        private static class LogEvents
        {
            /// <summary>
            /// This is the Error-level template that the constructor's exception subscription logs
            /// with.
            /// </summary>
            public static LogEventTemplate SignInException =
                new LogEventTemplate.Builder()
                {
                    Level = Level.Error,
                    Name = "SignInException",
                }.Build();
        }
    }
}
