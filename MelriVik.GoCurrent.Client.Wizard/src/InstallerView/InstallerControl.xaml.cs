/*
 * Code-behind for the installer control; its constructor only loads the XAML-defined components.
 */
using System.Windows.Controls;

namespace MelriVik.GoCurrent.Client.Wizard.InstallerView
{
    public partial class InstallerControl
    {
        public InstallerControl()
        {
            InitializeComponent();
        }

    }
}
