/*
 * Draws a labelled horizontal rule as a WinForms control: the label sits at the left, and each
 * paint draws a line from the label's right edge to the control's right edge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms
{
    public partial class LineSeparator : UserControl
    {
        Label m_label = new Label();


        public LineSeparator(string text="", bool compact=false)
        {
            InitializeComponent();

            this.Paint += LineSeparator_Paint;

            this.Width = 350;
            TabStop = false;

            m_label.Text = text;
            m_label.AutoSize = true;

            // Non-compact separators use a font two points larger than the label's default.
            if (!compact)
            {
                m_label.Font = new Font(m_label.Font.FontFamily, m_label.Font.Size + 2, m_label.Font.Style);
            }

            m_label.ForeColor = SystemColors.ActiveCaption;

            this.Controls.Add(m_label);
        }

        private void LineSeparator_Paint(object sender, PaintEventArgs e)
        {

            Graphics g = e.Graphics;

            using Pen p = new Pen(SystemColors.ActiveCaption);
            // The label sits at the left edge, so its width marks where the line begins.
            g.DrawLine(p, new Point(m_label.Width, 10), new Point(this.Width, 10));
        }
    }
}
