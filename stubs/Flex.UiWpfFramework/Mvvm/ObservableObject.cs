// Stands in for Flex.UiWpfFramework's ObservableObject: the base that raises PropertyChanged for view models.
using System.ComponentModel;

namespace Flex.UiWpfFramework.Mvvm
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
