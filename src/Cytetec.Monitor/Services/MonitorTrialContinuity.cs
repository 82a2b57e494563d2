/*
 * Contracts for trial continuity. Sources expose a reference, a service origin and a current
 * snapshot. The enrollment client performs bearer-authorized email registration, code request,
 * verification, computer sessions, confirmation and claiming. Further interfaces cover recovered
 * handoffs, session reads, preparation, verified exchange and pending-client binding.
 */
namespace Cytetec.Monitor.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
    using Cytetec.Licensing;

public interface IMonitorTrialTrustedContextSource
{
    string SourceRef { get; }

    Uri ServiceOrigin { get; }

    MonitorTrialVerifiedContext ReadCurrent();
}

public interface IMonitorTrialEnrollmentSource
{
    string SourceRef { get; }

    Uri ServiceOrigin { get; }

    MonitorTrialEnrollmentAccess ReadCurrent();
}

/// <summary>
/// Implementations must also satisfy IComputerTrialEnrollmentClient and IDisposable, so whoever
/// creates a client owns its disposal. Every call takes the bearer explicitly, with no stored
/// credential.
/// </summary>
public interface IMonitorTrialEnrollmentClient : IComputerTrialEnrollmentClient, IDisposable
{
    Task<MonitorEnrollmentReply> RegisterEmailAsync(string bearer, string operation, string email, CancellationToken ct);

    Task<MonitorEnrollmentReply> RequestCodeAsync(string bearer, string operation, CancellationToken ct);

    Task<MonitorEnrollmentReply> VerifyEmailAsync(string bearer, string operation, string challenge, string code, CancellationToken ct);

    Task<MonitorEnrollmentReply> OpenComputerSessionAsync(string bearer, string request, string pairing, bool history, CancellationToken ct);

    Task<ComputerTrialObservation> ConfirmInMonitorAsync(string bearer, ComputerTrialRequest original, bool consent, CancellationToken ct);

    /// <summary>
    /// The current delegate is passed through, so the client can re-check a condition while the
    /// claim is in progress.
    /// </summary>
    Task<ComputerTrialImportResult> ClaimForEnrollmentAsync(string bearer, ConfirmedComputerTrial expected, Func<bool> current, CancellationToken ct);
}

public interface IMonitorPendingAccessRecoverySource
{
    string SourceRef { get; }

    Uri ServiceOrigin { get; }

    bool Available { get; }
}

public interface IMonitorRecoveredTrialHandoff
{
    string PairingRef { get; }

    /// <summary>
    /// Reports acceptance as a bool, so callers must check the result instead of expecting an
    /// exception.
    /// </summary>
    bool TryAccept(MonitorTrialBExchange original, MonitorTrialEnrollmentAccess access);
}

public interface IMonitorTrialBSessionClient
{
    Task<MonitorTrialBObservation> ReadVerifiedSessionAsync(MonitorTrialBExchange original, string expectedPairing, CancellationToken ct);
}

public interface IMonitorTrialPreparationSource
{
    Task<string> PreparePendingAsync(MonitorComputerTrialClient client, CancellationToken ct);
}

public interface IMonitorTrialEnrollmentTransition
{
    /// <summary>
    /// Takes the original access and returns a new MonitorTrialEnrollmentAccess from the
    /// verification operation and challenge.
    /// </summary>
    Task<MonitorTrialEnrollmentAccess> ExchangeVerifiedAsync(IMonitorTrialEnrollmentClient client, MonitorTrialEnrollmentAccess original, string verificationOperation, string challenge, CancellationToken ct);
}

public interface IMonitorTrialPendingClientBinding
{
    bool BindPendingClient(IMonitorTrialEnrollmentClient client);
}
