/*
 * Where debug output is sent: the console, a file or a socket.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using MelriVik.GoCurrent.Common.Clients;

namespace MelriVik.GoCurrent.Common
{
    public enum DebugLevelMode
    {
        Console = 0,
        File = 1,
        Socket = 2
    }
}
