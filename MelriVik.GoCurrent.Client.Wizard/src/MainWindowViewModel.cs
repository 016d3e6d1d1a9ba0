using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// WizardMode shows the Back/Next/Close buttons; when false the main window shows the side menu
    /// of the manager pages instead.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private bool _wizardMode = true;

        public bool WizardMode
        {
            get => _wizardMode;
            set
            {
                _wizardMode = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
