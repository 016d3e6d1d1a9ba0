/*
 * Code-behind for a WPF confirmation window; its constructor only loads the layout declared in
 * XAML.
 */
using System.Windows;

namespace MelriVik.GoCurrent.Client.Wizard.ConfirmDialog
{
    /// <summary>
    /// Interaction logic for ConfirmDialogWindow.xaml
    /// </summary>
    public partial class ConfirmDialogWindow : Window
    {
        public ConfirmDialogWindow()
        {
            InitializeComponent();
        }
    }
}
