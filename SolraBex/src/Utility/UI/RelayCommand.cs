using System;
using System.Windows.Input;
using Platform.Diagnostics;

namespace SolraBex.Utility.UI
{
    /// <summary>
    /// Minimal ICommand wrapping delegates; the execute callback is required, the can-execute
    /// predicate is optional.
    /// </summary>
    public class RelayCommand : ICommand{

        /// <summary>
        /// Execute function callback
        /// </summary>
        private readonly Action<object> execute;

        /// <summary>
        /// Whether the command can be executed function callback
        /// </summary>
        private readonly Predicate<object> canExecute;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RelayCommand(Action<object> execute)
        {
            Require.IsNotNull(execute);
            this.execute = execute;
        }

        /// <summary>
        /// Parameterized constructor. Takes function callbacks for whether the command can be 
        /// executed and the functionality of the command.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            Require.IsNotNull(execute);
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>
        /// Subscribes to the CommandManager to determine if the command should be requeried when 
        /// the UI thread determines it appropriate.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Forwarding to CommandManager means WPF re-evaluates CanExecute on its own input
            // events; no manual raise is available, and handlers are held by CommandManager rather
            // than this instance.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Determines whether the command can be executed.
        /// </summary>
        /// <param name="parameters">The parameters to compute whether or not this command can execute.</param>
        public bool CanExecute(Object parameters)
        {

            // Without a predicate the command is always enabled.
            return canExecute == null || canExecute(parameters);
        }

        /// <summary>
        /// Called when the command is scheduled to execute.
        /// </summary>
        /// <param name="parameters">The parameters used to determine how the command executes.</param>
        public void Execute(Object parameters)
        {
            // The parameter is passed through unchanged and CanExecute is not rechecked here;
            // callers such as buttons check it first.
            this.execute(parameters);
        }
    }
}
