/*
 * Describes a server the cmdlets can target by Guid, by host and port, or by URL, with an optional
 * credential. The constructors and Parse let a Server be built from a hashtable, a PSObject, a
 * Guid or a string, which PowerShell can use when converting -Server arguments. The hashtable and
 * PSObject forms read only the keys that are present. They throw when none of Guid, host or URL is
 * set.
 */
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using System;
using System.Collections;
using System.Management.Automation;

namespace MelriVik.GoCurrent.Client.Management.Models
{
    public class Server : IServerInstance
    {
        public Server()
        {
        }
        /// <summary>
        /// A missing key leaves its property at the default, so Port stays 16550 unless given.
        /// </summary>
        public Server(Hashtable value)
        {
            if (value.ContainsKey("Host"))
            {
                Host = value["Host"]?.ToString();
            }
            if (value.ContainsKey("Port"))
            {
                Port = GetInt(value["Port"]);
            }
            if (value.ContainsKey("Name"))
            {
                Name = value["Name"]?.ToString();
            }
            if (value.ContainsKey("Identity"))
            {
                Identity = value["Identity"]?.ToString();
            }
            if (value.ContainsKey("UseSsl"))
            {
                UseSsl = GetBool(value["UseSsl"]);
            }
            if (value.ContainsKey("Guid"))
            {
                Guid = GetGuid(value["Guid"]);
            }
            if (value.ContainsKey("Url"))
            {
                Url = value["Url"]?.ToString();
            }
            if (value.ContainsKey("Credential"))
            {
                // A credential from a script may arrive wrapped in a PSObject, so the wrapper is
                // removed first; any value that is not a PSCredential leaves Credential null.
                PSObject? cred = value["Credential"] as PSObject;
                if (cred != null)
                {
                    Credential = cred.BaseObject as PSCredential;
                }
                else
                {
                    Credential = value["Credential"] as PSCredential;
                }
            }

            // Example: @{ Name = 'x' } throws, while @{ Host = 'h' } is accepted with an empty
            // Guid.
            if (Guid == Guid.Empty && string.IsNullOrWhiteSpace(Host) && string.IsNullOrWhiteSpace(Url))
            {
                throw new ArgumentException("You must specify server's GUID, host or URL.");
            }
        }
        public Server(PSObject value)
        {
            // Properties[...] is null for an absent member, so only members that exist are read.
            if (value.Properties["Guid"] != null)
            {
                Guid = GetGuid(value.Properties["Guid"].Value);
            }
            if (value.Properties["Name"] != null)
            {
                Name = value.Properties["Name"].Value?.ToString();
            }
            if (value.Properties["Host"] != null)
            {
                Host = value.Properties["Host"].Value?.ToString();
            }
            if (value.Properties["Port"] != null)
            {
                Port = GetInt(value.Properties["Port"].Value);
            }
            if (value.Properties["Identity"] != null)
            {
                Identity = value.Properties["Identity"].Value?.ToString();
            }
            if (value.Properties["UseSsl"] != null)
            {
                UseSsl = GetBool(value.Properties["UseSsl"].Value);
            }
            if (value.Properties["Url"] != null)
            {

                Url = value.Properties["Url"].Value?.ToString();
            }
            if (value.Properties["Credential"] != null)
            {
                // Any value that is not a PSCredential leaves Credential null.
                Credential = value.Properties["Credential"].Value as PSCredential;
            }

            // A Guid alone is enough; otherwise a host or URL must be present.
            if (Guid == Guid.Empty)
            {
                if (string.IsNullOrWhiteSpace(Host) && string.IsNullOrWhiteSpace(Url))
                {
                    throw new ArgumentException("You must specify server's GUID or URL.");
                }
            }
        }
        public Server(Guid value)
        {
            Guid = value;
        }
        public static Server Parse(string value)
        {
            if (Guid.TryParse(value, out Guid parsedGuid))
            {
                return new Server { Guid = parsedGuid };
            }
            return new Server { Url = value };
        }
        /// <summary>
        /// Accepts a boxed int or a numeric string such as "8080"; any other type, including other
        /// number types such as long, throws.
        /// </summary>
        private static int GetInt(object value)
        {
            if (value is int intValue)
            {
                return intValue;
            }

            if (value is string sValue && int.TryParse(sValue, out int parsedInt))
            {
                return parsedInt;
            }

            throw new ArgumentException("Specified Port can't be converted to an integer value.");
        }
        /// <summary>
        /// Accepts a Guid or a string that Guid.TryParse can read; anything else throws.
        /// </summary>
        private static Guid GetGuid(object value)
        {
            if (value is Guid guidValue)
            {
                return guidValue;
            }

            if (value is string sValue && Guid.TryParse(sValue, out Guid parsedGuid))
            {
                return parsedGuid;
            }

            throw new ArgumentException("Specified Guid can't be be converted to a guid value.");
        }
        /// <summary>
        /// Accepts a bool or a string such as "true" or "False"; anything else throws.
        /// </summary>
        private static bool GetBool(object value)
        {
            if (value is bool booleanValue)
            {
                return booleanValue;
            }

            if (value is string sValue && bool.TryParse(sValue, out bool parsedBoolean))
            {
                return parsedBoolean;
            }

            throw new ArgumentException("Specified UseSsl can't be be converted to a boolean value.");
        }
        public Guid Guid { get; set; }
        public string? Name { get; set; }
        public string? Host { get; set; }
        /// <summary>
        /// Used whenever no port is supplied.
        /// </summary>
        public int Port { get; set; } = 16550;
        public string? Identity { get; set; }
        public bool UseSsl { get; set; }
        public string? Url { get; set; }
        public PSCredential? Credential { get; set; }
    }
}
