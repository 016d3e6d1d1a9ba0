/*
 * Handles mouse-up on a StackPanel by looking up its child named ExpandPanel and passing both to a
 * helper, after first calling the helper's CollapseAll.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    /// <summary>
    /// Interaction logic for serverinstancecontrol.xaml
    /// </summary>
    public partial class ServerInstanceControl
    {
        private readonly WpfConverts.ExpandPanelHelper _expandPanelHelper = new WpfConverts.ExpandPanelHelper();

        public ServerInstanceControl()
        {
            this.InitializeComponent();
        }

        private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is StackPanel panel)
            {
                // Clicks from senders that are not StackPanels, or that have no ExpandPanel, are
                // ignored.
                if (panel.FindName("ExpandPanel") is StackPanel expandPanel)
                {
                    // CollapseAll comes before SetExpanded so that it cannot undo the expansion of
                    // the clicked panel.
                    _expandPanelHelper.CollapseAll();
                    _expandPanelHelper.SetExpanded(panel, expandPanel);
                }
            }
        }
    }
}
