/*
 * Decides whether a SourceList's stored timestamp may be used. It returns null when the older of
 * the list's client and server versions is below SourceListService.ReDownloadVersion while the
 * running version is at or above it.
 */
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Helpers
{
    public static class SourceListHelpers
    {
        public static DateTime? GetTimestampWithBreakingProtection(this SourceList sourceList)
        {
            // fallback if we get in to a weird situation: use 0.0.1
            if (sourceList == null || !SemanticVersion.TryParse(sourceList.ClientVersion, out SemanticVersion clientVersion))
            {
                // A missing list or an unparsable version counts as 0.0.1, so a null list always
                // yields null.
                clientVersion = SemanticVersion.Parse("0.0.1");
            }

            if (sourceList == null || !SemanticVersion.TryParse(sourceList.ServerVersion, out SemanticVersion serverVersion))
            {
                serverVersion = SemanticVersion.Parse("0.0.1");
            }

            if (Min(clientVersion, serverVersion) < SourceListService.ReDownloadVersion
              && Headers.CurrentVersion >= SourceListService.ReDownloadVersion)
            {
                return null;
            }

            // got a source list to update (if this is null, will return null as well..ok)
            return sourceList?.Timestamp;
        }

        /// <summary>
        /// On a tie, y is returned.
        /// </summary>
        static T Min<T>(T x, T y) { return Comparer<T>.Default.Compare(x, y) < 0 ? x : y; }
    }
}
