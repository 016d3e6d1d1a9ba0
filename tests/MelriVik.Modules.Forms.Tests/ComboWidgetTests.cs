/*
 * The single test gives a combo with ValueMember "Code" a list holding an Item with no Code, a
 * plain string and the wanted item. It expects the value "b" to select the wanted item and to read
 * back as "b".
 */
using System.Collections.Generic;
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Tests
{
    public class ComboWidgetTests
    {
        class Item
        {
            public string Code { get; set; }
        }

        [Fact]
        public void ValueMemberSkipsItemsWithoutAValue()
        {
            var wanted = new Item { Code = "b" };
            var field = new Form().AddField(new Field<ComboWidget, string>("Code", "Code")
            {
                ValueMember = "Code", DataSource = new List<object> { new Item(), "plain", wanted }
            });

            field.Value = "b";
            Assert.Same(wanted, field.Widget.Control.SelectedItem);
            Assert.Equal("b", field.Value);
        }
    }
}
