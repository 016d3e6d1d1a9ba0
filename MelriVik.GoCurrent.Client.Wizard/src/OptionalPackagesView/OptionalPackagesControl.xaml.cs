/*
 * Code-behind for the optional packages control; the constructor only loads its XAML components.
 */
using System.Windows.Controls;

namespace MelriVik.GoCurrent.Client.Wizard.OptionalPackagesView
{
    public partial class OptionalPackagesControl
    {
        public OptionalPackagesControl()
        {
            InitializeComponent();
        }
    }
}
