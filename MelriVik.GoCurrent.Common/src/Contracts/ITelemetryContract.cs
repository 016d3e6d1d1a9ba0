/*
 * A WCF contract for reporting install telemetry; the operation returns nothing but is not marked
 * one-way, so the caller still waits for it to finish.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Common.Contracts
{
    [ServiceContract]
    public interface ITelemetryContract
    {
        [OperationContract]
        void ReportInstallTelemetry(InstallTelemetryRequest request);
    }
}
