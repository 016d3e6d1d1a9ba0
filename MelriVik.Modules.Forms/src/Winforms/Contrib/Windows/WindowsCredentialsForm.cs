using MelriVik.Modules.Forms.Widgets;
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Winforms.Contrib.Windows {
    public class WindowsCredentialsForm : Form {
        public bool ShowAskForCredentials { get; set; }
        public Field<TextWidget, string> Username { get; }
        public Field<HiddenWidget, string> _Username { get; }
        public Field<PasswordWidget, string> Password { get; }
        public Field<HiddenWidget, string> Domain { get; }
        public Field<CheckBoxWidget, bool> NetOnly { get; }
        public Field<CheckBoxWidget, bool> AskForCredentials { get; }

        public WindowsCredentialsForm(bool showAskForCredentials = false) {
            Title = "Run as Different Windows User";
            ShowAskForCredentials = showAskForCredentials;

            if (showAskForCredentials) {
                AskForCredentials = AddField(new Field<CheckBoxWidget, bool>("AskForCredentials", "Ask on Startup", "", false));
                AskForCredentials.Widget.ValueChangedByUser += Widget_ValueChangedByUser;
            }

            // The visible field uses a different id from the hidden "Username" field, so the two
            // hold separate values, and the visible one shows the combined domain and user.
            Username = AddField(new Field<TextWidget, string>("Username_bogus", "Username"));
            Password = AddField(new Field<PasswordWidget, string>("Password", "Password"));
            _Username = AddField(new Field<HiddenWidget, string>("Username", "Username"));
            Domain = AddField(new Field<HiddenWidget, string>("Domain", "Domain"));
            NetOnly = AddField(new Field<CheckBoxWidget, bool>("NetOnly", "Net Only", "", false));
        }

        public System.Func<string, string> Decrypter {
            get { return Password.Widget.Decrypter; }
            set { Password.Widget.Decrypter = value; }
        }

        public System.Func<string, string> Encrypter {
            get { return Password.Widget.Encrypter; }
            set { Password.Widget.Encrypter = value; }
        }

        public override void LoadData() {
            base.LoadData();

            // This runs after base.LoadData so the hidden fields already hold their loaded values;
            // e.g. domain "CORP" and user "ann" show CORP\ann, and an empty domain shows just ann.
            Username.Widget.SetValue(JoinDomainUser(Domain.Value, _Username.Value));

            if (ShowAskForCredentials) {
                // Trigger a modification
                Widget_ValueChangedByUser(AskForCredentials.Widget, null);
            }
        }

        public override void SaveData() {
            string username = "";
            string domain = "";
            // The hidden fields are filled before base.SaveData so that the split parts are what
            // gets saved.
            SplitDomainUser(Username.Value, ref username, ref domain);

            _Username.Widget.SetValue(username);
            Domain.Widget.SetValue(domain);

            base.SaveData();
        }

        private void Widget_ValueChangedByUser(object sender, System.EventArgs e) {
            if (!(sender is CheckBoxWidget)) {
                return;
            }

            CheckBoxWidget checkBox = (CheckBoxWidget)sender;
            Password.Widget.Enabled = !checkBox.Checked;
        }

        public static void SplitDomainUser(string input, ref string username, ref string domain) {
            string[] split = input.Split('\\');

            // Input has a domain
            if (split.Length == 2) {
                username = split[1];
                domain = split[0];
                return;
            }

            username = input;
            return;
        }

        public static string JoinDomainUser(string domain, string username) {
            if (string.IsNullOrEmpty(domain)) {
                return username;
            }
            return domain + "\\" + username;
        }
    }
}
