/*
 * Data-contract record of one package operation: installation and package ids, package name, date,
 * version and previous version, instance details and the process that performed it.
 */
using MelriVik.GoCurrent.Client.Common.Interfaces;
using MelriVik.GoCurrent.Common.ExtensionMethods;
using System;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    [DataContract]
    public class PackageHistory : IPackage
    {
        [DataMember]
        public Guid InstallationId { get; set; }

        [DataMember]
        public string PackageId { get; set; }

        [DataMember]
        public string PackageName { get; set; }

        [DataMember]
        public DateTime Date { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string PreviousVersion { get; set; }

        [DataMember]
        public bool IsInstance { get; set; }

        private string _InstanceName;
        [DataMember]
        public string InstanceName
        {
            get
            {
                return _InstanceName;
            }
            set
            {
                // Setting InstanceName also sets IsInstance, true for any non-empty name. Under
                // DataContractSerializer's default alphabetical order, IsInstance is read after
                // InstanceName, so a stored IsInstance value overrides the derived flag.
                _InstanceName = value;
                IsInstance = !string.IsNullOrEmpty(value);
            }
        }

        [DataMember]
        public string Process { get; set; }

        [DataMember]
        public string ProcessType { get; set; }

        [DataMember]
        public string ProcessTypeVersion { get; set; }
    }
}
