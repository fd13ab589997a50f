/*
 * Holds one checkable owner/group entry for binding. Owner, Group and IsChecked raise change
 * notifications only when their value actually changes, and the constructor sets the fields
 * directly, so creating an item raises none.
 */
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
    public class MemoryItemViewModel : ObservableObject
    {
        private string _owner;
        private string _group;
        private bool _isChecked;

        public MemoryItemViewModel(string owner, string group, bool isChecked)
        {
            _owner = owner;
            _group = group;
            _isChecked = isChecked;
        }

        public string Owner
        {
            get => _owner;
            set
            {
                if (_owner != value)
                {
                    _owner = value;
                    RaisePropertyChanged(nameof(Owner));
                }
            }
        }
        public string Group
        {
            get => _group;
            set
            {
                if (_group != value)
                {
                    _group = value;
                    RaisePropertyChanged(nameof(Group));
                }
            }
        }

        /// <summary>
        /// The Owner and Group setters raise notifications only for their own names, not for
        /// OwnerGroup. For example, Owner "A" and Group "B" give "Owner: A  Group: B".
        /// </summary>
        public string OwnerGroup => "Owner: " + _owner + "  Group: " + _group;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    RaisePropertyChanged(nameof(IsChecked));
                }
            }
        }
    }
}
