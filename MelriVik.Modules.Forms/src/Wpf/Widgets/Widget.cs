/*
 * Extends the base widget with the WPF element each concrete widget displays.
 */
using System.Windows;
using MelriVik.Modules.Forms.Widgets;

namespace MelriVik.Modules.Forms.Wpf.Widgets
{
    public class Widget : Forms.Widget
    {
        public virtual UIElement UiElement { get; }
    }
}
