/*
 * Checks that setting and reading a typed Field's value works on a new field, and that the field
 * form taking the value Type also yields a widget.
 */
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Tests
{
    public class FieldTests
    {
        [Fact]
        public void TypedFieldCreatesItsWidgetOnFirstUse()
        {
            var name = new Field<TextWidget, string>("Name", "Name");
            name.Value = "alice";
            Assert.Equal("alice", name.Value);
            Assert.NotNull(new Field<TextWidget>("Name", "Name", typeof(string)).Widget);
        }
    }
}
