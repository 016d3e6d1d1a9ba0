/*
 * Attached property that animates a ProgressBar toward a new value. Setting SmoothValue starts a
 * 250 ms animation of Value from the old value to the new one; the default is 0.0, so the first
 * set animates up from zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace MelriVik.GoCurrent.Client.Wizard.InstallingView
{
    /// <summary>
    /// https://stackoverflow.com/questions/632817/how-to-animate-the-value-of-a-wpf-progressbar
    /// </summary>
    public class ProgressBarSmoother
    {
        public static readonly DependencyProperty SmoothValueProperty =
            DependencyProperty.RegisterAttached("SmoothValue", typeof(double), typeof(ProgressBarSmoother),
                new PropertyMetadata(0.0, Changing));

        public static double GetSmoothValue(DependencyObject obj)
        {
            return (double)obj.GetValue(SmoothValueProperty);
        }

        public static void SetSmoothValue(DependencyObject obj, double value)
        {
            obj.SetValue(SmoothValueProperty, value);
        }

        static void Changing(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Compose hands off from any running animation instead of replacing it, so quick
            // successive updates build on it; targets that are not a ProgressBar are ignored.
            var da = new DoubleAnimation((double)e.OldValue, (double)e.NewValue, new TimeSpan(0, 0, 0, 0, 250));
            (d as ProgressBar)?.BeginAnimation(RangeBase.ValueProperty, da, HandoffBehavior.Compose);
        }
    }
}
