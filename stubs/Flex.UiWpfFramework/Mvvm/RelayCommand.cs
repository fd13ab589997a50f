// Stands in for Flex.UiWpfFramework's RelayCommand: an ICommand that runs an action with the command parameter.
using System;
using System.Windows.Input;

namespace Flex.UiWpfFramework.Mvvm
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter is T p ? p : default);
    }
}
