/*
 * Checks that a title-only form placed after the last field of a two-column layout adds exactly
 * one separator to the last column.
 */
using System.Linq;
using MelriVik.Modules.Forms.Winforms.Views;
using MelriVik.Modules.Forms.Winforms.Widgets;

namespace MelriVik.Modules.Forms.Tests
{
    public class TableLayoutViewTests
    {
        [Fact]
        public void TitleAfterTheLastFieldStaysInTheLastColumn()
        {
            var view = new TableLayoutView { Columns = 2 };
            var first = new Form { Title = "Connection" };
            first.AddField(new Field<TextWidget, string>("Name", "Name"));
            first.AddField(new Field<TextWidget, string>("Host", "Host"));
            view.AddForm(first);
            view.AddForm(new Form { Title = "Advanced" });
            view.Render();

            // Tables[1] is the second of the two columns; Single fails on zero separators or on a
            // duplicate.
            Assert.Single(FormsTests.All(view.Tables[1]).OfType<LineSeparator>());
        }
    }
}
