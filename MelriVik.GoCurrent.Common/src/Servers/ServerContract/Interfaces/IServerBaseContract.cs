namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces
{
    /// <summary>
    /// Marks an interface as a contract that server clients provide (see IClientsProviderService).
    /// </summary>
    public interface IServerBaseContract
    {
    }
}
