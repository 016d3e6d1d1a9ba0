/*
 * Wraps a ComboBox so a form field can pick from a list or take typed text. m_originalText holds
 * the last known value: Enter takes a snapshot, and a committed selection or changed text on Leave
 * updates it and raises OnValueChangedByUser, so each change is reported once. SetDataSource fills
 * the items, and SetValue and GetValue translate between field values and the selection, through
 * the property named by ValueMember when set or through an index when PreferredType is int.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget is used to allow users to select one option amongst a list of options.
    /// </summary>
    public class ComboWidget : Widget
    {
        protected ComboBox m_control = new ComboBox();

        private string m_originalText = "";

        /// <summary>
        ///     This field normally doesn't need to be used when developing views, but can be used if need for specific
        ///     customization
        ///     (like adding a specific event).
        /// </summary>
        public ComboBox Control
        {
            get { return m_control; }
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public ComboWidget()
        {
            m_control.Dock = DockStyle.Top;
            Panel.Controls.Add(m_control);
            m_control.SelectionChangeCommitted += m_control_SelectionChangeCommitted;
            m_control.Enter += m_control_Enter;
            m_control.Leave += m_control_Leave;
        }

        private void m_control_Leave(object sender, EventArgs e)
        {
            // Catches typed text, which raises no SelectionChangeCommitted.
            if (m_originalText != m_control.Text)
            {
                m_originalText = m_control.Text;
                OnValueChangedByUser(e);
            }
        }

        private void m_control_Enter(object sender, EventArgs e)
        {
            m_originalText = m_control.Text;
        }

        private void m_control_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (m_control.SelectedItem != null)
                if (m_originalText != m_control.SelectedItem.ToString())
                {
                    // Updating the snapshot here keeps the following Leave from reporting the same
                    // selection again.
                    m_originalText = m_control.SelectedItem.ToString();
                    OnValueChangedByUser(e);
                }
        }

        public override void SetDataSource(object obj)
        {
            // Branches are tried in order: List<string>, any other generic IList copied as
            // objects, string arrays, null (leaves the list empty), then any other IEnumerable
            // item by item. A plain string lands in that last branch and adds one item per
            // character, and other types throw NotImplementedException.
            m_control.Items.Clear();
            if (obj is List<string>)
                m_control.Items.AddRange((obj as List<string>).ToArray());
            else if (obj is IList && obj.GetType().IsGenericType)
            {
                var list = (IList) obj;
                var objArray = new object[list.Count];
                list.CopyTo(objArray, 0);
                m_control.Items.AddRange(objArray);
            }
            else if (obj is string[])
                m_control.Items.AddRange((string[]) obj);
            else if (obj == null)
                m_control.Items.Clear();
            else if (obj is IEnumerable)
                foreach (var item in (IEnumerable) obj)
                    m_control.Items.Add(item);
            else
                throw new NotImplementedException();
        }

        public override void SetValue(object obj)
        {
            // When ValueMember is set its branch runs first, so an int is matched against member
            // values and not used as an index; an unmatched value is only put into the text.
            if (obj == null)
            {
                m_control.SelectedIndex = -1;
                m_control.Text = "";
            }
            else if (!string.IsNullOrEmpty(ValueMember))
            {
                foreach (var item in m_control.Items)
                {
                    if (Equals(GetPropertyValue(item, ValueMember), obj))
                    {
                        m_control.SelectedItem = item;
                        return;
                    }
                }
                m_control.Text = obj.ToString();
            }
            else if (obj is int)
            {
                // Without ValueMember an int is an index, and one at or beyond the item count
                // leaves the selection unchanged.
                if ((int) obj < m_control.Items.Count)
                    m_control.SelectedIndex = (int) obj;
            }
            else
            {
                if (m_control.Items.Contains(obj))
                    m_control.SelectedItem = obj;
                else if (obj is string)
                {
                    m_control.SelectedIndex = -1;
                    m_control.Text = (string) obj;
                }
            }
        }

        public override object GetValue()
        {
            // Checked in order: index for int, then member value, then the item itself, then the
            // text. Empty text comes back as "" only when PreferredType is string and otherwise as
            // null, and with PreferredType int and nothing selected the result is -1.
            if (PreferredType == typeof (int))
                return m_control.SelectedIndex;
            if (!string.IsNullOrEmpty(ValueMember) && m_control.SelectedItem != null)
                return GetPropertyValue(m_control.SelectedItem, ValueMember);
            if (m_control.SelectedItem != null)
                return m_control.SelectedItem;
            if (!string.IsNullOrEmpty(m_control.Text) || string.IsNullOrEmpty(m_control.Text) && PreferredType == typeof (string))
                return m_control.Text;
            return null;
        }

        private static object GetPropertyValue(object src, string propertyName)
        {
            // Reads a public property by name through reflection; a null source or a missing
            // property gives null.
            return src?.GetType().GetProperty(propertyName)?.GetValue(src, null);
        }
    }
}
