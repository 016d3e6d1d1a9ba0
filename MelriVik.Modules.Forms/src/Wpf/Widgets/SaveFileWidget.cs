/*
 * Shows a save dialog in place of the inherited open-file browse step, stores the chosen path
 * through SetValue, relative to RelativeDirectory where possible, and then raises a user-change
 * notification.
 */
namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class SaveFileWidget : OpenFileWidget
    {
        /// <summary>
        /// A cancelled dialog leaves the value unchanged and raises no event.
        /// </summary>
        protected override void Browse()
        {
            var dialog = new System.Windows.Forms.SaveFileDialog { Filter = Filter };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                {
                    try
                    {
                        // A path under RelativeDirectory is stored relative to it. Any exception
                        // stores the absolute path.
                        if (dialog.FileName.Contains(RelativeDirectory))
                        {
                            // GetRelativePath throws ArgumentException when no relative path
                            // exists, which sends control to the catch below.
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
                    
                    
                    // Reported only when the dialog is confirmed.
                    OnValueChangedByUser(null);
                }
            }
        }
    }
}
