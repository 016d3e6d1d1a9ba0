/*
 * Bindable state for one progress bar. Each setter stores the value and raises PropertyChanged
 * with its own name through CallerMemberName, even when the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelriVik.GoCurrent.Client.Wizard.Annotations;

namespace MelriVik.GoCurrent.Client.Wizard.InstallingView
{
    public class ProgressBarModel: INotifyPropertyChanged
    {
        private string _activity;
        private string _status;
        private int _percent;
        private bool _indeterminate;
        private bool _error;

        public string Activity { get => _activity; set { _activity = value; OnPropertyChanged(); } }
        public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }
        public int Percent { get => _percent; set { _percent = value; OnPropertyChanged(); } }
        public bool Indeterminate { get => _indeterminate; set { _indeterminate = value; OnPropertyChanged(); } }

        public bool Error { get => _error; set { _error = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke lets the setters work when no listener is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
