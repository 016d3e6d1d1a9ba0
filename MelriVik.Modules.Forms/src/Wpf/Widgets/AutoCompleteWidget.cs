/*
 * Makes the drop-down editable so users can pick an item or type free text, with no forced
 * selection. While the box has focus and its list is closed, selection changes are ignored, and
 * the text is instead compared on focus loss with the text it had on focus gain. _hasSelection,
 * set after a selection or focus loss, makes the next key press report one more user change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class AutoCompleteWidget : DropDownWidget
    {
        private bool _dropDownOpen;
        private bool _hasSelection;

        public AutoCompleteWidget()
        {
            AlwaysSelectItem = false;
            ComboBox.IsEditable = true;
            ComboBox.GotFocus += ComboBoxOnGotFocus;
            ComboBox.LostFocus += ComboBoxOnLostFocus;

            ComboBox.DropDownOpened += (sender, args) =>
            {
                _dropDownOpen = true;
            };

            ComboBox.DropDownClosed += (sender, args) =>
            {
                _dropDownOpen = false;
            };

            ComboBox.KeyDown += ComboBox_KeyDown;
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the first key after a selection or focus loss reports a change; later keys wait
            // for the next one.
            if (!_hasSelection)
            {
                return;
            }

            _hasSelection = false;
            OnValueChangedByUser(EventArgs.Empty);
        }

        private void ComboBoxOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            PauseSelectionChanged = false;
            _hasSelection = true;

            // Example: "Red" on focus gain and "Green" on loss raises one change and remembers
            // "Green"; unchanged text raises nothing.
            var originalValue = OriginalObject?.ToString() ?? "";
            var newValue = ComboBox.Text;
            if (originalValue != newValue)
            {
                OriginalObject = ComboBox.Text;
                OnValueChangedByUser(routedEventArgs);
            }
        }

        private void ComboBoxOnGotFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            PauseSelectionChanged = true;
            OriginalObject = ComboBox.Text;
        }

        protected override void ComboBoxOnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            // Picks from the open list still count while focused; changes with the list closed
            // during focus are left to the focus-loss check.
            if (!_dropDownOpen && PauseSelectionChanged)
            {
                return;
            }

            _hasSelection = true;
            if (ComboBox.SelectedItem != null && OriginalObject != ComboBox.SelectedItem)
            {
                OriginalObject = ComboBox.SelectedItem.ToString();
                OnValueChangedByUser(selectionChangedEventArgs);
            }
        }

        public override void SetValue(object obj)
        {
            // Pausing keeps the programmatic change from being reported, and the earlier pause
            // state is restored so a set during focus stays paused.
            var wasPaused = PauseSelectionChanged;
            PauseSelectionChanged = true;

            if (!AlwaysSelectItem && obj == null)
            {
                ComboBox.SelectedIndex = -1;
                ComboBox.Text = "";
            }
            else if (AlwaysSelectItem && obj == null)
            {
                if (ComboBox.Items.Count > 0)
                {
                    ComboBox.SelectedIndex = 0;
                }
            }
            else if (ComboBox.Items.Contains(obj))
            {
                ComboBox.SelectedItem = obj;
            }
            else if (obj is string text)
            {
                ComboBox.SelectedIndex = -1;
                ComboBox.Text = text;
            }

            OriginalObject = ComboBox.SelectedItem;
            PauseSelectionChanged = wasPaused;
        }

        public override object GetValue()
        {
            // Free text, possibly empty, comes back as a string, so an empty box yields "" rather
            // than null and the base required check flags it only when PreferredType is string.
            if (ComboBox.SelectedIndex == -1)
            {
                return ComboBox.Text;
            }

            return ComboBox.SelectedItem;
        }
    }
}
