using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.UpdateService.Common.Cmdlets;
using System;
using System.Collections;
using System.IO;

#nullable enable
namespace MelriVik.GoCurrent.Client.Management.Helpers
{
    public class HashtableToQueryClient
    {
        /// <summary>
        /// A Path wins over an Id only when a file package source is supplied; the returned query
        /// then points at that source's fixed GUID, and the servers argument is not carried over.
        /// </summary>
        public static PackageQuery ConvertToPackageQuery(Hashtable hashtable, string instanceName,
            UpdateStrategy? updateStrategy = null, bool updateInstance = false,
            Guid[]? servers = null, FilePackageSource? filePackageSource = null)
        {
            // We cannot create package query without a Path if file package source
            // is unavailable. The only way is if someone provides Id only. e.g.
            // Invoke-Something -Id <id> -Name <name> -Version <version>.
            PackageQuery baseQuery = HashtableToQuery.ConvertToPackageQueryBase(hashtable,
                instanceName, updateStrategy, updateInstance, servers);

            // If we don't have 'Path' no need to handle FilePackageSource.
            string? path = hashtable.GetValue("Path")?.ToString();

            if (!string.IsNullOrWhiteSpace(path) && filePackageSource is not null)
            {
                return filePackageSource.Add(path).ToPackageQuery(
                    baseQuery.InstanceName,
                    baseQuery.UpdateStrategy,
                    ClientConstants.FilePackageSourceGuid);
            }

            // Without a usable Path the query must carry an Id; the message is worded like
            // PowerShell's own binding error.
            if (baseQuery.Id is null)
            {
                throw new ArgumentException("Cannot bind argument to parameter 'Id' because it is null.");
            }
            
            return baseQuery;
        }

    }
}
