// Stands in for Flex.UiWpfFramework's SortedObservableCollection: an ObservableCollection that inserts each item in sorted order.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Flex.UiWpfFramework.Mvvm
{
    public class SortedObservableCollection<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            index = 0;
            while (index < Count && Comparer<T>.Default.Compare(this[index], item) <= 0) index++;
            base.InsertItem(index, item);
        }
    }
}
