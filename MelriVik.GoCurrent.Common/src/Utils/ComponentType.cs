using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.GoCurrent.Common.Utils
{
    /// <summary>
    /// The component this process runs as, set once at start (e.g. by the PowerShell module).
    /// </summary>
    public static class ComponentType
    {
        public static ComponentTypes Value { get; private set; }

        public static void Set(ComponentTypes componentType)
        {
            Value = componentType;
        }
    }
}
