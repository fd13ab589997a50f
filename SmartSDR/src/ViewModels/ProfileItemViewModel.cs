/*
 * Holds a profile name and a checked flag for binding, raising a property-changed notification
 * only when a setter receives a different value.
 */
using Flex.UiWpfFramework.Mvvm;

namespace SmartSDR.ViewModels
{
	public class ProfileItemViewModel : ObservableObject
	{
		private string _profileName;
		public string ProfileName
		{
			get { return _profileName; }
			set { if (_profileName != value) { _profileName = value; RaisePropertyChanged(nameof(ProfileName)); } }
		}

		private bool _isChecked;
		public bool IsChecked
		{
			get { return _isChecked; }
			set { if (_isChecked != value) { _isChecked = value; RaisePropertyChanged(nameof(IsChecked)); } }
		}

		/// <summary>
		/// Assigns the backing fields directly, so building the item raises no change
		/// notifications.
		/// </summary>
		public ProfileItemViewModel(string profileName, bool isChecked)
		{
			_profileName = profileName;
			_isChecked = isChecked;
		}
	}
}
