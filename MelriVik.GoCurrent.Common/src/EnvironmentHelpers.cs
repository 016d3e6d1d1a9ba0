/*
 * Copies selected environment variables from the machine scope into the running process, so
 * changes written at machine level become visible without a restart.
 */
using System;

namespace MelriVik.GoCurrent.Common
{
    public static class EnvironmentHelpers
    {
        /// <summary>
        /// Reloads all environment variables to the current process
        /// </summary>
        public static void RefreshEnvironmentVariables()
        {
            string[] variable_names = { "Path", "PSModulePath" };

            foreach (string name in variable_names)
            {
                var value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
                // User-level parts of the process value are replaced. A missing machine value
                // makes the value null, which deletes the variable from the process.
                Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
            }
        }
    }
}
