// Stands in for Flex.UiWpfFramework's SafeObservableCollection: an ObservableCollection whose changes and Safe* reads share one lock.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Flex.UiWpfFramework.Mvvm
{
    public class SafeObservableCollection<T> : ObservableCollection<T>
    {
        private readonly object _lock = new object();

        public SafeObservableCollection() { }

        public SafeObservableCollection(IEnumerable<T> items) : base(items) { }

        public int SafeCount
        {
            get { lock (_lock) return Count; }
        }

        public T SafeGetItemAtIndex(int index)
        {
            lock (_lock) return this[index];
        }

        public List<T> SafeGetList()
        {
            lock (_lock) return new List<T>(this);
        }

        public List<T> SafeGetCopy() => SafeGetList();

        public bool SafeContains(T item)
        {
            lock (_lock) return Contains(item);
        }

        protected override void InsertItem(int index, T item)
        {
            lock (_lock) base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            lock (_lock) base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            lock (_lock) base.SetItem(index, item);
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            lock (_lock) base.MoveItem(oldIndex, newIndex);
        }

        protected override void ClearItems()
        {
            lock (_lock) base.ClearItems();
        }
    }
}
