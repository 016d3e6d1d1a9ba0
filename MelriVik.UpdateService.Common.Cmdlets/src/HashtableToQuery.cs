/*
 * Builds a PackageQuery from a PowerShell-style hashtable, matching its keys case-insensitively
 * against lists of alias names where the first alias found wins. ConvertToPackageQueryBase reads
 * the id, instance name, update flag and version, and hashtable entries override the instanceName
 * and updateInstance arguments. ConvertToPackageQuery adds a check that Id is present. The public
 * GetValue family does every lookup.
 */
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.Collections;
using System.Linq;
using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.UpdateService.Common.Cmdlets
{
    public static class HashtableToQuery
    {
        public static PackageQuery ConvertToPackageQueryBase(Hashtable hashtable, string instanceName, UpdateStrategy? updateStrategy = null, bool updateInstance = false, Guid[] servers = null)
        {
            // Id is tried before PackageId, and a missing key leaves id null, which
            // ConvertToPackageQuery rejects.
            var id = GetValue(hashtable, new [] { "Id", "PackageId"})?.ToString();
            // Without any version key, the query stays at VersionQuery.EmptyAggressive.
            var version = new VersionQueryWithVariables(VersionQuery.EmptyAggressive);

            // A hashtable entry overrides the instanceName argument, and a key that is present but
            // holds null falls back to the argument.
            instanceName = GetValueOrDefault(hashtable, new[] { "InstanceName", }, (object)instanceName)?.ToString();
            var updateInstanceTemp = GetValueOrDefault(hashtable, new[] { "UpdateInstance", }, (object)updateInstance);

            try
            {
                // Convert.ToBoolean accepts bools, numbers (nonzero is true) and the strings
                // "true" or "false" in any case, so a value such as "yes" throws and is rethrown
                // as the ArgumentException below.
                updateInstance = Convert.ToBoolean(updateInstanceTemp);
            }
            catch
            {
                throw new ArgumentException("Could not convert specified value for \"UpdateInstance\" to boolean.");
            }

            // The keys Version, VersionQuery and VersionRange are tried in that order.
            var versionValue = GetValue(hashtable, new[] { "Version", "VersionQuery", "VersionRange" });
            if (versionValue is VersionQueryWithVariables versionQuery)
            {
                version = versionQuery;
            }
            if (versionValue is VersionQuery queryWithoutVariables)
            {
                version = new VersionQueryWithVariables(queryWithoutVariables);
            }
            else if (versionValue is Version stdVersion)
            {
                // Version and SemanticVersion values go through their string form, and any other
                // non-null value is parsed from its ToString() text.
                version = VersionQueryWithVariables.Parse(stdVersion.ToString());
            }
            else if (versionValue is SemanticVersion semanticVersion)
            {
                version = VersionQueryWithVariables.Parse(semanticVersion.ToString());
            }
            else if (versionValue != null)
            {
                version = VersionQueryWithVariables.Parse(versionValue.ToString());
            }
            return new PackageQuery(id, version, instanceName, updateStrategy, null) { Servers = servers, UpdateInstance = updateInstance };
        }

        public static PackageQuery ConvertToPackageQuery(Hashtable hashtable, string instanceName, UpdateStrategy? updateStrategy = null, bool updateInstance = false, Guid[] servers = null)
        {
            var query = ConvertToPackageQueryBase(hashtable, instanceName, updateStrategy, updateInstance, servers);
            // Only Id is validated, so a query without a version still gets the aggressive empty
            // version query.
            if (query.Id == null)
            {
                throw new ArgumentException("Cannot bind argument to parameter 'Id' because it is null.");
            }

            return query;
        }

        /// <summary>
        /// Compares the lowercase forms of each key's ToString() and returns the key in its stored
        /// spelling so that the indexer finds it. If a hashtable holds keys that differ only in
        /// case, the first one enumerated wins.
        /// </summary>
        private static string GetKey(Hashtable hashtable, string field)
        {
            field = field.ToLower();
            foreach (var key in hashtable.Keys)
            {
                if (key.ToString().ToLower() == field)
                {
                    return key.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the aliases in array order and returns null both when no alias matches and when
        /// the matched entry holds null.
        /// </summary>
        public static object GetValue(Hashtable hashtable, string[] fields)
        {
            foreach (var field in fields)
            {
                var key = GetKey(hashtable, field);
                if (key != null)
                {
                    return hashtable[key];
                }
            }

            return null;
        }

        public static object GetValue(this Hashtable hashtable, string field)
        {
            return GetValue(hashtable, new[] { field });
        }

        public static object GetValueOrDefault(Hashtable hashtable, string[] fields, object defaultValue)
        {
            var value = GetValue(hashtable, fields);
            return value ?? defaultValue;
        }

        public static TType GetValueOrDefault<TType>(Hashtable hashtable, string[] fields, TType defaultValue)
        {
            var value = GetValue(hashtable, fields);
            // A present value of the wrong type throws InvalidCastException because no conversion
            // is attempted, so a boxed Int32 read as long fails.
            return value != null ? (TType)value : defaultValue;
        }

        public static TType GetValueOrThrow<TType>(Hashtable hashtable, string[] fields)
        {
            var value = GetValue(hashtable, fields);
            if(value != null) return (TType)value;
            // The first alias is reported as the parameter name.
            throw new ArgumentException("Could not find field on hashtable.", fields.First());
        }
    }
}
