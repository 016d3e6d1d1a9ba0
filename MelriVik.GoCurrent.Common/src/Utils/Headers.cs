/*
 * Builds the identifying headers a client sends: client id, host name, product version and
 * component type. Callers must register a client id, either as a value or as a function, before
 * the first GetHeaders call. The dictionary is then built once, cached in a static field and
 * returned as the same instance on every call.
 */
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;

namespace MelriVik.GoCurrent.Common.Utils
{
    public static class Headers
    {
        static Func<Guid> _getClientId = null;
        static Guid? _clientId = null;
        static Dictionary<string, string> _headers = null;

        static SemanticVersion _currentVersion = null;

        public static SemanticVersion CurrentVersion
        {
            get
            {
                if (_currentVersion == null)
                {
                    // Uses the text before the first space of the executing assembly's product
                    // version, e.g. "1.2.3 beta" parses as 1.2.3.
                    _currentVersion = SemanticVersion.Parse(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion.Split(' ')[0]);
                }
                return _currentVersion;
            }
        }

        public static void SetClientId(Func<Guid> getClientId)
        {
            _getClientId = getClientId;
        }

        public static void SetClientId(Guid clientId)
        {
            _clientId = clientId;
        }

        public static Dictionary<string, string> GetHeaders()
        {
            if (_headers == null)
            {
                if (_getClientId == null && !_clientId.HasValue)
                { // sanity
                    throw new GoCurrentException("Client id has not been set.");
                }

                // A directly set id wins over the function, which is only invoked when no Guid was
                // set.
                _headers = new Dictionary<string, string>
                {
                    {"clientId", _clientId?.ToString() ?? _getClientId().ToString() },
                    {"clientHost", GetHostName() },
                    {"clientVersion", CurrentVersion.ToString() },
                    {"componentType", Convert.ToInt32(ComponentType.Value).ToString() }
                };
            }

            return _headers;
        }

        private static string GetHostName()
        {
            var hostName = IPGlobalProperties.GetIPGlobalProperties().HostName;
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            if (!string.IsNullOrWhiteSpace(domainName))
            {
                // Produces domain\host when the machine has a domain name, and just the host name
                // otherwise.
                hostName = domainName + "\\" + hostName;
            }

            return hostName;
        }
    }
}
