using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Widgets
{
    /// <summary>
    ///     This widget contains special behaviour and text needed to identify a field in a form,
    ///     but is not needed to collect data from that field.
    /// </summary>
    public class Widget : Forms.Widget
    {
        /// <summary>
        /// Hosts the input controls; layouts place this panel inside their own.
        /// </summary>
        public Panel Panel { get; }

        public Widget()
        {
            Panel = new Panel();
            Panel.Dock = DockStyle.Fill;
            Panel.AutoSize = true;
        }
        public override bool Focus()
        {
            // Focuses the first child control; returns false when the panel is empty.
            return Panel.Controls.Count > 0 && Panel.Controls[0].Focus();
        }
    }
}
