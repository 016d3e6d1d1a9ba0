/*
 * Shows one radio button per data source entry and maps the checked button back to a value. With a
 * List<string> the button text is the value. With a List<List<object>> each entry is a code and a
 * label, and m_code keeps the codes in the same order as m_controls, so one index finds both.
 * SetDataSource must run before GetValue or SetValue have buttons to work with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget is used to allow the user to select one option from a list of options - SetDataSource() - using RadioButtons
    /// </summary>
    public class RadioListWidget : Widget
    {
        private readonly List<RadioButton> m_controls = new List<RadioButton>();
        private List<object> m_code;

        public List<RadioButton> Controls
        {
            get { return m_controls; }
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public RadioListWidget()
        {
            Panel.MinimumSize = new Size(30, 25);
        }

        public override void SetDataSource(object obj)
        {
            // Resetting the codes makes a later string list return button text instead of codes
            // from the earlier list.
            m_code = null;
            // Buttons of an earlier list go, so that codes stay parallel to the buttons.
            foreach (var radio in m_controls)
                radio.Dispose();
            m_controls.Clear();
            // Only generic lists get past this check; a string array, for example, throws here.
            if (!(obj is IList) || !obj.GetType().IsGenericType)
                throw new NotImplementedException();

            if (obj is List<string>)
            {
                var dataSourceList = (IList) obj;
                // Strings are added last to first, so m_controls[0] holds the list's last string,
                // and SetValue(0) checks that button.
                for (var i = dataSourceList.Count - 1; i >= 0; i--)
                    AddButton((string) dataSourceList[i]);
            }
            else if (obj is List<List<object>>)
            {
                m_code = new List<object>();
                foreach (var data in (List<List<object>>) obj)
                {
                    // Index 0 of each entry is the code and index 1 the label, which must be a
                    // string or the cast throws.
                    m_code.Add(data[0]);
                    AddButton((string) data[1]);
                }
            }
            else
                throw new NotImplementedException();
        }

        private void AddButton(string value)
        {
            var radio = new RadioButton();
            radio.Text = value;
            radio.Dock = DockStyle.Left;
            radio.AutoSize = true;
            m_controls.Add(radio);
            // Each button docks left and is brought to the front, so the buttons sit side by side
            // in the panel.
            Panel.Controls.Add(radio);
            radio.BringToFront();
        }

        public override object GetValue()
        {
            foreach (var button in m_controls)
                if (button.Checked)
                {
                    // Codes and buttons share indices, so the code at the checked button's index
                    // is returned.
                    if (m_code != null)
                        return m_code[m_controls.IndexOf(button)];
                    return button.Text;
                }
            return null;
        }

        public override void SetValue(object obj)
        {
            // Null checks the first button, if there is one.
            if (obj == null)
            {
                if (m_controls.Count > 0)
                    SetValue(0);
                return;
            }
            // An in-range int is taken as a button index even when codes exist: with codes [10,
            // 20], SetValue(1) checks the second button, while SetValue(10) is out of range and
            // goes through m_code to the first. A code missing from m_code gives index -1, and the
            // indexer throws ArgumentOutOfRangeException.
            if (obj is int && (int) obj < m_controls.Count && 0 <= (int) obj)
                m_controls[(int) obj].Checked = true;
            else if (m_code != null)
                m_controls[m_code.IndexOf(obj)].Checked = true;
            else if (obj is string)
            {
                // A string matching no button's text leaves the selection unchanged.
                foreach (var button in m_controls)
                    if (button.Text == (string) obj)
                        button.Checked = true;
            }
            else
                throw new NotImplementedException("Value of type: " + obj.GetType());
        }
    }
}
