/*
 * Code-behind for a WPF user control whose constructor only loads its XAML through
 * InitializeComponent; it has no logic of its own.
 */
using System.Windows.Controls;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesHistoryView
{
	/// <summary>
	/// Interaction logic for InstalledInstancesHistoryDetailControl.xaml
	/// </summary>
	public partial class InstalledInstancesHistoryDetailControl : System.Windows.Controls.UserControl
	{
		public InstalledInstancesHistoryDetailControl()
		{
			InitializeComponent();
		}
	}
}
