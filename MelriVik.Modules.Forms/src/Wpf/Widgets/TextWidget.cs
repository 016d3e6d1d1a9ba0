/*
 * Wraps a WPF TextBox holding the value as text. Edits are reported once per focus session, on
 * focus loss, and only when the text differs from what it was when focus arrived; SetValue raises
 * no event.
 */
using System.Windows;
using System.Windows.Controls;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class TextWidget : Widget
    {
        private string _originalValue;
        public TextBox TextBox = new TextBox();
        public override UIElement UiElement => TextBox;

        public TextWidget()
        {
            TextBox.GotFocus += TextBoxOnGotFocus;
            TextBox.LostFocus += TextBoxOnLostFocus;
        }

        private void TextBoxOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            if (_originalValue != TextBox.Text)
            {
                OnValueChangedByUser(routedEventArgs);
            }
        }

        private void TextBoxOnGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            _originalValue = TextBox.Text;
        }

        public override void SetValue(object obj)
        {
            // Strings go in as they are, other objects through ToString, e.g. 42 becomes "42", and
            // null clears the box.
            if (obj is string value)
            {
                TextBox.Text = value;
            }
            else if (obj != null)
            {
                TextBox.Text = obj.ToString();
            }
            else
            {
                TextBox.Text = "";
            }
        }

        public override object GetValue()
        {
            // Always a string, so a typed field over this widget needs TType string.
            return TextBox.Text;
        }

        public override bool Enabled
        {
            get { return TextBox.IsEnabled; }
            set { TextBox.IsEnabled = value; }
        }

        public override bool Focus()
        {
            TextBox.Focus();
            // Selects all text so typing replaces it.
            TextBox.SelectionStart = 0;
            TextBox.SelectionLength = TextBox.Text.Length;
            return true;
        }
    }
}
