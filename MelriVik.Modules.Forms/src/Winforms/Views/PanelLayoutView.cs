/*
 * Lays out form fields in a single vertical stack on one panel, using the render sequence
 * inherited from View<Panel>, which calls RenderTitle and RenderField. Each block (form separator,
 * field title, input area with error and help text) is docked to the top and brought to the front
 * as soon as it is added, so each new block lands below the earlier ones. Render clears the panel
 * first, so a second call rebuilds the layout instead of appending to it. Error display is wired
 * to the field's validation events and changes without re-rendering.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVik.Modules.Forms.Winforms.Views
{
    public class PanelLayoutView : View<Panel>
    {
        private readonly Panel _panel = new Panel();

        public PanelLayoutView()
        {
            Panel = _panel;
            Panel.AutoSize = true;
            Panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Panel.Dock = DockStyle.Top;
            Panel.Padding = new Padding(5, 15, 15, 5);
        }

        public override void Render()
        {
            // Without clearing, a second Render would add a second copy of every field below the
            // first.
            Panel.Controls.Clear();
            base.Render();
        }

        protected override void RenderField(Field field, Form form)
        {
            // Field title
            var titleLabel = new Label();
            // Clicking the title passes focus to the widget; for the widgets here, Focus moves to
            // the first control in the widget's panel.
            titleLabel.Click += (e, i) => field.Widget.Focus();
            titleLabel.Text = field.Title;
            titleLabel.Dock = DockStyle.Top;
            titleLabel.AutoSize = true;
            titleLabel.Padding = new Padding(titleLabel.Padding.Left, titleLabel.Padding.Top, titleLabel.Padding.Right, titleLabel.Padding.Bottom + 3);
            Panel.Controls.Add(titleLabel);
            // Top-docked controls are laid out in reverse z-order, so bringing each new block to
            // the front places it below everything added before it.
            titleLabel.BringToFront();

            // Error field
            var errorLabel = new Label
            {
                Text = "",
                Dock = DockStyle.Top,
                AutoSize = true
            };
            var errorPanel = new Panel();
            errorPanel.Controls.Add(errorLabel);
            errorPanel.Dock = DockStyle.Top;
            errorPanel.Padding = new Padding(0, 0, 0, 2);
            errorPanel.Visible = false;
            errorPanel.BringToFront();
            // The handlers capture this field's own error panel and label, so each field shows
            // only its own messages, and a valid result hides them again.
            field.OnValidField += () => { errorPanel.Visible = false; };
            field.OnInvalidField += errorMessages =>
            {
                // Each message goes on its own line, so ["Required", "Too short"] becomes two
                // lines.
                errorLabel.Text = string.Join(Environment.NewLine, errorMessages);
                errorPanel.Visible = true;
                errorPanel.AutoSize = true;
                errorPanel.ForeColor = Color.DarkRed;
                errorLabel.BringToFront();
            };

            var inputPanel = new Panel {Dock = DockStyle.Top, AutoSize = true};
            var widget = (Widgets.Widget) field.Widget;
            widget.Panel.Dock = DockStyle.Top;
            inputPanel.Controls.Add(widget.Panel);

            inputPanel.Controls.Add(errorPanel);

            if (!string.IsNullOrEmpty(field.HelpText))
            {
                var helpTextLabel = new Label
                {
                    Text = field.HelpText,
                    Dock = DockStyle.Bottom,
                    AutoSize = true
                };
                // Help text uses the label's default font family and style, one size unit smaller.
                helpTextLabel.Font = new Font(helpTextLabel.Font.FontFamily, helpTextLabel.Font.Size - 1, helpTextLabel.Font.Style);
                helpTextLabel.Click += (e, i) => field.Widget.Focus();
                inputPanel.Controls.Add(helpTextLabel);
            }
            inputPanel.Padding = new Padding(0, 0, 0, 15);
            Panel.Controls.Add(inputPanel);
            inputPanel.BringToFront();
        }

        protected override void RenderTitle(Form form)
        {
            // The first form gets no separator when its title is null or empty; later forms always
            // get one, even with an empty title.
            if (_forms.IndexOf(form) == 0 && string.IsNullOrEmpty(form.Title))
                return;

            var formGroup = new LineSeparator(form.Title, false);
            formGroup.Location = new Point(10, 5);
            var panel = new Panel();
            panel.Height = 30;
            panel.Dock = DockStyle.Top;
            formGroup.Dock = DockStyle.Top;
            panel.Controls.Add(formGroup);
            Panel.Controls.Add(panel);
            panel.BringToFront();
        }
    }
}
