/*
 * Wraps a WPF CheckBox, turning stored values into a check state and back, and reports Checked or
 * Unchecked changes as user edits except while SetValue itself is changing the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class CheckBoxWidget : Widget
    {
        public CheckBox CheckBox = new CheckBox();
        public override UIElement UiElement => CheckBox;

        public CheckBoxWidget()
        {
            CheckBox.Checked += (sender, args) =>
            {
                if (!_doingSetValue)
                {
                    OnValueChangedByUser(args);
                }
            };

            CheckBox.Unchecked += (sender, args) =>
            {
                if (!_doingSetValue)
                {
                    OnValueChangedByUser(args);
                }
            };
        }

        private bool _doingSetValue;
        public override void SetValue(object obj)
        {
            _doingSetValue = true;
            try
            {
                // Strings go through Convert.ToBoolean, so "true" or "False" parse in any case but
                // "1" throws FormatException; numbers convert as nonzero true; null clears the
                // box. The finally block resets the flag when conversion throws.
                switch (obj)
                {
                    case bool boolean:
                        CheckBox.IsChecked = boolean;
                        break;
                    case null:
                        CheckBox.IsChecked = false;
                        break;
                    case string val:
                        CheckBox.IsChecked = Convert.ToBoolean(val);
                        break;
                    default:
                        CheckBox.IsChecked = Convert.ToBoolean(obj);
                        break;
                }
            }
            finally
            {
                _doingSetValue = false;
            }
        }

        public override object GetValue()
        {
            // String fields get "True" or "False", which SetValue parses back; other fields get
            // the nullable bool boxed.
            if (PreferredType == typeof(string))
            {
                return CheckBox.IsChecked.ToString();
            }

            return CheckBox.IsChecked;
        }

        public override bool Enabled
        {
            get { return CheckBox.IsEnabled; }
            set { CheckBox.IsEnabled = value; }
        }

        public override bool Focus()
        {
            // Toggles the check state instead of moving focus, leaves an indeterminate box alone,
            // and always reports success.
            if (CheckBox.IsChecked != null)
            {
                CheckBox.IsChecked = !CheckBox.IsChecked;
            }

            return true;
        }
    }

}
