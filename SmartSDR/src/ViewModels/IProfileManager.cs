/*
 * Profile operations (delete, load, save, create, reset), each offered both as a method and as a
 * bindable ICommand, together with settable SelectedProfile and ProfileNameToSave names.
 */
using System.Windows.Input;

namespace SmartSDR.ViewModels
{
    public interface IProfileManager
    {
        string ProfileNameToSave { get; set; }
        string SelectedProfile { get; set; }

        void Delete();
        ICommand DeleteCommand { get; set; }

        void Load();
        ICommand LoadCommand { get; set; }

        void Save();
        ICommand SaveCommand { get; set; }

        void Create();
        ICommand CreateCommand { get; set; }

        void Reset();
        ICommand ResetCommand { get; set; }
    }
}
