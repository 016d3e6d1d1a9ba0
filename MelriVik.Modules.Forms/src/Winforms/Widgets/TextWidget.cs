/*
 * Wraps a single-line TextBox as a text field and reports a user change on Leave when the value
 * differs from the one taken on Enter.
 */
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget allows the user to input text through a single line textbox.
    /// </summary>
    public class TextWidget : Widget
    {
        protected TextBox _control = new TextBox();
        private string _originalValue = "";
        protected string InitialValue = "";

        public TextBox Control
        {
            get { return _control; }
        }

        public TextWidget()
        {
            _control.Dock = DockStyle.Top;
            Panel.Controls.Add(_control);
            _control.Enter += m_control_Enter;
            _control.Leave += m_control_Leave;
        }

        private void m_control_Leave(object sender, System.EventArgs e)
        {
            // Both snapshots go through the virtual GetValue, so a subclass such as PasswordWidget
            // compares its encrypted output and not the raw text.
            if (_originalValue != (string) GetValue())
                OnValueChangedByUser(e);
        }

        private void m_control_Enter(object sender, System.EventArgs e)
        {
            _originalValue = (string) GetValue();
        }

        public override void SetValue(object obj)
        {
            // A value that is not a string makes the cast throw InvalidCastException; null leaves
            // the box empty.
            _control.Text = (string) obj;
        }

        public override object GetValue()
        {
            return _control.Text;
        }

        public override bool Enabled
        {
            get { return _control.Enabled; }
            set { _control.Enabled = value; }
        }
    }
}
