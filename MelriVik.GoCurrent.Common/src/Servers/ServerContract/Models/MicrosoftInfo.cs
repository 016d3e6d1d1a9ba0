namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Models
{
    /// <summary>
    /// The Microsoft sign-in settings of a server (api/v1/Settings/microsoft): the application's
    /// client id and the authority to sign in at.
    /// </summary>
    public class MicrosoftInfo
    {
        public string ClientId { get; set; }
        public string AuthorityEndpoint { get; set; }
    }
}
