/*
 * Throws unless the process runs in a container, as SYSTEM, or with a token whose default owner
 * differs from the user's own SID.
 */
using System.Security.Principal;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;
using Microsoft.Win32;

namespace MelriVik.GoCurrent.Client.Common.Utils
{
    public static class AdminUtils
    {
        public static void EnsureAdmin(JsonData<ClientData> clientData)
        {
            if (clientData.IsContainer())
            {
                return;
            }
            
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (identity.IsSystem)
                {
                    return;
                }
                // A token owned by the user's own SID is taken as not elevated.
                if (identity.Owner == identity.User)
                {
                    throw new GoCurrentException("Must run as administrator.");
                }
            }
        }
    }
}
