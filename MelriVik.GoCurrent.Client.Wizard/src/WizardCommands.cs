using System.Windows.Input;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// Routed commands the wizard defines itself: the main window's Alt button, and the buttons of
    /// the finished page's messages.
    /// </summary>
    public static class WizardCommands
    {
        public static readonly RoutedUICommand Alt = new RoutedUICommand("Alt", nameof(Alt), typeof(WizardCommands));
        public static readonly RoutedUICommand OpenMessage = new RoutedUICommand("Open", nameof(OpenMessage), typeof(WizardCommands));
        public static readonly RoutedUICommand OpenErrorLog = new RoutedUICommand("Open log", nameof(OpenErrorLog), typeof(WizardCommands));
        public static readonly RoutedUICommand ShowDetails = new RoutedUICommand("Show details", nameof(ShowDetails), typeof(WizardCommands));
    }
}
