/*
 * Combo widget whose control suggests matching entries from its own item list while the user
 * types.
 */
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    public class AutoCompleteWidget : ComboWidget
    {
        public AutoCompleteWidget()
        {
            m_control.AutoCompleteMode = AutoCompleteMode.Suggest;
            m_control.AutoCompleteSource = AutoCompleteSource.ListItems;
        }
    }

}
