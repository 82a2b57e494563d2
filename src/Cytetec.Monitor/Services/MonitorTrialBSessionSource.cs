using System.Text.Json.Serialization;
using Cytetec.Licensing;
namespace Cytetec.Monitor.Services;
public sealed record MonitorTrialBBinding(
    string SessionRef,
    string AccountRef,
    string SubjectRef,
    string ContactRef,
    string ScopeRef,
    string ComputerHash,
    DateTimeOffset CreatedUtc,
    DateTimeOffset CredentialExpiresUtc,
    long RecoveryEpoch,
    string? DeviceCredentialRef = null
);
public sealed class MonitorTrialBExchange
{
    public MonitorTrialBBinding Binding { get; }
    /// <summary>
    /// Left out of JSON serialization, so a serialized exchange carries the binding and not the
    /// credential.
    /// </summary>
    [JsonIgnore] public string Credential { get; }
    /// <summary>
    /// The binding code the exchange returned; pairing issuance presents it.
    /// </summary>
    internal string? Code { get; }
    public MonitorTrialBExchange(MonitorTrialBBinding binding, string credential, string? code = null)
    { Binding = binding; Credential = credential; Code = code; }
    /// <summary>
    /// Returns fixed text, so string formatting or logging of an exchange never shows the
    /// credential or the binding code.
    /// </summary>
    public override string ToString() => "[verified enrollment exchange]";
}
public sealed record MonitorTrialBObservation(
    string State,
    MonitorTrialEnrollmentAccess? Access = null);
internal sealed class MonitorTrialPairingOffer
{
    /// <summary>
    /// Only the context's PairingRef is kept. The rest of the context is not held by the offer.
    /// </summary>
    public MonitorTrialPairingOffer(MonitorTrialPairingContext context, string code)
    { PairingRef = context.PairingRef; Code = code; }
    internal string PairingRef { get; }
    internal string Code { get; }
}
public sealed class MonitorTrialBSessionSource : IMonitorTrialEnrollmentSource,
    IMonitorTrialEnrollmentTransition, IMonitorTrialPendingClientBinding, IDisposable
{
    /// <summary>
    /// The access given at construction. Its PairingRef is stamped as RedeemedFromPairingRef on
    /// every session this source returns.
    /// </summary>
    private readonly MonitorTrialEnrollmentAccess initial;
    /// <summary>
    /// Supplies this computer's hash. It is called on each read, so a change of machine invalidates
    /// a stored access immediately.
    /// </summary>
    private readonly Func<string> computer;
    /// <summary>
    /// Fallback exchange, used when there is no pending bootstrap or the client is not a
    /// MonitorComputerTrialClient.
    /// </summary>
    private readonly Func<string, string, CancellationToken,
        Task<MonitorTrialBExchange>> exchange;
    private readonly TimeProvider clock;
    /// <summary>
    /// Starts as initial and is cleared by Dispose. ExchangeVerifiedAsync only proceeds while it
    /// still equals the caller's original access.
    /// </summary>
    private MonitorTrialEnrollmentAccess? current;
    /// <summary>
    /// Makes the exchange one-shot. It is set before any await, so a failed, cancelled or
    /// concurrent second call also returns null.
    /// </summary>
    private bool attempted;
    private bool closed;
    /// <summary>
    /// Set only through FromPending's object initializer. While it is set, BindPendingClient
    /// rejects clients that do not accept it.
    /// </summary>
    private MonitorTrialABootstrap? pending;
    internal Func<MonitorTrialBExchange, CancellationToken,
        Task<MonitorTrialPairingOffer>>? ReadPairingCode { get; set; }
    internal Func<TrialDeviceIdentityV2>? PairingComputer { get; set; }
    /// <summary>
    /// Builds a source for a pending bootstrap. The exchange delegate yields null, so only a
    /// MonitorComputerTrialClient can produce a session.
    /// </summary>
    public static MonitorTrialBSessionSource FromPending(string sourceRef,
        MonitorTrialABootstrap a, string pairingRef, Func<string> computer,
        TimeProvider clock)
    {
        // Requires a valid pairing reference. Bootstraps that carry a recovery target are refused,
        // because only normal enrollment pairs here.
        if (!ConfirmedComputerTrial.Reference(pairingRef) || a.RecoveryTargetCreateRef != null)
            throw new ArgumentException("NORMAL_ENROLLMENT_PAIRING_REQUIRED");
        return new(sourceRef, a.Origin, a.Access(pairingRef), computer,
            static (_, _, _) => Task.FromResult<MonitorTrialBExchange>(null!), clock)
        { pending = a };
    }
    /// <summary>
    /// With nothing pending any client is accepted; otherwise only a MonitorComputerTrialClient
    /// that accepts the pending bootstrap returns true.
    /// </summary>
    /// <summary>
    /// Exchanges the verified email step for the restricted session once: the pending bootstrap goes
    /// through the trial client, which then receives this computer's pairing and reads the session;
    /// only a confirmed session for this computer is returned, marked as redeemed from this source's
    /// pairing.
    /// </summary>
    public async Task<MonitorTrialEnrollmentAccess?> ExchangeVerifiedAsync(IMonitorTrialEnrollmentClient client,
        MonitorTrialEnrollmentAccess original, string verificationOperation, string challenge, CancellationToken ct)
    {
        MonitorTrialABootstrap? a;
        lock (gate)
        {
            // Returns null once closed, once already tried, or when the caller's access is stale;
            // record equality compares all fields.
            if (closed || attempted || current is null || current != original) return null;
            attempted = true; a = pending;
        }
        // Dispose cancels lifetime, which aborts every network step below through this linked
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        var exchanged = a is not null && client is MonitorComputerTrialClient pendingClient
            ? await pendingClient.ExchangePendingAsync(a, verificationOperation, challenge, linked.Token)
            : await exchange(verificationOperation, challenge, linked.Token);
        // Without a trial client or a PairingComputer there is no way to pair, so the consumed
        // attempt ends with null.
        if (exchanged is null || client is not MonitorComputerTrialClient trial || PairingComputer is not { } pairingComputer) return null;
        // ReadPairingCode is optional. A null offer is passed on to ReceivePairingAsync unchanged.
        var offer = ReadPairingCode is null ? null : await ReadPairingCode(exchanged, linked.Token);
        var pairing = await trial.ReceivePairingAsync(exchanged, offer, () => pairingComputer(), linked.Token);
        if (pairing is null) return null;
        var observed = await trial.ReadVerifiedSessionAsync(exchanged, pairing.PairingRef, linked.Token);
        lock (gate)
        {
            // Rechecked under the lock after all awaits, because Dispose, cancellation or a
            // computer change may have happened meanwhile. The session must be Confirmed and match
            // this computer's hash.
            return closed || linked.IsCancellationRequested || observed.State != "Confirmed" ||
                observed.Access is not { } access || access.ComputerHash != computer()
                ? null : access with { RedeemedFromPairingRef = initial.PairingRef };
        }
    }
    /// <summary>
    /// Returns true for any client when nothing is pending. Otherwise it returns true only when a
    /// MonitorComputerTrialClient's BindPending accepts the bootstrap.
    /// </summary>
    public bool BindPendingClient(IMonitorTrialEnrollmentClient client) =>
        pending is null || client is MonitorComputerTrialClient bootstrap
        && bootstrap.BindPending(pending);
    public string SourceRef { get; }
    public Uri ServiceOrigin { get; }
    /// <summary>
    /// Compares by reference: a different TimeProvider that gives the same time still returns
    /// false.
    /// </summary>
    internal bool UsesClock(TimeProvider value) => ReferenceEquals(clock, value);
    /// <summary>
    /// Guards current, attempted and closed, which the exchange and Dispose both read and change.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    public MonitorTrialBSessionSource(string sourceRef, Uri origin,
        MonitorTrialEnrollmentAccess initial, Func<string> computer,
        Func<string, string, CancellationToken,
            Task<MonitorTrialBExchange>> exchange, TimeProvider clock)
    {
        // The origin is validated before any other argument.
        MonitorComputerTrialClient.ValidateOrigin(origin);
        if (!ConfirmedComputerTrial.Reference(sourceRef)) throw new ArgumentException("SOURCE_REQUIRED");
        this.initial = initial ?? throw new ArgumentNullException(nameof(initial));
        this.computer = computer ?? throw new ArgumentNullException(nameof(computer));
        this.exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        SourceRef = sourceRef; ServiceOrigin = origin; current = initial;
    }
    /// <summary>
    /// Returns null after Dispose, on a computer hash mismatch, or at expiry. For example,
    /// ExpiresUtc 12:00 read at 12:00 gives null, because the comparison is strict.
    /// </summary>
    public MonitorTrialEnrollmentAccess? ReadCurrent()
    { lock (gate) return !closed && current is { } c && c.ComputerHash == computer()
        && c.ExpiresUtc > clock.GetUtcNow() ? c : null; }
    private static async Task Observe(Task task)
    { try { await task; } catch (Exception) { } }
    /// <summary>
    /// Idempotent: a second call returns at once, so lifetime is cancelled only once.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (closed) return;
            closed = true; current = null;
        }
        // Cancel runs registered callbacks synchronously outside the lock. Their
        // AggregateException is discarded so that Dispose does not throw.
        try { lifetime.Cancel(); } catch (AggregateException) { }
    }
}
public sealed record MonitorEnrollmentReply(string State, string Code, string? Reference = null);
/// <summary>
/// The credential is a delegate called on demand, and the expiry is checked against the source's
/// clock by ReadCurrent.
/// </summary>
public sealed record MonitorTrialEnrollmentAccess(string ScopeRef, string IdentityRef,
    string PairingRef, string ComputerHash, DateTimeOffset ExpiresUtc,
    Func<string> Credential)
{
    /// <summary>
    /// Set only through the with-expression in ExchangeVerifiedAsync. It is null on the initial
    /// access.
    /// </summary>
    internal string? RedeemedFromPairingRef { get; init; }
    internal TrialLifecycleState Lifecycle { get; init; }
}
