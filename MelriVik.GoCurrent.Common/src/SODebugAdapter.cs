/*
 * Plugs SODebug into the shared Log facade. Plain messages are translated from LogLevel to a
 * DebugLevel through a fixed map, and messages with an exception go to SODebug's exception
 * writers.
 */
using MelriVik.Libraries.Logger;
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common
{
    public class SODebugAdapter : ILogAdapter
    {
        /// <summary>
        /// Fixed at Informational.
        /// </summary>
        public LogLevel LogLevel => LogLevel.Informational;

        /// <summary>
        /// Warning shares Main with Informational, so the two look the same in SODebug output.
        /// </summary>
        private Dictionary<LogLevel, DebugLevel> _levelMap = new Dictionary<LogLevel, DebugLevel>
        {
            {LogLevel.Debug, DebugLevel.Detail},
            {LogLevel.Informational, DebugLevel.Main },
            {LogLevel.Warning, DebugLevel.Main },
            {LogLevel.Error, DebugLevel.Error },
            {LogLevel.None, DebugLevel.None }

        };
        public void Write(string message, LogLevel logLevel)
        {
            // The indexer throws KeyNotFoundException for any LogLevel missing from the map.
            SODebug.WriteDbg(_levelMap[logLevel], message);
        }

        public void Write(string message, Exception exception, LogLevel logLevel)
        {
            // logLevel is not used here, and both branches log at Error level including the inner
            // exception chain.
            if(string.IsNullOrEmpty(message))
            {
                SODebug.WriteDbg(exception);
            }
            else
            {
                SODebug.WriteDbg(message, exception);
            }
        }
    }
}
