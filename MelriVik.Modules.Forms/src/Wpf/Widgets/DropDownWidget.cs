/*
 * Wraps a WPF ComboBox in a DockPanel, which is the element shown. OriginalObject holds the last
 * known selection so SelectionChanged reports a user change only when a non-null item differs from
 * it, and PauseSelectionChanged silences that reporting. With AlwaysSelectItem, on by default, a
 * null value selects the first item.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class DropDownWidget : Widget
    {
        public readonly DockPanel Panel = new DockPanel{VerticalAlignment = VerticalAlignment.Stretch};
        public ComboBox ComboBox = new ComboBox();
        protected object OriginalObject;
        protected bool AlwaysSelectItem = true;

        public override UIElement UiElement => Panel;

        protected bool PauseSelectionChanged { get; set; }

        public DropDownWidget()
        {
            Panel.Children.Add(ComboBox);
            ComboBox.SelectionChanged += ComboBoxOnSelectionChanged;
        }

        protected virtual void ComboBoxOnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            if (PauseSelectionChanged)
            {
                return;
            }

            if (ComboBox.SelectedItem != null && OriginalObject != ComboBox.SelectedItem)
            {
                OriginalObject = ComboBox.SelectedItem.ToString();
                OnValueChangedByUser(selectionChangedEventArgs);
            }
        }

        public string DisplayPath
        {
            get { return ComboBox.DisplayMemberPath; }
            set { ComboBox.DisplayMemberPath = value; }
        }

        public string ValuePath
        {
            get { return ComboBox.SelectedValuePath; }
            set { ComboBox.SelectedValuePath = value; }
        }

        public override void SetDataSource(object obj)
        {
            // The source must be IEnumerable or the cast throws InvalidCastException.
            ComboBox.ItemsSource = (IEnumerable)obj;
        }

        public override void SetInitialValue(object obj)
        {
            // Pausing keeps the initial selection from being reported as a user change; the flag
            // is cleared afterwards whatever its earlier state.
            PauseSelectionChanged = true;
            OriginalObject = obj;
            base.SetInitialValue(obj);
            PauseSelectionChanged = false;
        }

        public override void SetValue(object obj)
        {
            if (AlwaysSelectItem && obj == null && ComboBox.Items.Count > 0)
            {
                ComboBox.SelectedIndex = 0;
            }
            else
            {
                ComboBox.SelectedItem = obj;
            }
            // Read back from the box so it holds what was actually selected, e.g. the first item
            // when null was given.
            OriginalObject = ComboBox.SelectedItem;
        }

        public override object GetValue()
        {
            // With ValuePath set, the selected item's member is returned, e.g. ValuePath "Id"
            // yields the chosen item's Id instead of the item.
            if (!string.IsNullOrEmpty(ComboBox.SelectedValuePath))
            {
                return ComboBox.SelectedValue;
            }
            return ComboBox.SelectedItem;
        }

        public override bool Enabled
        {
            get { return ComboBox.IsEnabled; }
            set { ComboBox.IsEnabled = value; }
        }

        public override bool Focus()
        {
            // Opens the list rather than moving keyboard focus.
            ComboBox.IsDropDownOpen = true;
            return true;
        }
    }
}
