using System.Windows.Controls;
using MelriVik.GoCurrent.Client.Wizard.NoUpdatesAvailableView;

namespace MelriVik.GoCurrent.Client.Wizard.NoUpdatesView
{
    /// <summary>
    /// Tells that nothing new can be installed, and which update strategy is in effect.
    /// </summary>
    public partial class NoUpdatesAvailable : Page
    {
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization();

        public NoUpdatesAvailable(NoUpdatesAvailableViewModel viewModel)
        {
            InitializeComponent();
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            DataContext = viewModel;
        }
    }
}
