/*
 * Adds a Url to the base GUID identity for servers reached over REST.
 */
namespace MelriVik.GoCurrent.Common.Servers.Interfaces {
    public interface IRestServerInstance : IServerInstanceBase {
        string Url { get; set; }
    }
}
