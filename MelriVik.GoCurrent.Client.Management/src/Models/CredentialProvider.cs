/*
 * Holds a user name and a Pat string, with no behaviour.
 */
namespace MelriVik.GoCurrent.Client.Management.Models
{
    public class CredentialProvider
    {
        public string? Username { get; set; }
        public string? Pat { get; set; }
    }
}
