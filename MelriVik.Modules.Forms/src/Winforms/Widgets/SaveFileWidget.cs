namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget allows the user to select a file in a directory in the computer. The diference between this
    ///     and OpenFileWidget is that it allows the user to select a file name that doesn't exist already.
    /// </summary>
    public class SaveFileWidget : OpenFileWidget
    {
        public SaveFileWidget()
        {
            // Makes the browse button open a SaveFileDialog, which accepts file names that do not
            // exist yet.
            m_save = true;
        }
    }
}
