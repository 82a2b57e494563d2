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
    long RecoveryEpoch
);
public sealed class MonitorTrialBExchange
{
    public MonitorTrialBBinding Binding { get; }
    /// <summary>
    /// The credential is left out of JSON, and ToString hides it as well.
    /// </summary>
    [JsonIgnore] public string Credential { get; }
    public MonitorTrialBExchange(MonitorTrialBBinding binding, string credential)
    { Binding = binding; Credential = credential; }
    public override string ToString() => "[verified enrollment exchange]";
}
public sealed record MonitorTrialBObservation(
    string State,
    MonitorTrialEnrollmentAccess? Access = null);
internal sealed class MonitorTrialPairingOffer
{
    public MonitorTrialPairingOffer(string pairingRef, string code)
    { PairingRef = pairingRef; Code = code; }
    internal string PairingRef { get; }
    internal string Code { get; }
}
public sealed class MonitorTrialBSessionSource : IMonitorTrialEnrollmentSource,
    IMonitorTrialEnrollmentTransition, IMonitorTrialPendingClientBinding, IDisposable
{
    private readonly MonitorTrialEnrollmentAccess initial;
    private readonly Func<string> computer;
    private readonly Func<string, string, CancellationToken,
        Task<MonitorTrialBExchange>> exchange;
    private readonly TimeProvider clock;
    private MonitorTrialEnrollmentAccess? current;
    private bool attempted;
    private bool closed;
    private MonitorTrialABootstrap? pending;
    internal Func<MonitorTrialBExchange, CancellationToken,
        Task<MonitorTrialPairingOffer>>? ReadPairingCode { get; set; }
    internal Func<TrialDeviceIdentityV2>? PairingComputer { get; set; }
    public static MonitorTrialBSessionSource FromPending(string sourceRef,
        MonitorTrialABootstrap a, string pairingRef, Func<string> computer,
        TimeProvider clock)
    {
        // A pending session needs a valid pairing reference and a bootstrap without a recovery
        // target; otherwise construction fails before any state exists.
        if (!ConfirmedComputerTrial.Reference(pairingRef) || a.RecoveryTargetCreateRef != null)
            throw new ArgumentException("NORMAL_ENROLLMENT_PAIRING_REQUIRED");
        // The exchange delegate here always yields a null result, so this source holds the
        // bootstrap's access as given and only hands the bootstrap on through BindPendingClient.
        return new(sourceRef, a.Origin, a.Access(pairingRef), computer,
            static (_, _, _) => Task.FromResult<MonitorTrialBExchange>(null!), clock)
        { pending = a };
    }
    /// <summary>
    /// With nothing pending any client is accepted; otherwise only a MonitorComputerTrialClient
    /// that accepts the pending bootstrap returns true.
    /// </summary>
    public bool BindPendingClient(IMonitorTrialEnrollmentClient client) =>
        pending is null || client is MonitorComputerTrialClient bootstrap
        && bootstrap.BindPending(pending);
    public string SourceRef { get; }
    public Uri ServiceOrigin { get; }
    internal bool UsesClock(TimeProvider value) => ReferenceEquals(clock, value);
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    public MonitorTrialBSessionSource(string sourceRef, Uri origin,
        MonitorTrialEnrollmentAccess initial, Func<string> computer,
        Func<string, string, CancellationToken,
            Task<MonitorTrialBExchange>> exchange, TimeProvider clock)
    {
        MonitorComputerTrialClient.ValidateOrigin(origin);
        if (!ConfirmedComputerTrial.Reference(sourceRef)) throw new ArgumentException("SOURCE_REQUIRED");
        this.initial = initial ?? throw new ArgumentNullException(nameof(initial));
        this.computer = computer ?? throw new ArgumentNullException(nameof(computer));
        this.exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        SourceRef = sourceRef; ServiceOrigin = origin; current = initial;
    }
    public MonitorTrialEnrollmentAccess? ReadCurrent()
    { lock (gate) return !closed && current is { } c && c.ComputerHash == computer()
        && c.ExpiresUtc > clock.GetUtcNow() ? c : null; }
    private static async Task Observe(Task task)
    { try { await task; } catch (Exception) { } }
    public void Dispose()
    {
        lock (gate)
        {
            // A second Dispose returns here, so the token source is cancelled only once.
            if (closed) return;
            closed = true; current = null;
        }
        // Cancel runs outside the lock so that callbacks registered on the lifetime token cannot
        // block readers waiting on the gate; exceptions thrown by those callbacks are swallowed.
        try { lifetime.Cancel(); } catch (AggregateException) { }
    }
}
public sealed record MonitorEnrollmentReply(string State, string Code, string? Reference = null);
public sealed record MonitorTrialEnrollmentAccess(string ScopeRef, string IdentityRef,
    string PairingRef, string ComputerHash, DateTimeOffset ExpiresUtc,
    Func<string> Credential)
{
    internal string? RedeemedFromPairingRef { get; init; }
}
