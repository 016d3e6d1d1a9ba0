namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// Marks a view model that PageHelpers can turn into its page.
    /// </summary>
    public interface IViewModel
    {
    }
}
