/*
 * Adds a Browse button beside TextWidget's text box and shows both in a DockPanel. A picked file
 * is stored relative to the shared static RelativeDirectory when its path contains that directory,
 * otherwise as the full path, and the pick is then reported as a user change with null event
 * arguments.
 */
using System.Windows;
using System.Windows.Controls;
using MelriVik.Modules.Forms.Widgets;
using Button = System.Windows.Controls.Button;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class OpenFileWidget : TextWidget
    {
        public string Filter { get; set; }

        public static string RelativeDirectory { get; set; }
        public readonly DockPanel Panel = new DockPanel { VerticalAlignment = VerticalAlignment.Stretch };
        private readonly Button _browseButton = new Button { Content = "Browse" };

        public override UIElement UiElement => Panel;

        public OpenFileWidget()
        {
            _browseButton.Click += _browseButton_Click;
            DockPanel.SetDock(this.TextBox, Dock.Top);
            DockPanel.SetDock(_browseButton, Dock.Right);

            TextBox.VerticalAlignment = VerticalAlignment.Center;
            TextBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            _browseButton.HorizontalAlignment = HorizontalAlignment.Right;
            Panel.Children.Add(_browseButton);
            // Added last, the text box fills the space left of the right-docked button under
            // DockPanel's default LastChildFill.
            Panel.Children.Add(TextBox);
        }

        private void _browseButton_Click(object sender, RoutedEventArgs e)
        {
            Browse();
        }

        protected virtual void Browse()
        {
            var dialog = new System.Windows.Forms.OpenFileDialog { Filter = Filter };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // This reads the dialog's own setting, true by default, rather than checking the
                // file.
                if (dialog.CheckFileExists)
                {
                    try
                    {
                        // Any exception, from a null RelativeDirectory in Contains or from paths
                        // with no common prefix, falls back to the full path.
                        if (dialog.FileName.Contains(RelativeDirectory))
                        {
                            SetValue(Helpers.GetRelativePath(RelativeDirectory, dialog.FileName));
                        }
                        else
                        {
                            SetValue(dialog.FileName);
                        }
                    }
                    catch
                    {
                        SetValue(dialog.FileName);
                    }
                    
                    
                    OnValueChangedByUser(null);
                }
            }
        }
    }
}
