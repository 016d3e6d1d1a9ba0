/*
 * Wraps a NumericUpDown for numeric fields. SetValue accepts several input types and GetValue
 * converts the result to PreferredType. A change is reported on Leave only when the value differs
 * from the one taken on Enter.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget is used to get numeric values from the user
    /// </summary>
    public class NumericWidget : Widget
    {
        /// <summary>
        /// The range spans the whole of decimal, so no value set through SetValue falls outside
        /// Minimum or Maximum.
        /// </summary>
        protected NumericUpDown m_control = new NumericUpDown
        {
            Dock = DockStyle.Top,
            Maximum = decimal.MaxValue,
            Minimum = decimal.MinValue
        };

        protected decimal m_originalValue;

        public Control Control
        {
            get { return m_control; }
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public NumericWidget()
        {
            Panel.Controls.Add(m_control);
            m_control.Enter += m_control_Enter;
            m_control.Leave += m_control_Leave;
        }

        public override void SetValue(object obj)
        {
            // Null resets to 0, and strings parse with the invariant culture, so "1.5" is one and
            // a half in any locale; other types, double included, throw NotImplementedException.
            if (obj == null)
                m_control.Value = 0;
            else if (obj is int)
                m_control.Value = (int) obj;
            else if (obj is decimal)
                m_control.Value = (decimal) obj;
            else if (obj is string)
                m_control.Value = Convert.ToDecimal((string) obj, CultureInfo.InvariantCulture);
            else
                throw new NotImplementedException();
        }

        /// <summary>
        ///     Gets the current value
        /// </summary>
        /// <returns>The current value. The returning type will be the value selected in the PreferredType field</returns>
        public override object GetValue()
        {
            // For int the decimal is truncated toward zero, so 3.7 becomes 3, and a value beyond
            // the int range throws OverflowException; strings use the invariant culture, matching
            // SetValue.
            if (PreferredType == typeof (int))
                return (int) m_control.Value;
            if (PreferredType == typeof (string))
                return m_control.Value.ToString(CultureInfo.InvariantCulture);
            return m_control.Value;
        }

        private void m_control_Leave(object sender, EventArgs e)
        {
            if (m_originalValue != m_control.Value)
                OnValueChangedByUser(e);
        }

        private void m_control_Enter(object sender, EventArgs e)
        {
            m_originalValue = m_control.Value;
        }
    }
}
