// Stands in for AsyncAwaitBestPractices.MVVM's async command: an ICommand whose action returns a Task.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM
{
    public interface IAsyncCommand<T> : ICommand
    {
    }

    /// <summary>
    /// Execute passes default for a parameter that is not a T, where the library's command throws
    /// instead.
    /// </summary>
    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<object, bool> _canExecute;

        public AsyncCommand(Func<T, Task> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        // WPF asks again whenever the input state changes, as the callers' conditions are plain properties.
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        // Asks WPF on its UI thread to query every command again, as a caller may raise this from any thread.
        public void RaiseCanExecuteChanged() => Application.Current?.Dispatcher.BeginInvoke(new Action(CommandManager.InvalidateRequerySuggested));

        // An exception reaches the dispatcher as from any event handler.
        async void ICommand.Execute(object parameter) => await _execute(parameter is T p ? p : default);
    }
}
