/*
 * Collects a program to run: an executable path picked through an open-file widget filtered to
 * .exe or all files, its command-line arguments, and a checkbox flag.
 */
using MelriVik.Modules.Forms.Widgets;
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Winforms.Contrib.Windows {
    public class ExecutableForm : Form {
        public readonly Field ExePath;
        public readonly Field Arguments;
        public readonly Field WaitForExit;

        public ExecutableForm(object exePathDataSource = null) {
            Title = "Executable";

            ExePath = AddField(new Field("ExePath", "Program", "", typeof(string), typeof(OpenFileWidget), null, exePathDataSource));
            (ExePath.Widget as OpenFileWidget).Filter = "Executable (*.exe)|*.exe|All files (*.*)|*.*";

            Arguments = AddField(new Field("Arguments", "Arguments", "", typeof(string), typeof(TextWidget)));
            // The field is stored as WaitForExit but is shown to the user as "Hide on Run".
            WaitForExit = AddField(new Field("WaitForExit", "Hide on Run", "", typeof(bool), typeof(CheckBoxWidget)));
        }
    }
}
