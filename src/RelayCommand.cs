/*
 * Adapts delegates to ICommand. Execute calls the given action, and CanExecute calls the optional
 * predicate or returns true when there is none. CanExecuteChanged hands its subscriptions to
 * CommandManager.RequerySuggested, so WPF decides when commands are re-queried.
 */
using System;
using System.Windows.Input;
using System.Diagnostics;

namespace JaneStyleSync2ch
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            _execute = execute;
            _canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }


        public event EventHandler CanExecuteChanged
        {
            // Handlers join a static event, so this class never raises the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
