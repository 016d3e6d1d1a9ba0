namespace MelriVik.GoCurrent.Common.Enums
{
    /// <summary>
    /// The client component talking to a server; sent as its number in the "componentType" header
    /// and in install telemetry.
    /// </summary>
    public enum ComponentTypes
    {
        Unknown = 0,
        PowerShell = 1
    }
}
