namespace MelriVik.GoCurrent.Client.Wizard.UpdateInstanceView
{
    /// <summary>
    /// The address entered for a new server; the form field Url is bound to it by name.
    /// </summary>
    public class ServerInstanceModel
    {
        public string Url { get; set; }
    }
}
