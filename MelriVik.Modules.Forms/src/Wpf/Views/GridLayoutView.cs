/*
 * Lays out WPF forms in a two-column Grid. Form titles span both columns. Each field gets one row:
 * a clickable label on the left and, on the right, a bordered stack of the widget, optional help
 * text and a collapsed error line. Field validation events show or hide that error line. Styles
 * are read from application resources once, at construction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelriVik.Modules.Forms.Wpf.Widgets;
using Grid = System.Windows.Controls.Grid;

namespace MelriVik.Modules.Forms.Wpf.Views
{
    public class GridLayoutView : View<Grid>
    {
        /// <summary>
        /// Next free row; each render that adds a RowDefinition advances it, which keeps row
        /// indexes aligned with the definitions.
        /// </summary>
        private int _rowIdx;

        private readonly Style _errorStyle = Application.Current.TryFindResource("FormsFieldError") as Style;
        private readonly Style _helpTextStyle = Application.Current.TryFindResource("FormsFieldHelpText") as Style;
        private readonly Style _gridStyle = Application.Current.TryFindResource("FormsGridLayout") as Style;
        private readonly Style _fieldBorderStyle = Application.Current.TryFindResource("FormsGridFieldBorder") as Style;
        private readonly Style _formTitleStyle = Application.Current.TryFindResource("FormsTitle") as Style;
        private readonly Style _fieldTitleStyle = Application.Current.TryFindResource("FormsFieldTitle") as Style;

        public GridLayoutView()
        {
            // Auto width sizes the label column to its widest label; the second column, star-sized
            // by default, takes the rest.
            Panel.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            Panel.ColumnDefinitions.Add(new ColumnDefinition());
            Panel.Style = _gridStyle;
        }
        
        protected override void RenderTitle(Form form)
        {
            // No title means no row, so the row index is left unchanged.
            if (string.IsNullOrEmpty(form.Title))
                return;

            Panel.RowDefinitions.Add(new RowDefinition());
            var label = new Label {Content = form.Title, Style = _formTitleStyle};
            Panel.Children.Add(label);

            Grid.SetColumn(label, 0);
            Grid.SetColumnSpan(label, 2);
            Grid.SetRow(label, _rowIdx);
            _rowIdx++;
        }
        
        protected override void RenderField(Field field, Form form)
        {
            // Requires a WPF widget; for any other widget the as-cast gives null and the later
            // UiElement access throws.
            var widget = field.Widget as Wpf.Widgets.Widget;

            var label = new Label { Content = field.Title, Style = _fieldTitleStyle};
            Panel.RowDefinitions.Add(new RowDefinition());

            // Clicking a label moves focus to its widget.
            label.MouseLeftButtonUp += (sender, args) => widget.Focus();
            Panel.Children.Add(label);

            Grid.SetColumn(label, 0);
            Grid.SetRow(label, _rowIdx);

            var border = new Border {Style = _fieldBorderStyle};
            var panel = new StackPanel {VerticalAlignment = VerticalAlignment.Center};
            border.Child = panel;

            // Collapsed takes no space, so the row stays compact until the field is invalid.
            var errorMessage = new TextBlock {Visibility = Visibility.Collapsed, Style = _errorStyle};

            panel.Children.Add(widget.UiElement);
            
            if (!string.IsNullOrEmpty(field.HelpText))
            {
                panel.Children.Add(new TextBlock { Text = field.HelpText, Style = _helpTextStyle});
            }

            panel.Children.Add(errorMessage);

            Panel.Children.Add(border);

            Grid.SetColumn(border, 1);
            Grid.SetRow(border, _rowIdx);

            //Validation
            field.OnInvalidField += messages => {
                // One message per line; for example, two messages become two lines in the same
                // block.
                errorMessage.Text = String.Join(Environment.NewLine, messages);
                errorMessage.Visibility = Visibility.Visible;
            };

            field.OnValidField += () => errorMessage.Visibility = Visibility.Collapsed;

            _rowIdx++;
        }
    }
}
