/*
 * Internal data-only holder that groups a package id, instance name, servers, external and user
 * queries, dependent graph node, selected id, package query and a restrictive flag, with no
 * behaviour of its own.
 */
using System;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Common.Packages
{
    internal class Recalculate
    {
        public string PackageId { get; set; }
        public string InstanceName { get; set; }
        public Guid[] Servers { get; set; }
        public VersionQueryWithVariables ExternalQuery { get; set; }
        public VersionQueryWithVariables UserQuery { get; set; }
        public Node<PackageResolveInfo> DependentNode { get; set; }
        public string SelectedPackageId { get; set; }
        public PackageQuery PackageQuery { get; set; }
        public bool Restrictive { get; set; }
    }
}
