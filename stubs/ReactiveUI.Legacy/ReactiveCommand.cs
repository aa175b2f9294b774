// Stand-in for ReactiveUI 6's non-generic ReactiveCommand (ReactiveUI.Legacy), which ReactiveUI 20 no longer has.
// Only the members the program calls, on System.Reactive and ReactiveUI 20's schedulers.
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;

namespace ReactiveUI.Legacy
{
    /// <summary>
    /// An ICommand whose executions are an observable of their parameters. CanExecute follows the
    /// last value of the given observable (true until it yields); Execute runs whatever CanExecute says.
    /// </summary>
    public class ReactiveCommand : ICommand, IObservable<object>
    {
        private readonly Subject<object> _executed = new Subject<object>();
        private readonly Subject<Exception> _thrown = new Subject<Exception>();
        private bool _canExecute = true;

        public ReactiveCommand() : this(null)
        {
        }

        public ReactiveCommand(IObservable<bool> canExecute)
        {
            canExecute?.DistinctUntilChanged().Subscribe(can =>
            {
                _canExecute = can;
                // Raised on the main thread, as the controls bound to the command handle it there.
                RxApp.MainThreadScheduler.Schedule(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
            });
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute;

        public void Execute(object parameter) => _executed.OnNext(parameter);

        public IDisposable Subscribe(IObserver<object> observer) => _executed.Subscribe(observer);

        /// <summary>What the registered actions, functions and tasks threw; the command keeps running.</summary>
        public IObservable<Exception> ThrownExceptions => _thrown;

        /// <summary>Runs the action for each execution on the scheduler (else the task pool).</summary>
        public IObservable<Unit> RegisterAsyncAction(Action<object> action, IScheduler scheduler = null) =>
            RegisterAsyncFunction(parameter =>
            {
                action(parameter);
                return Unit.Default;
            }, scheduler);

        /// <summary>Runs the function for each execution on the scheduler (else the task pool); yields each result.</summary>
        public IObservable<T> RegisterAsyncFunction<T>(Func<object, T> function, IScheduler scheduler = null)
        {
            return Register(parameter => Observable.Start(() => function(parameter), scheduler ?? RxApp.TaskpoolScheduler));
        }

        /// <summary>Starts the task for each execution; yields each result.</summary>
        public IObservable<T> RegisterAsyncTask<T>(Func<object, System.Threading.Tasks.Task<T>> task) =>
            Register(parameter => Observable.FromAsync(() => task(parameter)));

        private IObservable<T> Register<T>(Func<object, IObservable<T>> run)
        {
            var results = new Subject<T>();
            _executed.SelectMany(parameter => run(parameter).Catch<T, Exception>(ex =>
                {
                    _thrown.OnNext(ex);
                    return Observable.Empty<T>();
                }))
                .Subscribe(results);
            return results;
        }
    }
}
