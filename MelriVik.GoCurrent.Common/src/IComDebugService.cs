/*
 * Defines a duplex WCF service that needs a session: clients set debug levels with one-way calls,
 * and the service pushes debug text and tray events back through the callback contract.
 */
using System;
using System.ServiceModel;

namespace MelriVik.GoCurrent.Common
{
    #region Debug joggers

    /// <summary>
    /// These are the event kinds sent with InstallData; None is zero, the enum's default value.
    /// </summary>
    public enum DebugTrayType
    {
        None = 0,
        Label1 = 1,
        Label2 = 2,
        Hide = 3,
        Show = 4,
        Stop = 5,
        Run = 6
    }

    #endregion

    public interface IComDebugCallback
    {
        [OperationContract(IsOneWay = true)]
        void DebugStream(string debugdata);

        [OperationContract(IsOneWay = true)]
        void InstallData(DebugTrayType type, string data);
    }

    /// <summary>
    /// SessionMode.Required means the binding must support sessions, which duplex callbacks depend
    /// on.
    /// </summary>
    [ServiceContract(Name = "ComDebugService", SessionMode = SessionMode.Required, CallbackContract = typeof(IComDebugCallback))]
    public  interface IComDebugService : IDisposable
    {
        [OperationContract(IsOneWay = true)]
        void SetDebugMode(int level);

        [OperationContract(IsOneWay = true)]
        void SetFileDebugLevel(int level);
    }
}
