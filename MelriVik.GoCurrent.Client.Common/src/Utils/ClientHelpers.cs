/*
 * Picks the instances folder: the given one if it is non-blank and the validator returns no
 * message, otherwise the default.
 */
using System.Security.Cryptography;

namespace MelriVik.GoCurrent.Client.Common.Utils
{
    public static class ClientHelpers
    {
        public static string GetValidInstancesDir(string overwriteDir)
        {
            if (string.IsNullOrWhiteSpace(overwriteDir) || !string.IsNullOrEmpty(ValidateHelpers.ValidateInstancesDirectory(overwriteDir)))
            {
                return ClientConstants.DefaultInstancesDir;
            }

            return overwriteDir;
        }
    }
}
