using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelriVik.GoCurrent.Client.Wizard.WpfConverts
{
    /// <summary>
    /// Remembers the panels a list has expanded, so they can all be collapsed before another one
    /// opens.
    /// </summary>
    public class ExpandPanelHelper
    {
        private readonly List<StackPanel> _expanded = new List<StackPanel>();

        public void CollapseAll()
        {
            foreach (var panel in _expanded)
            {
                panel.Visibility = Visibility.Collapsed;
            }
            _expanded.Clear();
        }

        public void SetExpanded(StackPanel item, StackPanel expandPanel)
        {
            expandPanel.Visibility = Visibility.Visible;
            _expanded.Add(expandPanel);
        }
    }
}
