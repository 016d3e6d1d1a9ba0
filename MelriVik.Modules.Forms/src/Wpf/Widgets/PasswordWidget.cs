/*
 * Wraps a WPF PasswordBox whose value passes through Decrypter on the way in and Encrypter on the
 * way out; both take the static defaults present at construction, or the identity function. Edits
 * are reported on focus loss when the password differs from the one at focus gain.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class PasswordWidget : Widget
    {
        private string _originalValue;
        public PasswordBox PasswordBox = new PasswordBox();
        public override UIElement UiElement => PasswordBox;
        public static Func<string, string> DefaultDecrypter { get; set; }
        public static Func<string, string> DefaultEncrypter { get; set; }

        public Func<string, string> Decrypter { get; set; }
        public Func<string, string> Encrypter { get; set; }

        public PasswordWidget()
        {
            PasswordBox.GotFocus += PasswordBoxOnGotFocus;
            PasswordBox.LostFocus += PasswordBoxOnLostFocus;

            // Later changes to the static defaults do not reach widgets already built.
            Decrypter = DefaultDecrypter ?? (text => text);
            Encrypter = DefaultEncrypter ?? (text => text);
        }

        private void PasswordBoxOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            if (_originalValue != PasswordBox.Password)
            {
                OnValueChangedByUser(routedEventArgs);
            }
        }

        private void PasswordBoxOnGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            _originalValue = PasswordBox.Password;
        }

        public override void SetValue(object obj)
        {
            // Non-string values throw InvalidCastException; a round trip returns
            // Encrypter(Decrypter(x)), equal to x only when the two functions are inverses.
            PasswordBox.Password = Decrypter((string)obj);
        }

        public override object GetValue()
        {
            return Encrypter(PasswordBox.Password);
        }

        public string GetClearTextValue()
        {
            // The box content without Encrypter applied.
            return PasswordBox.Password;
        }

        public override bool Focus()
        {
            PasswordBox.Focus();
            PasswordBox.SelectAll();
            return true;
        }

        public override bool Enabled
        {
            get { return PasswordBox.IsEnabled; }
            set { PasswordBox.IsEnabled = value; }
        }
    }
}
