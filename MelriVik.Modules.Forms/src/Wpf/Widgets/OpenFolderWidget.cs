/*
 * Reuses OpenFileWidget with a folder dialog: it opens at the current text, stores the chosen
 * folder relative to RelativeDirectory when it contains it, falls back to the full path on any
 * failure, and reports a user change.
 */
namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class OpenFolderWidget : OpenFileWidget
    {
        protected override void Browse()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = (string)GetValue() };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    if (dialog.SelectedPath.Contains(OpenFileWidget.RelativeDirectory))
                    {
                        SetValue(Helpers.GetRelativePath(OpenFileWidget.RelativeDirectory, dialog.SelectedPath));
                    }
                    else
                    {
                        SetValue(dialog.SelectedPath);
                    }
                }
                catch
                {
                    SetValue(dialog.SelectedPath);
                }
                OnValueChangedByUser(null);
            }
        }
    }
}
