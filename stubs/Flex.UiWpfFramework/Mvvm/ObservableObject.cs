// Stands in for Flex.UiWpfFramework's ObservableObject: the base that raises PropertyChanged for view models.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Flex.UiWpfFramework.Mvvm
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
