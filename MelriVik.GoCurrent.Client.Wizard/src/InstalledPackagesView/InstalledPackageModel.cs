/*
 * Holds one installed package's details for WPF data binding, using two change-notification
 * schemes. VersionQuery and UpdateStrategy raise PropertyChanged only when the new value differs,
 * while UpdateRequired is a dependency property that WPF tracks itself. The other properties are
 * plain auto-properties, so changing them after binding raises no notification.
 */
using System.ComponentModel;
using System.Windows;
using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    public class InstalledPackageModel : DependencyObject, INotifyPropertyChanged
    {
        private string _versionQuery;
        private UpdateStrategy _updateStrategy;
        
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string VersionQuery
        {
            get { return _versionQuery; }
            set
            {
                // The inequality check drops redundant events: assigning the same query twice
                // raises PropertyChanged only once.
                if (_versionQuery != value)
                {
                    _versionQuery = value;
                    OnPropertyChanged("VersionQuery");
                }
            }
        }
        public bool Selected { get; set; }
        public string SelectedString { get; set; }
        public UpdateStrategy UpdateStrategy
        {
            get { return _updateStrategy; }
            set
            {
                if (_updateStrategy != value)
                {
                    _updateStrategy = value;
                    OnPropertyChanged("UpdateStrategy");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional invoke makes raising with no subscribers a no-op.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Registered once for the type; reads return UpdateRequiredEnum.None until a value is set.
        /// </summary>
        public static readonly DependencyProperty UpdateRequiredProperty = DependencyProperty.Register("UpdateRequired", typeof(UpdateRequiredEnum), typeof(InstalledPackageModel), new PropertyMetadata(UpdateRequiredEnum.None));
        public UpdateRequiredEnum UpdateRequired
        {
            get => (UpdateRequiredEnum)GetValue(UpdateRequiredProperty);
            set => SetValue(UpdateRequiredProperty, value);
        }
        /// <summary>
        /// Defaults to true, so a package counts as removable unless a caller sets it false.
        /// </summary>
        public bool CanRemove { get; set; } = true;

        #region GoCurrent stuff
        public System.Guid? ServerSourceGuid { get; set; }
        public string DateInstalled { get; set; }
        public string DateUpdated { get; set; }
        #endregion
    }
}
