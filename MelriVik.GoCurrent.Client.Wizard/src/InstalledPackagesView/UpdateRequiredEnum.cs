namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    /// <summary>
    /// The result of the background update check of an installed row.
    /// </summary>
    public enum UpdateRequiredEnum
    {
        None,
        Loading,
        Updated,
        LoginRequired,
        Error
    }
}
