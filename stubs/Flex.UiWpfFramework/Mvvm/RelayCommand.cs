// Stands in for Flex.UiWpfFramework's RelayCommand: an ICommand that runs an action with the command parameter, when its condition (if any) allows.
using System;
using System.Windows.Input;

namespace Flex.UiWpfFramework.Mvvm
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter is T p ? p : default);

        public void Execute(object parameter) => _execute(parameter is T p ? p : default);
    }
}
