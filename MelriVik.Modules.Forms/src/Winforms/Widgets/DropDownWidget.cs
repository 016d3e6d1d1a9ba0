using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     Similar to the combo widget but will only allow the user to select one of the values in the list of options.
    /// </summary>
    public class DropDownWidget : ComboWidget
    {
        public DropDownWidget()
        {
            // The user can only pick listed items, not type text.
            m_control.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        public override void SetValue(object obj)
        {
            // Null selects the first item rather than clearing the selection; with no items,
            // nothing changes.
            if (obj == null)
            {
                if (m_control.Items.Count > 0)
                    m_control.SelectedIndex = 0;
            }
            else
                base.SetValue(obj);
        }
    }
}
