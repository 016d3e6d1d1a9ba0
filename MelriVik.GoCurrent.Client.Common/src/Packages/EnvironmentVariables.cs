/*
 * Exposes machine facts as static properties: the Network Service account name, the Program Files
 * folders, the host's fully qualified domain name and a local IPv4 address. The account name and
 * FQDN are computed on first read and cached in static fields; the others are read fresh each
 * time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public static class EnvironmentVariables
    {
        private static string _networkServiceUser;
        public static string NetworkServiceUser
        {
            get
            {
                if (_networkServiceUser == null)
                {
                    // Translating the well-known SID gives the account name in the system's
                    // language rather than a fixed English name.
                    var sid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                    var ntAcc = sid.Translate(typeof(NTAccount));
                    _networkServiceUser = ntAcc.Value;
                }

                return _networkServiceUser;
            }
        }

        public static string ProgramFilesX86
        {
            get
            {
                // On a 32-bit OS, 32-bit programs live in the regular Program Files folder, so
                // that path is returned instead.
                if (Environment.Is64BitOperatingSystem)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                }

                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }


        public static string ProgramFiles
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }


        private static string _fullyQualifiedDomainName;
        public static string FullyQualifiedDomainName
        {
            get
            {
                // A blank value is not treated as cached, so GetFqdn runs again on the next read.
                if (string.IsNullOrWhiteSpace(_fullyQualifiedDomainName))
                {
                    _fullyQualifiedDomainName = GetFqdn();
                }

                return _fullyQualifiedDomainName;
            }
        }


        public static string IpAddress
        {
            get
            {
                // Returns the first IPv4 address of any up, non-loopback interface, in enumeration
                // order, or an empty string when there is none.
                return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString()).FirstOrDefault() ?? string.Empty;
            }
        }


        public static string GetFqdn()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();

            // For example, host pc01 with domain corp.example gives pc01.corp.example, while a
            // host already ending in the domain, or an empty domain, leaves the host name
            // unchanged.
            if (!string.IsNullOrWhiteSpace(domainName) && !hostName.EndsWith(domainName))
            {
                hostName = hostName + "." + domainName;
            }

            return hostName;
        }
    }
}
