// Stand-in for FlexLib's property-change plumbing: values kept in memory, PropertyChanged raised on change.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flex.Smoothlake.FlexLib
{
    public abstract class ObservableModel : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T Get<T>([CallerMemberName] string name = null)
        {
            lock (_values) return _values.TryGetValue(name, out object v) ? (T)v : default;
        }

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            lock (_values)
            {
                if (Equals(_values.TryGetValue(name, out object old) ? (T)old : default, value)) return;
                _values[name] = value;
            }
            Raise(name);
        }

        protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // Reports every value held again, as a device answering a status request does
        protected void RaiseAll()
        {
            string[] names;
            lock (_values) names = _values.Keys.ToArray();
            foreach (string name in names) Raise(name);
        }
    }
}
