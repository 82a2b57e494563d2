/*
 * Contracts for paid-upgrade data. One interface signals changes to the verified context. The
 * other exposes its reference and origin, reads the current access, and derives a confirmation
 * binding and an async original cycle from that access.
 */
namespace Cytetec.Monitor.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IMonitorTrialContextChanges
{
    event EventHandler VerifiedContextChanged;
}

public interface IMonitorPaidSource
{
    string SourceRef { get; }

    Uri ServiceOrigin { get; }

    MonitorPaidAccess ReadCurrent();

    MonitorPaidConfirmationBinding ReadConfirmation(MonitorPaidAccess access, string unitRef);

    Task<MonitorPaidOriginalCycle> ReadOriginalCycleAsync(MonitorPaidAccess access, MonitorPaidPreparation preparation, CancellationToken ct);
}
