/*
 * Plain record of service user, container flag and host name and address, all settable, with no
 * defaults or validation.
 */
namespace MelriVik.GoCurrent.Client.Common.Models
{
    public class EnvironmentContext
    {
        public string ServiceUser { get; set; }
        
        public string ServiceUserName { get; set; }

        public string ServiceUserDomain { get; set; }

        public bool IsContainer { get; set; }

        public string FullyQualifiedDomainName { get; set; }
        
        public string IpAddress { get; set; }
    }
}
