using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget allows the user to select a folder in the computer.
    /// </summary>
    public class OpenFolderWidget : AutoCompleteWidget
    {
        /// <summary>
        /// The relative directory in which the user can browse the folder.
        /// Defaults to current executing assembly directory.
        /// </summary>
        public static string RelativeDirectory { get; set; }

        private readonly Button _browse = new Button
        {
            Text = "Browse",
            Dock = DockStyle.Left
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public OpenFolderWidget()
        {
            // Static and shared: the first widget constructed fills it for all folder widgets.
            if (string.IsNullOrEmpty(RelativeDirectory))
                RelativeDirectory = Helpers.GetCurrentAssemblyDirectory();

            Panel.MinimumSize = new Size(30, 25);
            _browse.Dock = DockStyle.Right;
            Panel.Controls.Add(_browse);

            _browse.Click += BrowseClick;
        }

        private void BrowseClick(object sender, EventArgs e)
        {
            // Opens at the current value, which the cast requires to be a string or null.
            using var dialog = new FolderBrowserDialog
            {
                SelectedPath = (string) GetValue()
            };
            // Cancelling keeps the value and raises no change.
            if (dialog.ShowDialog() != DialogResult.OK)
                return;
            try
            {
                // Paths containing RelativeDirectory are stored relative to it, falling back to
                // the full path if the conversion throws.
                if (dialog.SelectedPath.Contains(RelativeDirectory))
                    SetValue(Helpers.GetRelativePath(RelativeDirectory, dialog.SelectedPath));
                else
                    SetValue(dialog.SelectedPath);
            }
            catch (Exception)
            {
                SetValue(dialog.SelectedPath);
            }
            // Raised after every confirmed choice, even when the same folder is picked again, with
            // null event arguments.
            OnValueChangedByUser(null);
        }
    }
}
