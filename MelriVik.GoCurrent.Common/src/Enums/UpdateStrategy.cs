namespace MelriVik.GoCurrent.Common.Enums
{
    /// <summary>
    /// How an installed package is kept up to date. Stored by name in JSON; Default is 0.
    /// </summary>
    public enum UpdateStrategy
    {
        Default = 0,
        Latest = 1,
        Stable = 2,
        Current = 3,
        Binary = 4,
        Always = 5,
        Automatic = 6,
        ForceUpdate = 7
    }
}
