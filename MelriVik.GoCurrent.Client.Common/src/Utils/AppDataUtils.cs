/*
 * Detects whether the client runs inside a container and caches the answer, reading the registry
 * only once and saving the result in the client data.
 */
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Common.AppData;
using Microsoft.Win32;

namespace MelriVik.GoCurrent.Client.Common.Utils
{
    public static class AppDataUtils
    {
        public static bool IsContainer(this JsonData<ClientData> data)
        {
            if (data.Data.IsContainer == null)
            {
                // Sentinel returned when ContainerType is absent; any stored value counts as a
                // container.
                int defaultValue = -50;
                int containerType = GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control", "ContainerType", defaultValue);
                data.Data.IsContainer = containerType != defaultValue;

                data.Save();
            }
            return data.Data.IsContainer.GetValueOrDefault();
        }

        public static T GetValue<T>(string registryKeyPath, string value, T defaultValue = default(T))
        {
            // The registry value is unboxed straight to T, so it must be stored as that type.
            return (T)Registry.GetValue(registryKeyPath, value, defaultValue);
        }
    }
}
