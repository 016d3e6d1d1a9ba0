/*
 * Code-behind for a WPF list control that reacts to mouse-up on an item panel. It asks its
 * ExpandPanelHelper to collapse all panels and expand that item's ExpandPanel, then refreshes the
 * layout of the item's DetailContentControl.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Wizard.WpfConverts;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesHistoryView
{
	/// <summary>
	/// Interaction logic for InstalledPackagesHistoryControl.xaml
	/// </summary>
	public partial class InstalledPackagesHistoryControl : System.Windows.Controls.UserControl
	{
		private readonly ExpandPanelHelper _expandPanelHelper = new ExpandPanelHelper();
		public InstalledPackagesHistoryControl()
		{
			InitializeComponent();
		}

		private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (sender is StackPanel itemPanel)
			{
				if (itemPanel.FindName("ExpandPanel") is StackPanel expandPanel)
				{
					_expandPanelHelper.CollapseAll();
					_expandPanelHelper.SetExpanded(itemPanel, expandPanel);
				}

				// This step does not depend on the expand step above, so the layout refresh still
				// runs when the item has no ExpandPanel.
				if (itemPanel.FindName("DetailContentControl") is ContentControl contentControl)
				{
					contentControl.UpdateLayout();
				}
			}
		}
	}
}
