/*
 * Adds an ILogger.Error overload with an extra bool, passing the exception and message to the
 * two-argument Error.
 */
using MelriVik.Libraries.Logger;
using System;

namespace MelriVik.Modules.Forms
{
    public static class LoggerExtension
    {
        public static void Error(this ILogger logger, Exception e, string message, bool display)
        {
            logger.Error(e, message);
        }
    }
}
