/*
 * Debug output levels, from Install at -1 and None at 0 up to Detail at 4.
 */
using System.Security.Cryptography.X509Certificates;
using MelriVik.GoCurrent.Common.Clients;

namespace MelriVik.GoCurrent.Common
{
    public enum DebugLevel
    {
        Install = -1,
        None = 0,
        Error = 1,
        Main = 2,
        Detail = 4,
    }
}
