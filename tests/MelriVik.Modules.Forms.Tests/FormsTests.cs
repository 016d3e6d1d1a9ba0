/*
 * These tests exercise Form, Field, the WinForms widgets, the layout views and FormDialog.
 * SettingsForm builds the four-field form most tests share: a required Name with a length check,
 * Enabled, Port and Mode. Data moves into the form with LoadData and back with SaveData, through
 * DictionaryAdapter or ReflectionAdapter. TestDialog exposes the dialog's protected Save and
 * Cancel buttons. Its ShowAndRun runs test code from a timer inside the modal loop, so the dialog
 * can be driven while ShowDialog blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Dialogs;
using MelriVik.Modules.Forms.Widgets;
using MelriVik.Modules.Forms.Winforms.Views;
using MelriVik.Modules.Forms.Winforms.Widgets;
using Timer = System.Windows.Forms.Timer;

namespace MelriVik.Modules.Forms.Tests
{
    /// <summary>
    /// The property names match the SettingsForm field names, which is what the object-payload test
    /// relies on.
    /// </summary>
    public class Settings
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Port { get; set; }
        public string Mode { get; set; }
    }

    /// <summary>Opens the protected Save/Cancel bar to the tests.</summary>
    public class TestDialog : FormDialog
    {
        public TestDialog() : base("Save") { }
        public Button Save => btnSave;
        public Button Cancel => btnCancel;
        public Panel SaveBar => pnlSave;

        /// <summary>
        /// Shows the dialog modally and runs the action from a timer once it is on screen; an exception
        /// in the action closes the dialog and is thrown here.
        /// </summary>
        public DialogResult ShowAndRun(Action action)
        {
            Exception failure = null;
            // A WinForms Timer ticks on the UI thread inside the modal message loop, so the action
            // can touch controls.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The timer is stopped first, so the action runs once even if it pumps messages
                // itself.
                timer.Stop();
                try { action(); }
                catch (Exception ex) { failure = ex; Close(); }
            };
            // The timer starts only after Shown, so the action sees a visible window.
            Shown += (s, e) => timer.Start();
            var result = ShowDialog();
            // The action's exception is rethrown as the inner exception, after the dialog has
            // closed and ShowDialog has returned.
            if (failure != null) throw new Exception("in the dialog", failure);
            return result;
        }
    }

    public class FormsTests
    {
        internal static Form SettingsForm()
        {
            var form = new Form { Title = "Connection" };
            var name = form.AddField(new Field<TextWidget, string>("Name", "Name", "At least 3 characters") { Required = true });
            // Null counts as empty, so a missing name gives "Too short." as well as the required
            // message.
            name.RegisterValidationFunc(v => ((string)v ?? "").Length < 3 ? "Too short." : null);
            form.AddField(new Field<CheckBoxWidget, bool>("Enabled", "Enabled"));
            form.AddField(new Field<NumericWidget, int>("Port", "Port") { InitialValue = 1433 });
            form.AddField(new Field<DropDownWidget, string>("Mode", "Mode") { DataSource = new List<string> { "Fast", "Safe" } });
            return form;
        }

        /// <summary>
        /// Depth-first list of every descendant, each control placed before its own children.
        /// </summary>
        internal static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void FormLoadsAndSavesADictionaryPayload()
        {
            var form = SettingsForm();
            // Link makes Mode read and write the payload key "Speed" instead of "Mode".
            form.GetField("Mode").Link = "Speed";
            var payload = new Dictionary<string, object> { ["Name"] = "alice", ["Enabled"] = true, ["Speed"] = "Safe" };
            form.SetDataSourceAdapter(new DictionaryAdapter());
            form.SetDataSource(payload);
            form.LoadData();

            Assert.Equal("alice", form.GetField("Name").Value);
            Assert.Equal(true, form.GetField("Enabled").Value);
            // Port is not in the payload, so it keeps its InitialValue of 1433.
            Assert.Equal(1433, form.GetField("Port").Value);
            form.GetField("Port").Value = 8080;
            form.SaveData();

            // After saving, the payload has gained Port and kept the linked Speed key.
            Assert.Equal(new Dictionary<string, object> { ["Name"] = "alice", ["Enabled"] = true, ["Port"] = 8080, ["Speed"] = "Safe" }, payload);
        }

        [Fact]
        public void FormLoadsAndSavesAnObjectPayload()
        {
            var form = SettingsForm();
            var settings = new Settings { Name = "bob", Port = 8080, Mode = "Safe" };
            form.SetDataSourceAdapter(new ReflectionAdapter());
            form.SetDataSource(settings);
            form.LoadData();

            Assert.Equal("bob", form.GetField("Name").Value);
            Assert.Equal(8080, form.GetField("Port").Value);
            form.GetField("Enabled").Value = true;
            form.GetField("Mode").Value = "Fast";
            form.SaveData();

            Assert.Equal(("bob", true, 8080, "Fast"), (settings.Name, settings.Enabled, settings.Port, settings.Mode));
        }

        [Fact]
        public void ValidationReportsRequiredAndRegisteredMessages()
        {
            var form = SettingsForm();
            var name = form.GetField("Name");
            var errors = new List<string>();
            name.OnInvalidField += messages => errors.AddRange(messages);

            Assert.False(form.IsValid());
            // With an empty name, both messages are reported, the required one first.
            Assert.Equal(new[] { "This field is required.", "Too short." }, errors);
            errors.Clear();
            name.Value = "al";
            Assert.False(form.IsValid());
            Assert.Equal(new[] { "Too short." }, errors);
            name.Value = "alice";
            Assert.True(form.IsValid());
        }

        [Fact]
        public void DialogSavesValidInputAndCancels()
        {
            var settings = new Settings { Name = "bob", Port = 8080, Mode = "Safe" };
            var form = SettingsForm();
            using (var dialog = new TestDialog())
            {
                dialog.GenericInit("Example", form, settings);
                bool openAfterInvalidSave = false, buttonsShown = false;
                var result = dialog.ShowAndRun(() =>
                {
                    // The bar must have room for its buttons (it collapsed to 0 px under Mono).
                    buttonsShown = dialog.SaveBar.ClientRectangle.Contains(dialog.Save.Bounds) && dialog.SaveBar.ClientRectangle.Contains(dialog.Cancel.Bounds);
                    form.GetField("Name").Value = "";
                    // Save with an invalid name must leave the dialog open, which is checked by
                    // Visible straight afterwards.
                    dialog.Save.PerformClick();
                    openAfterInvalidSave = dialog.Visible;
                    form.GetField("Name").Value = "alice";
                    dialog.Save.PerformClick();
                });
                Assert.Equal(DialogResult.OK, result);
                Assert.True(buttonsShown);
                Assert.True(openAfterInvalidSave);
                Assert.Equal("alice", settings.Name);
            }

            using (var dialog = new TestDialog())
            {
                var other = SettingsForm();
                // With no payload given and the dialog cancelled, PayloadDictionary stays empty.
                dialog.GenericInit("Example", other);
                var result = dialog.ShowAndRun(() =>
                {
                    other.GetField("Name").Value = "carol";
                    dialog.Cancel.PerformClick();
                });
                Assert.Equal(DialogResult.Cancel, result);
                Assert.Empty(dialog.PayloadDictionary);
            }
        }

        [Fact]
        public void LayoutsRenderEveryVisibleField()
        {
            // The same checks run for a one-column table, a two-column table and the panel layout.
            foreach (var view in new View<Panel>[] { new TableLayoutView(), new TableLayoutView { Columns = 2 }, new PanelLayoutView() })
            {
                var form = SettingsForm();
                // The hidden field's title must not appear among the labels.
                form.AddField(new Field<HiddenWidget, string>("Secret", "Secret"));
                view.AddForm(form);
                view.Render();

                var controls = All(view.Panel).ToList();
                var labels = controls.OfType<Label>().Select(l => l.Text).ToList();
                // Only fields with a WinForms Widget have a panel to look for.
                foreach (var field in form.GetFields().Where(f => f.Widget is Winforms.Widgets.Widget))
                {
                    Assert.Contains(((Winforms.Widgets.Widget)field.Widget).Panel, controls);
                    Assert.Contains(field.Title, labels);
                }
                Assert.DoesNotContain("Secret", labels);
                // The description given to Name is shown as a label.
                Assert.Contains("At least 3 characters", labels);
            }
        }

        [Fact]
        public void TableLayoutViewPlacesItsColumnsSideBySide()
        {
            var view = new TableLayoutView { Columns = 2 };
            view.AddForm(SettingsForm());
            view.Render();

            var outer = (TableLayoutPanel)view.Panel;
            // Each column is its own table, placed in row 0 at columns 0 and 1.
            Assert.Equal(new[] { (0, 0), (1, 0) }, view.Tables.Select(t => (outer.GetColumn(t), outer.GetRow(t))));
        }

        [Fact]
        public void WidgetsSetAndGetTheirValues()
        {
            var form = new Form();
            var text = form.AddField(new Field<TextWidget, string>("Text", "Text"));
            var password = form.AddField(new Field<PasswordWidget, string>("Password", "Password"));
            var check = form.AddField(new Field<CheckBoxWidget, bool>("Check", "Check"));
            // A NumericWidget behind a string field: SetValue(42) reads back as "42".
            var number = form.AddField(new Field<NumericWidget, string>("Number", "Number"));
            var index = form.AddField(new Field<ComboWidget, int>("Index", "Index") { DataSource = new List<string> { "a", "b" } });
            var drop = form.AddField(new Field<DropDownWidget, string>("Drop", "Drop") { DataSource = new[] { "x", "y" } });
            var radio = form.AddField(new Field<RadioListWidget, object>("Radio", "Radio")
            {
                DataSource = new List<List<object>> { new List<object> { 10, "ten" }, new List<object> { 20, "twenty" } }
            });
            // Value holds the encrypted text and GetClearTextValue decrypts it: "enc:pw" loses its
            // first four characters and becomes "pw".
            password.Widget.Encrypter = s => "enc:" + s;
            password.Widget.Decrypter = s => s.Substring(4);

            text.Value = "abc";
            password.Value = "enc:pw";
            // The string "True" must read back as the bool true.
            check.Widget.SetValue("True");
            number.Widget.SetValue(42);
            // A ComboWidget behind an int field takes the index: 1 selects "b".
            index.Value = 1;

            Assert.Equal("abc", text.Value);
            Assert.Equal(("pw", "enc:pw"), (password.Widget.GetClearTextValue(), password.Value));
            Assert.True(check.Value);
            Assert.Equal("42", number.Value);
            Assert.Equal(1, index.Value);
            // With nothing set, the drop-down reads as its first item.
            Assert.Equal("x", drop.Value);
            drop.Value = "y";
            Assert.Equal("y", drop.Value);
            Assert.Equal(10, radio.Value);
            radio.Value = 20;
            Assert.Equal(20, radio.Value);
        }

        [Fact]
        public void OpenFileWidgetReportsABrowsedFile()
        {
            string file = Path.GetTempFileName();
            var form = new Form();
            var path = form.AddField(new Field<OpenFileWidget, string>("Path", "Path"));
            int changes = 0;
            form.DataChangedByUser += (s, e) => changes++;

            // Browse opens a modal file dialog and PerformClick blocks until it closes. This timer
            // drives that dialog from inside its loop.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                // Mono's file dialog is a managed form: type the name and press its Open button.
                var dialog = Application.OpenForms.Cast<System.Windows.Forms.Form>().LastOrDefault();
                if (dialog == null) return;
                timer.Stop();
                var all = All(dialog).ToList();
                all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                all.OfType<Button>().First(b => b.Text == "Open").PerformClick();
            };
            timer.Start();
            path.Widget.Panel.Controls.OfType<Button>().Single(b => b.Text == "Browse").PerformClick();

            Assert.Equal(file, path.Value);
            // A browsed file must raise DataChangedByUser exactly once.
            Assert.Equal(1, changes);
            File.Delete(file);
        }
    }
}
