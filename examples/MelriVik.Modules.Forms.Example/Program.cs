/*
 * Declares a five-field connection form, shows it modally over a Settings instance and logs the
 * values afterwards. Each field pairs a widget type with a value type, and the name field gets a
 * validation rule on top of being required. The exit code is 1 when the dialog closes without OK,
 * otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MelriVik.Libraries.Logger;
using MelriVik.Modules.Forms;
using MelriVik.Modules.Forms.Dialogs;
using MelriVik.Modules.Forms.Winforms.Views;
using MelriVik.Modules.Forms.Winforms.Widgets;
using Form = MelriVik.Modules.Forms.Form;

namespace MelriVik.Modules.Forms.Example
{
    public class Settings
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public bool Enabled { get; set; }
        public int Port { get; set; }
        public string Mode { get; set; }
    }

    /// <summary>
    /// Declares a form, shows it in a FormDialog bound to a Settings object and prints what was saved.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for its dialogs and
        /// COM-based features.
        /// </summary>
        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();

            var form = new Form { Title = "Connection" };
            var name = form.AddField(new Field<TextWidget, string>("Name", "Name", "At least 3 characters") { Required = true });
            // Returns a message for text under 3 characters and null otherwise; a null value
            // counts as empty, so "bo" or nothing gives "Too short." while "bob" passes.
            name.RegisterValidationFunc(v => ((string)v ?? "").Length < 3 ? "Too short." : null);
            form.AddField(new Field<PasswordWidget, string>("Password", "Password"));
            form.AddField(new Field<CheckBoxWidget, bool>("Enabled", "Enabled"));
            form.AddField(new Field<NumericWidget, int>("Port", "Port") { InitialValue = 1433 });
            form.AddField(new Field<DropDownWidget, string>("Mode", "Mode") { DataSource = new List<string> { "Fast", "Safe" } });

            var settings = new Settings { Name = "bob", Port = 8080, Mode = "Safe" };
            // Disposing the dialog at block end leaves settings, a separate object, readable for
            // the log line below.
            using (var dialog = new FormDialog("Save"))
            {
                dialog.GenericInit("Example", form, settings, new TableLayoutView { Columns = 1 });
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    Log.Instance.Info("cancelled");
                    return 1;
                }
            }

            Log.Instance.Info($"saved Name={settings.Name}, Enabled={settings.Enabled}, Port={settings.Port}, Mode={settings.Mode}");
            return 0;
        }
    }
}
