/*
 * Describes a package as a data contract: identity and version strings, flags, a dictionary of
 * commands keyed by strings, parameter definitions, file lists and dependencies. The constants fix
 * the manifest file name and ten command key names, and AvailableCommands collects all ten of
 * those keys. GetVersion turns the Version string into a SemanticVersion on demand. The collection
 * properties start as empty instances when the object is built with new.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MelriVik.GoCurrent.Common.Helpers;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Configs
{
    [DataContract]
    public class Manifest
    {

        /// <summary>
        /// Refers to KEY_ constants declared below it; this works because const values are fixed at
        /// compile time, so declaration order does not matter here.
        /// </summary>
        public static string[] AvailableCommands = new[] { KEY_INSTALL, KEY_UPDATE, KEY_REMOVE, KEY_ROLLBACK, KEY_FINALIZE, KEY_PRE_INSTALL, KEY_PRE_UPDATE, KEY_PRE_REMOVE, KEY_POST_INSTALL, KEY_POST_UPDATE };
        public const string MANIFEST_FILENAME = "Manifest.json";

        public const string KEY_INSTALL = "Install";
        public const string KEY_UPDATE = "Update";
        public const string KEY_REMOVE = "Remove";
        public const string KEY_ROLLBACK = "Rollback";
        public const string KEY_FINALIZE = "Finalize";
        public const string KEY_PRE_INSTALL = "PreInstall";
        public const string KEY_PRE_UPDATE = "PreUpdate";
        public const string KEY_PRE_REMOVE = "PreRemove";
        public const string KEY_POST_INSTALL = "PostInstall";
        public const string KEY_POST_UPDATE = "PostUpdate";

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string MinClientVersion { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// A stored flag here, whereas PackageInfo.Instance is derived from InstanceName.
        /// </summary>
        [DataMember]
        public bool Instance { get; set; }

        [DataMember]
        public bool AlwaysUpdateDependencies { get; set; }

        [DataMember]
        public string SubstituteFor { get; set; }

        [DataMember]
        public bool WindowsUpdateSensitive { get; set; }

        public SemanticVersion GetVersion()
        {
            // Parses on every call with no caching and no empty check, unlike
            // PackageInfo.GetVersion, which returns null for an empty Version.
            return SemanticVersion.Parse(Version);
        }
              
        /// <summary>
        /// A dictionary of commands to run during the management installation, such as:
        /// "url:install:x64" : "BcWebServer.exe /install /quiet /norestart ADDLOCAL=WebServerFeature,ClickOnceFeature,WSFedAuthFeature,ServiceFeature,HelpFeature DEFAULTSITE=8080 BUSINESS_CENTRAL_SERVICE_PORT=7047 BUSINESS_CENTRAL_MANAGEMENT_PORT=7045 BUSINESS_CENTRAL_DEVELOPER_PORT=7049 SOAP_PORT=7048 ODATA_PORT=7048 CLICKONCE_PORT=80 ACS_PORT=8081"
        /// Note the key syntax to allow a url to be passed in - where there are variables that can include a colon :
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Commands { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Values that can be set during installation or update
        /// </summary>
        [DataMember]
        public List<ParameterDto> Parameters { get; set; } = new List<ParameterDto>();

        [DataMember]
        public Dictionary<string, Dictionary<string, string>> FillParameters { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        [DataMember]
        public List<string> PrefetchFiles { get; set; } = new List<string>();

        [DataMember]
        public List<string> StoreFiles { get; set; } = new List<string>();

        [DataMember]
        public List<Dependency> Dependencies { get; set; } = new List<Dependency>();
    }
}
