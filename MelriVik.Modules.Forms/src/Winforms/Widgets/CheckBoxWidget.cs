/*
 * Wraps a CheckBox as a boolean form widget. User toggles are reported through
 * OnValueChangedByUser, while changes made through SetValue stay silent.
 */
using System;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    public class CheckBoxWidget : Widget
    {
        private readonly CheckBox m_control = new CheckBox();
        /// <summary>
        /// True only while SetValue runs, so the CheckedChanged event it triggers is not reported
        /// as a user change.
        /// </summary>
        private bool m_disableEvent;

        /// <summary>
        ///     This control is used to allow boolean options
        /// </summary>
        public CheckBoxWidget()
        {
            m_control.Dock = DockStyle.Top;
            Panel.Controls.Add(m_control);
            m_control.CheckedChanged += m_control_CheckedChanged;
        }

        private void m_control_CheckedChanged(object sender, EventArgs e)
        {
            if (!m_disableEvent)
                // Raise event to notify the view that the value has been changed by the user
                OnValueChangedByUser(e);
        }

        public override object GetValue()
        {
            return m_control.Checked;
        }

        public bool Checked
        {
            get { return m_control.Checked; }
        }

        public override void SetValue(object obj)
        {
            m_disableEvent = true;
            try
            {
                // Null clears the box; a string must parse with Convert.ToBoolean, such as "True"
                // or "false", or a FormatException follows; any other type must be a bool or the
                // cast throws. The finally block turns notifications back on even when conversion
                // fails.
                if (obj == null)
                    m_control.Checked = false;
                else if (obj.GetType() == typeof (string))
                    m_control.Checked = Convert.ToBoolean((string) obj);
                else
                    m_control.Checked = (bool) obj;
            }
            finally
            {
                m_disableEvent = false;
            }
        }

        public override bool Enabled
        {
            get { return m_control.Enabled; }
            set { m_control.Enabled = value; }
        }
    }
}
