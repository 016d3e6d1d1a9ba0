/*
 * Stacks WPF form content vertically: a title label when the form has one, then for each field its
 * label, its widget and any help text, with no validation display.
 */
using System.Windows.Controls;

namespace MelriVik.Modules.Forms.Wpf.Views
{
    using MelriVik.Modules.Forms.Wpf.Widgets;

    public class StackLayoutView : View<StackPanel>
    {
        protected override void RenderTitle(Form form)
        {
            if (!string.IsNullOrEmpty(form.Title))
            {
                Panel.Children.Add(new Label { Content = form.Title });
            }
        }
        
        protected override void RenderField(Field field, Form form)
        {
            var widget = field.Widget as Widget;

            var label = new Label {Content = field.Title};

            // Clicking the label focuses the field's widget; a widget that is not a WPF widget
            // gives null here.
            label.MouseLeftButtonUp += (sender, args) => widget.Focus();
            Panel.Children.Add(label);
            
            Panel.Children.Add(widget.UiElement);

            if (!string.IsNullOrEmpty(field.HelpText))
            {
                Panel.Children.Add(new TextBlock { Text = field.HelpText});
            }
        }
    }
}
