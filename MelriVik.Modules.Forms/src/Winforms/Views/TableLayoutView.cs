/*
 * Lays out form fields in a grid of one or more columns. Each column is its own TableLayoutPanel
 * with titles on the left and inputs on the right, and the outer table hosts these side by side.
 * Render rebuilds the column tables and counts every field, including fields of nested forms, then
 * lets the base View call RenderTitle and RenderField. Both of those pick a column through
 * GetCurrentColumn, which reads _renderCount and _fieldCount. The widest title measured in each
 * column is stored in _maxSizes and applied to that column's title width afterwards, and layout
 * stays suspended until all rows exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ToolTip = System.Windows.Forms.ToolTip;

namespace MelriVik.Modules.Forms.Winforms.Views
{
    public class TableLayoutView : View<Panel>
    {
        /// <summary>
        /// Outer table with one percent-width column for each entry in Tables.
        /// </summary>
        private readonly TableLayoutPanel _columnTable = new TableLayoutPanel();
        public List<TableLayoutPanel> Tables = new List<TableLayoutPanel>();
        /// <summary>
        /// Widest measured title text per column, in pixels; indices match Tables.
        /// </summary>
        private List<float> _maxSizes = new List<float>();
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Fields rendered so far in the current Render; reset before each render and read by
        /// GetCurrentColumn.
        /// </summary>
        private int _renderCount;

        public int TitleWidth { get; set; }
        public bool CompactTitle { get; set; }

        /// <summary>
        /// The number of columns to render.
        /// Defaults to 1.
        /// </summary>
        public int Columns { get; set; } = 1;

        /// <summary>
        /// Determines order of fields if number of columns is larger than 1.
        /// If SetVertical is true, fields are rendered vertically in each column.
        /// If false, fields are rendered horizontally in each column.
        /// Defaults to vertical.
        /// </summary>
        public bool SetVertical { get; set; } = true;

        /// <summary>
        /// Total fields across all forms, nested forms included; set at the start of Render so the
        /// vertical split can be computed.
        /// </summary>
        private int _fieldCount;

        public TableLayoutView()
        {
            TitleWidth = 0;
            Panel = _columnTable;
            Panel.AutoSize = true;
            Panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Panel.Dock = DockStyle.Top;
            Panel.Padding = new Padding(5, 10, 15, 5);

            _toolTip.InitialDelay = 500;
        }

        /// <summary>
        /// Convenience function used to add custom controls to a table layout panel.
        /// </summary>
        public void AddControl(TableLayoutPanel table, Control control, int column = 1, int span = 1)
        {
            // Appends a new auto-size row and places the control in it, so each call stacks below
            // earlier rows; the default column 1 is the input column.
            AddRow(table, SizeType.AutoSize, 0);
            table.Controls.Add(control, column, table.RowStyles.Count - 1);
            table.SetColumnSpan(control, span);
        }

        private void AddColumn(TableLayoutPanel table, SizeType sizeType, float width)
        {
            table.ColumnStyles.Add(new ColumnStyle(sizeType, width));
        }

        private void AddRow(TableLayoutPanel table, SizeType sizeType, float height)
        {
            table.RowStyles.Add(new RowStyle(sizeType, height));
        }

        private int CountFields()
        {
            return _forms.Sum(form =>
            {
                return CountFields(form);
            });
        }

        private int CountFields(Form form)
        {
            var count = 0;
            foreach (var field in form.GetFields())
            {
                // A field whose widget carries its own form counts as that form's fields instead
                // of as one field, recursively; for example, two plain fields plus a nested form
                // of three count as 5.
                if (field.Widget.Form != null)
                    count += CountFields(field.Widget.Form);
                else
                    ++count;
            }
            return count;
        }

        public override void Render()
        {
            _columnTable.SuspendLayout();
            _columnTable.Visible = false;
            _columnTable.Controls.Clear();
            _columnTable.ColumnStyles.Clear();
            _columnTable.Controls.Clear();
            Tables.Clear();
            _maxSizes.Clear();

            // Columns get equal integer percentages, so 3 columns get 100 / 3 = 33 each. Each
            // column table starts with a 130-pixel title column, an auto-size input column and one
            // empty row.
            for (int i = 0; i < Columns; i++)
            {
                _maxSizes.Add(0);
                AddColumn(_columnTable, SizeType.Percent, (int)Math.Round((double) (100 / Columns)));
                var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
                table.SuspendLayout();
                Tables.Add(table);
                AddColumn(table, SizeType.Absolute, 130);
                AddColumn(table, SizeType.AutoSize, 0);
                AddRow(table, SizeType.AutoSize, 0);
            }

            // Both counters must be set before base.Render, because each RenderField and
            // RenderTitle call reads them to choose a column.
            _renderCount = 0;
            _fieldCount = CountFields();
            base.Render();

            // set the width of the title column across the forms
            for (int i = 0; i < Columns; i++)
            {
                // The measured width is applied second, so it overrides TitleWidth; a widest title
                // of 87.3 pixels gives ceil(87.3) + 20 = 108. TitleWidth only holds for a column
                // whose measured maximum stays zero, and otherwise the 130-pixel default stays.
                if (TitleWidth != 0)
                    Tables[i].ColumnStyles[0].Width = TitleWidth;

                if (Math.Abs(_maxSizes[i]) > 0)
                    Tables[i].ColumnStyles[0].Width = (int)Math.Ceiling(_maxSizes[i]) +20;
            }

            // Tables are attached only after all their rows exist; each then resumes layout, and
            // the outer table does a single layout pass at the end.
            for (int i = 0; i < Columns; i++)
            {
                var table = Tables[i];
                _columnTable.Controls.Add(table, i, 0);
                _columnTable.SetColumnSpan(table, 1);
                table.ResumeLayout();
            }
            _columnTable.Visible = true;
            _columnTable.ResumeLayout(false);
            _columnTable.PerformLayout();
        }

        protected override void RenderField(Field field, Form form)
        {
            // The column is chosen before _renderCount is incremented, so the first field goes to
            // column 0.
            var columnIndex = GetCurrentColumn();
            var renderTable = Tables[columnIndex];
            _renderCount++;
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
            field.OnValidField += () => { errorPanel.Visible = false; };
            field.OnInvalidField += errorMessages =>
            {
                errorLabel.Text = string.Join(Environment.NewLine, errorMessages);
                errorPanel.Visible = true;
                errorPanel.AutoSize = true;
                errorPanel.ForeColor = Color.DarkRed;
                errorLabel.BringToFront();
            };

            // Each field takes two rows: the error panel sits in the input column above, and the
            // title and input share the next row, so messages appear directly over their input.
            AddRow(renderTable, SizeType.AutoSize, 0);
            renderTable.Controls.Add(errorPanel, 1, renderTable.RowStyles.Count - 1);
            AddRow(renderTable, SizeType.AutoSize, 0);

            // Field title
            var titleLabel = new Label();
            titleLabel.Click += (e, i) => field.Widget.Focus();
            titleLabel.Text = field.Title;
            titleLabel.Dock = DockStyle.Fill;
            titleLabel.TextAlign = ContentAlignment.MiddleRight;
            // A non-blank description becomes a tooltip on the title, shown after the 500 ms delay
            // set in the constructor.
            if (!string.IsNullOrWhiteSpace(field.Description))
                _toolTip.SetToolTip(titleLabel, field.Description);
            renderTable.Controls.Add(titleLabel, 0, renderTable.RowStyles.Count - 1);

            // The title's rendered width in its own font feeds the per-column maximum used later
            // to size the title column; the graphics object is disposed at the end of the method.
            using var graphics = titleLabel.CreateGraphics();
            var nameLength = graphics.MeasureString(titleLabel.Text, titleLabel.Font);
            if (_maxSizes[columnIndex] < nameLength.Width)
                _maxSizes[columnIndex] = nameLength.Width;

            var inputPanel = new Panel {Dock = DockStyle.Fill, AutoSize = true};
            var widget = (Widgets.Widget) field.Widget;
            widget.Panel.Dock = DockStyle.Top;
            inputPanel.Controls.Add(widget.Panel);
            renderTable.Controls.Add(inputPanel, 1, renderTable.RowStyles.Count - 1);

            // Help text gets a third row of its own in the input column.
            if (!string.IsNullOrEmpty(field.HelpText))
            {
                AddRow(renderTable, SizeType.AutoSize, 0);

                var helpTextHostPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 0)
                };

                var helpTextLabel = new Label
                {
                    Text = field.HelpText,
                    Dock = DockStyle.Top,
                    Margin = new Padding(0, 0, 0, 0)
                };
                helpTextLabel.Font = new Font(helpTextLabel.Font.FontFamily, helpTextLabel.Font.Size - 1, helpTextLabel.Font.Style);
                helpTextLabel.Click += (e, i) => field.Widget.Focus();
                helpTextHostPanel.Controls.Add(helpTextLabel);
                renderTable.Controls.Add(helpTextHostPanel, 1, renderTable.RowStyles.Count - 1);
            }
        }

        protected override void RenderTitle(Form form)
        {
            // A non-compact title gets 5 extra pixels of top padding, except for the first form's,
            // which sits at the top of its column.
            var compactTitlePadding = 5;
            if(_forms.IndexOf(form) == 0)
                compactTitlePadding = 0;
            if (_forms.IndexOf(form) == 0 && string.IsNullOrEmpty(form.Title))
                return;

            // The title goes into the column the next field will land in, in a new row spanning
            // both the title and input columns.
            var table = GetCurrentTable();
            AddRow(table, SizeType.AutoSize, 0);

            var formGroup = new LineSeparator(form.Title, CompactTitle) {Location = new Point(10, 5)};
            var panel = new Panel();
            if (CompactTitle)
            {
                panel.Height = 15;
            }
            else
            {
                panel.Padding = new Padding(panel.Padding.Left, panel.Padding.Top + compactTitlePadding, panel.Padding.Right, panel.Padding.Bottom);
                panel.Height = 30;
            }
            panel.Dock = DockStyle.Top;
            formGroup.Dock = DockStyle.Top;
            panel.Controls.Add(formGroup);
            table.Controls.Add(panel, 0, table.RowStyles.Count - 1);
            table.SetColumnSpan(panel, 2);
        }

        /// <summary>
        /// Gets the current column to render into based on layout.
        /// </summary>
        private int GetCurrentColumn()
        {
            // Horizontal order deals fields out in turn: with 3 columns, fields 0, 1, 2 and 3 go
            // to columns 0, 1, 2 and 0.
            if (!SetVertical)
                return _renderCount % Columns;
            // Render vertically - adding fields into each column
            var fieldsSplitNumber = Math.Max(1, (int)Math.Ceiling((double)_fieldCount / Columns));

            // A title after the last field stays in the last column.
            var columnIndex = 0;
            // The Columns - 1 bound keeps the result a valid index into Tables whatever the count.
            while (columnIndex < Columns - 1 && _renderCount >= (fieldsSplitNumber * (columnIndex+1)))
            {
                columnIndex++;
            }
            return columnIndex;
        }

        private TableLayoutPanel GetCurrentTable()
        {
            return Tables[GetCurrentColumn()];
        }
    }
}
