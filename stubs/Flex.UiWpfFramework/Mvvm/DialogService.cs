// Stands in for Flex.UiWpfFramework's dialog service: shows message boxes for view models.
using System.Windows;

namespace Flex.UiWpfFramework.Mvvm
{
    public interface IDialogService
    {
        MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);
        MessageBoxResult ShowWarningYesNoBox(string messageBoxText, string caption);
    }

    public class DialogService : IDialogService
    {
        public MessageBoxResult ShowMessageBox(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult) =>
            MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);

        public MessageBoxResult ShowWarningYesNoBox(string messageBoxText, string caption) =>
            ShowMessageBox(messageBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
    }
}
