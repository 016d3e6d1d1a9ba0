/*
 * Checks by exact, case-sensitive service name whether a Windows service is installed and whether
 * it is running; an unknown name gives false for both.
 */
using System.Linq;
using System.ServiceProcess;

namespace MelriVik.GoCurrent.Common.Utils
{
    public static class ServiceUtils
    {
        public static bool ServiceRunning(string serviceName)
        {
            return ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName)?.Status == ServiceControllerStatus.Running;
        }

        public static bool ServiceExists(string serviceName)
        {
            return ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName) != null;
        }
    }
}
