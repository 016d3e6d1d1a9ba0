namespace MelriVik.GoCurrent.Common.Interfaces
{
    /// <summary>
    /// An installed package version, with the instance it is in, the query it was installed with
    /// and its place in the install order.
    /// </summary>
    public interface IInstalledPackage : IPackageVersion
    {
        string InstanceName { get; }
        string VersionQuery { get; }
        int Order { get; }
    }
}
