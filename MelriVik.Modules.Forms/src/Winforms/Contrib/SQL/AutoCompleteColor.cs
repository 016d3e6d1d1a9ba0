/*
 * Adds a square, flat, colored button to the right edge of an autocomplete widget's panel and uses
 * it as a status indicator. SetColor sets the button's color and an optional message, and clicking
 * the button shows that message in a message box.
 */
using System.Drawing;
using System.Windows.Forms;
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Winforms.Contrib.SQL
{
    public class AutoCompleteColor : AutoCompleteWidget
    {
        private Button m_colorButton = new Button()
        {
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            Text = "",
            Dock = DockStyle.Right
        };

        private string m_lastMessage = "";
        private MessageBoxIcon m_icon = MessageBoxIcon.Information;

        public AutoCompleteColor()
        {
            // The width is set to the button's current height so the button is square.
            m_colorButton.Size = new System.Drawing.Size(m_colorButton.Size.Height, m_colorButton.Size.Height);

            m_colorButton.Click += MColorButtonOnClick;

            Panel.Controls.Add(m_colorButton);
        }

        private void MColorButtonOnClick(object sender, System.EventArgs eventArgs)
        {
            if (string.IsNullOrEmpty(m_lastMessage))
            {
                return;
            }

            MessageBox.Show(m_lastMessage, "Information", MessageBoxButtons.OK, m_icon);
        }

        public void SetColor(Color color, string message, MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            m_icon = icon;
            m_lastMessage = message;
            // A "?" shows that a click will display a message; with an empty message the button is
            // blank and the click handler returns without showing anything.
            m_colorButton.Text = string.IsNullOrEmpty(m_lastMessage) ? "" : "?";
            m_colorButton.BackColor = color;
        }
    }
}
