/*
 * Holds the fixed captions and titles as static properties that each return a literal string, so
 * pages read them without an instance; RemovePackagePage, for example, uses Remove as its action
 * button text.
 */
namespace MelriVik.GoCurrent.Client.Wizard.Languages
{
    /// <summary>
    /// The English texts of the wizard's buttons and titles.
    /// </summary>
    public static class English
    {
        public static string Back => "Back";
        public static string Next => "Next";
        public static string Cancel => "Cancel";
        public static string Close => "Close";
        public static string Save => "Save";
        public static string Install => "Install";
        public static string Update => "Update";
        public static string Remove => "Remove";
        public static string RestartNow => "Restart now";
        public static string ReadyToInstall => "Ready to install";
        public static string ReadyToUpdate => "Ready to update";
        /// <summary>
        /// ClickInstall and ClickUpdate refer to the Install and Update buttons by the captions
        /// above.
        /// </summary>
        public static string ClickInstall => "Click Install to start the installation.";
        public static string ClickUpdate => "Click Update to start the update.";
        public static string UpdateClientServiceInstall => "Automatic updates need the client service, which is not installed yet. Click Install to install it.";
    }
}
