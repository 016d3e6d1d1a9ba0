/*
 * Code-behind for a XAML control that only loads its markup and holds no logic or state of its
 * own.
 */
namespace MelriVik.GoCurrent.Client.Wizard.InstallersView
{
    using System.Windows.Controls;
    using MelriVik.GoCurrent.Common.Servers.Models;

    /// <summary>
    /// Interaction logic for SetupBundlesControl.xaml
    /// </summary>
    public partial class SetupBundlesControl
    {
        public SetupBundlesControl()
        {
            this.InitializeComponent();
        }
    }
}
