namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class SaveFileWidget : OpenFileWidget
    {
        protected override void Browse()
        {
            var dialog = new System.Windows.Forms.SaveFileDialog { Filter = Filter };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                {
                    try
                    {
                        // Containment is tested against the assembly directory, while the relative
                        // path is built from RelativeDirectory. Any exception stores the absolute
                        // path.
                        if (dialog.FileName.Contains(Helpers.GetCurrentAssemblyDirectory()))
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
                    
                    
                    // Reported only when the dialog is confirmed.
                    OnValueChangedByUser(null);
                }
            }
        }
    }
}
