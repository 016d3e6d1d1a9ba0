/*
 * Checks that SetDataSource replaces the existing radio buttons with one button per row. Each row
 * holds a value and then a label. Clicking a button sets the field's value to that row's first
 * item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Tests
{
    public class RadioListWidgetTests
    {
        [Fact]
        public void NewDataSourceReplacesTheButtons()
        {
            var radio = new Form().AddField(new Field<RadioListWidget, object>("Radio", "Radio")
            {
                DataSource = new List<List<object>> { new List<object> { 10, "ten" }, new List<object> { 20, "twenty" } }
            });
            radio.Widget.SetDataSource(new List<List<object>> { new List<object> { 30, "thirty" }, new List<object> { 40, "forty" } });

            var buttons = radio.Widget.Panel.Controls.OfType<RadioButton>().ToList();
            // Sorted because button order isn't tested; exactly these two labels proves "ten" and
            // "twenty" were removed.
            Assert.Equal(new[] { "forty", "thirty" }, buttons.Select(b => b.Text).OrderBy(t => t));
            buttons.Single(b => b.Text == "forty").PerformClick();
            // The value is 40, the row's first element, not the label "forty".
            Assert.Equal(40, radio.Value);
        }
    }
}
