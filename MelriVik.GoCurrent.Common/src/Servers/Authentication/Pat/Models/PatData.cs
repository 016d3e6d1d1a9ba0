namespace MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Models
{
    /// <summary>
    /// The credentials kept for one server: a user name and a password or personal access token.
    /// </summary>
    public class PatData
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
