/*
 * Reads warning and error entries in a time window from the Windows Application event log, with
 * the count capped.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace MelriVik.GoCurrent.Client.Common.Utils
{
    public static class ErrorReportExtensions
    {
        public static System.Collections.Generic.List<EventLogEntry> GetEventLogs(DateTime startTime, DateTime endTime, int limit = 30)
        {
            using (EventLog log = new EventLog("Application"))
            {
                // Entry times are compared in UTC, so the bounds must be UTC. Reversing before
                // Take keeps the last matches in log order, last first: with 50 matches and limit
                // 30, those 30 are returned.
                return log.Entries.Cast<EventLogEntry>()
                  .Where(entry => (
                    (entry.EntryType == EventLogEntryType.Warning || entry.EntryType == EventLogEntryType.Error)
                    && entry.TimeGenerated.ToUniversalTime() >= startTime 
                    && entry.TimeGenerated.ToUniversalTime() <= endTime ))
                  .ToList()
                  .Reverse<EventLogEntry>()
                  .Take(limit)
                  .ToList();
            }
        }
    }
}
