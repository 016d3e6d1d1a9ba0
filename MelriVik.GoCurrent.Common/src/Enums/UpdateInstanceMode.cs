namespace MelriVik.GoCurrent.Common.Enums
{
    /// <summary>
    /// How packages asked for in an instance are combined with what the instance already holds.
    /// </summary>
    public enum UpdateInstanceMode
    {
        Merge = 0,
        Replace = 1,
        AlwaysCreateNewInstances = 2,
        JustPackages = 3
    }
}
