/*
 * Two ICommand implementations that call a delegate and ignore the command parameter. RelayCommand
 * runs its action synchronously. AsyncRelayCommand awaits a task and reports that it cannot
 * execute while one is running. CanExecuteChanged fires only from RaiseCanExecuteChanged, which
 * AsyncRelayCommand also calls around each run.
 */
#nullable enable

using System;
using System.Windows.Input;

namespace CyreTra.UI.ViewModels.Commands
{
    /// <summary>
    /// Simple ICommand implementation that relays to a delegate.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// With no predicate, the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public void RaiseCanExecuteChanged() =>
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// ICommand that runs an async delegate with protection against concurrent executions.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<System.Threading.Tasks.Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<System.Threading.Tasks.Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) =>
            !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// Setting the flag before the first await makes a second Execute during a run return at
        /// the CanExecute check. The finally block clears the flag and raises CanExecuteChanged
        /// even when the task faults. Because the method is async void, the exception is then
        /// raised on the SynchronizationContext current when Execute began, not returned.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;
            _isExecuting = true;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() =>
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
