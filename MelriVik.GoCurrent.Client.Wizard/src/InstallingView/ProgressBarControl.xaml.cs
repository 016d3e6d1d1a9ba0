/*
 * Code-behind for the progress bar user control; it only loads its XAML.
 */
using System.Windows.Controls;


namespace MelriVik.GoCurrent.Client.Wizard.InstallingView
{
    /// <summary>
    /// Interaction logic for ProgressBarControl.xaml
    /// </summary>
    public partial class ProgressBarControl : UserControl
    {
        public ProgressBarControl()
        {
            InitializeComponent();
        }
    }
}
