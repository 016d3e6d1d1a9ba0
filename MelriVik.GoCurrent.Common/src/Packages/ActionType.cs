namespace MelriVik.GoCurrent.Common.Packages
{
    /// <summary>
    /// What a dependency diff asks to do with one package.
    /// </summary>
    public enum ActionType
    {
        Install = 0,
        Update = 1,
        Nothing = 2,
        Remove = 3
    }
}
