/*
 * Hands out licensing controllers and a trial startup only while the data read from the launch
 * sources matches the configured source reference, service origin and current computer identity.
 * Each factory validates a first read, then gives the controller callbacks that repeat the same
 * checks on every later use, so a change in the source makes them return null, an empty bearer or
 * an exception. Purchased controllers are kept in a list so that Dispose can dispose them and stop
 * any further paid creation. Verified-context reads are wrapped so a credential is only returned
 * if the context stays the same before and after it is read.
 */
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

/// <summary>
/// Original returns this record's Cycle only when its Access compares equal, with !=, to the pinned
/// paid access.
/// </summary>
public sealed record MonitorPaidOriginalCycle(MonitorPaidAccess Access, MonitorPaidClaimContext Cycle);

public sealed class MonitorTrialLaunchBinding : IDisposable
{
    /// <summary>
    /// Set only by Dispose; once true, CreatePurchasedController returns null and Read returns
    /// null, so the Valid checks of controllers already built also fail.
    /// </summary>
    private bool paidClosed;
    /// <summary>
    /// Holds each purchased controller returned to a caller, so that Dispose can release them.
    /// </summary>
    private readonly List<MonitorPurchasedLicenseController> paidControllers = [];
    private readonly MonitorTrialStartupConfiguration configuration;
    private readonly MonitorTrialLaunchSources sources;
    private readonly MonitorTrialReferenceStore references;
    private readonly TimeProvider clock;
    internal MonitorTrialLaunchBinding(MonitorTrialStartupConfiguration configuration,
        MonitorTrialLaunchSources sources, MonitorTrialReferenceStore references,
        TimeProvider clock)
    {
        this.configuration = configuration;
        this.sources = sources;
        this.references = references;
        this.clock = clock;
    }
    /// <summary>
    /// Uses the clock-aware trial-source client; the internal overload lets the client factory be
    /// replaced.
    /// </summary>
    public MonitorPurchasedLicenseController? CreatePurchasedController(
        MonitorLicenseService licenses)
        => CreatePurchasedController(licenses, (origin, service, hash) =>
            MonitorComputerTrialClient.ForTrialSource(origin, service, hash, clock));
    internal MonitorPurchasedLicenseController? CreatePurchasedController(
        MonitorLicenseService licenses,
        Func<Uri, MonitorLicenseService, string, MonitorComputerTrialClient> factory)
    {
        if (paidClosed) return null;
        var source = sources.Paid; if (source is null) return null;
        try
        {
            // The pinned snapshot is the reference that every later Valid call compares a fresh
            // Read against.
            var pinned = Read();
            if (pinned is null) return null;
            var startedUtc = clock.GetUtcNow();
            // Fails if the clock reads earlier than when the controller was created, or if a fresh
            // read no longer equals the pinned access.
            bool Valid() => clock.GetUtcNow() >= startedUtc && Read() == pinned;
            // Validity is checked both before and after the source call, because the source can
            // change while it is being read; the result must name the requested unit, the pinned
            // device and a confirmation reference accepted by Reference.
            MonitorPaidConfirmationBinding? Confirmation(string unit)
            {
                try
                {
                    if (!Valid()) return null;
                    var value = source.ReadConfirmation(pinned, unit);
                    return Valid() && value is not null &&
                           value.UnitRef == unit && value.DeviceRef == pinned.DeviceRef &&
                           Reference(value.ConfirmationRef) ? value : null;
                }
                catch { return null; }
            }
            MonitorPurchasedLicenseController? controller = null;
            async Task<MonitorPaidClaimContext?> Original(MonitorPaidPreparation p,
                CancellationToken ct)
            {
                // The preparation's binding must still equal a fresh confirmation for its unit
                // before any network-bound read begins.
                if (!Valid() ||
                    Confirmation(p.Binding.UnitRef) != p.Binding) return null;
                using var operation = CancellationTokenSource
                    .CreateLinkedTokenSource(ct);
                // Bounds the read to eight seconds; WaitAsync enforces the same limit even if the
                // source ignores the token.
                operation.CancelAfter(TimeSpan.FromSeconds(8));
                try
                {
                    var value = await source.ReadOriginalCycleAsync(
                        pinned, p, operation.Token)
                        .WaitAsync(TimeSpan.FromSeconds(8),
                            operation.Token);
                    // A result that arrives after a timeout or cancellation, after the access
                    // changed, or whose cycle names another confirmation or unit gives null rather
                    // than a stale cycle.
                    return operation.IsCancellationRequested ||
                        !Valid() ||
                        Confirmation(p.Binding.UnitRef) != p.Binding ||
                        value?.Access != pinned ||
                        value.Cycle.ConfirmationRef != p.Binding.ConfirmationRef ||
                        value.Cycle.UnitRef != p.Binding.UnitRef
                            ? null : value.Cycle;
                }
                catch { return null; }
            }
            // If the controller constructor throws, the inner catch disposes this client and
            // rethrows, and the outer catch turns that into null.
            var client = factory(configuration.Origin, licenses, pinned.ComputerHash);
            try
            {
                // The bearer callback gives an empty string instead of the pinned token once the
                // access is no longer valid.
                controller = new MonitorPurchasedLicenseController(
                    client,
                    () => Valid() ? pinned.Bearer : "",
                    Confirmation, Original);
                // Checked again because the source may have changed while the controller was being
                // built; a controller that fails here is disposed and never tracked.
                if (!Valid())
                {
                    controller.Dispose();
                    return null;
                }
                paidControllers.Add(controller);
                return controller;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
        catch { return null; }
        // Accepts the access only with all three capabilities, an epoch of at least 1, valid
        // references, a UTC expiry later than a UTC now, the current computer digest and a bearer
        // of 1 to 4096 characters from '!' to '~'; a bearer such as "ab cd" fails because a space
        // is below '!'.
        MonitorPaidAccess? Read()
        {
            try
            {
                if (paidClosed || source.SourceRef != configuration.SourceRef ||
                    source.ServiceOrigin != configuration.Origin) return null;
                var value = source.ReadCurrent();
                var now = clock.GetUtcNow();
                return value is not null && value.CanRead && value.CanActivate &&
                       value.CanClaim && value.Epoch >= 1 && Reference(value.AccountRef) &&
                       Reference(value.SubjectRef) && Reference(value.DeviceRef) &&
                       Reference(value.PairingRef) &&
                       value.ExpiresUtc.Offset == TimeSpan.Zero &&
                       now.Offset == TimeSpan.Zero && value.ExpiresUtc > now &&
                       value.ComputerHash == ReadComputerIdentity()?.BindingDigest &&
                       !string.IsNullOrWhiteSpace(value.Bearer) &&
                       value.Bearer.Length <= 4096 &&
                       value.Bearer.All(c => c is >= '!' and <= '~')
                    ? value : null;
            }
            catch { return null; }
        }
    }
    private static bool Reference(string value)
        => ConfirmedComputerTrial.Reference(value);
    /// <summary>
    /// A second call returns at once; the flag is set before the controllers are disposed, so their
    /// callbacks already read as invalid.
    /// </summary>
    public void Dispose()
    {
        if (paidClosed) return;
        paidClosed = true;
        foreach (var controller in paidControllers) controller.Dispose();
        paidControllers.Clear();
    }

    /// <summary>
    /// Pending preparation is only offered when the enrollment source implements the preparation
    /// interface.
    /// </summary>
    public bool CanPreparePending => sources.Enrollment is IMonitorTrialPreparationSource;
    public async Task<string> PreparePendingAsync(MonitorLicenseService licenses,
        CancellationToken ct = default)
    {
        // Without the interface or a readable computer identity, the result is the
        // TRIAL_SOURCE_UNAVAILABLE code rather than an exception.
        var computer = CanPreparePending ? ReadComputerIdentity() : null;
        if (computer is null) return "TRIAL_SOURCE_UNAVAILABLE";
        using var client = MonitorComputerTrialClient.ForTrialSource(
            configuration.Origin, licenses, computer.BindingDigest, clock);
        return await PreparePendingAsync(client, ct);
    }
    internal Task<string> PreparePendingAsync(MonitorComputerTrialClient client,
        CancellationToken ct = default)
        => sources.Enrollment is IMonitorTrialPreparationSource source
            ? source.PreparePendingAsync(client, ct)
            : Task.FromResult("TRIAL_SOURCE_UNAVAILABLE");
    /// <summary>
    /// Handlers are forwarded to the context source only if it reports changes; otherwise adding
    /// and removing do nothing.
    /// </summary>
    public event EventHandler? VerifiedContextChanged
    {
        add
        {
            if (sources.Contexts is IMonitorTrialContextChanges changes)
                changes.VerifiedContextChanged += value;
        }
        remove
        {
            if (sources.Contexts is IMonitorTrialContextChanges changes)
                changes.VerifiedContextChanged -= value;
        }
    }

    public TrialDeviceIdentityV2? ReadComputerIdentity()
    {
        // Any exception from the identity source is reported as null, which the callers treat as
        // unavailable.
        try { return sources.ComputerIdentity(); } catch { return null; }
    }
    public MonitorPendingAccessRecoveryController? CreatePendingAccessRecoveryController(
        MonitorLicenseService licenses)
    {
        var source = sources.PendingRecovery; if (source is null) return null;
        try
        {
            string? ComputerHash() => ReadComputerIdentity()?.BindingDigest;
            // Handed to the controller as callbacks, so the digest and availability are read again
            // on each use, not just at creation.
            bool Available() => source.Available &&
                source.SourceRef == configuration.SourceRef &&
                source.ServiceOrigin == configuration.Origin;
            var hash = ComputerHash(); if (hash is null || !Available()) return null;
            return new MonitorPendingAccessRecoveryController(configuration.Origin,
                new MonitorComputerTrialClient(configuration.Origin, licenses, hash),
                references, ComputerHash, Available, clock,
                source as IMonitorRecoveredTrialHandoff);
        }
        catch { return null; }
    }
    public MonitorTrialEnrollmentController? CreateEnrollmentController(
        MonitorLicenseService licenses)
    {
        var source = sources.Enrollment; if (source is null) return null;
        try
        {
            // Passed to the enrollment controller, so each later read repeats the source, origin
            // and computer digest checks.
            MonitorTrialEnrollmentAccess? Read()
            {
                if (source.SourceRef != configuration.SourceRef ||
                    source.ServiceOrigin != configuration.Origin) return null;
                var value = source.ReadCurrent();
                var computer = ReadComputerIdentity();
                return value is not null && computer is not null &&
                       value.ComputerHash == computer.BindingDigest ? value : null;
            }
            var access = Read();
            if (access is null) return null;
            var client = MonitorComputerTrialClient.ForTrialSource(
                configuration.Origin, licenses, access.ComputerHash, clock);
            var controller = new MonitorTrialEnrollmentController(
                configuration.Origin, client, Read, references, clock, source as IMonitorTrialEnrollmentTransition);
            // The controller starts in its verified state only when a valid verified context
            // already exists.
            if (Current() is not null) controller.InitializeVerified();
            return controller;
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns the context only when the source matches the configuration, both times are UTC with
    /// the expiry in the future, every reference is accepted, the digest matches the computer, and
    /// a credential is present; any exception gives null.
    /// </summary>
    private MonitorTrialVerifiedContext? Current()
    {
        try
        {
        if (sources.Contexts.SourceRef != configuration.SourceRef ||
            sources.Contexts.ServiceOrigin != configuration.Origin) return null;
        var value = sources.Contexts.ReadCurrent();
        var computer = ReadComputerIdentity();
        var now = clock.GetUtcNow();
        return value?.Context is { } c && computer is not null &&
               now.Offset == TimeSpan.Zero && value.ExpiresUtc.Offset == TimeSpan.Zero &&
               value.ExpiresUtc > now && ConfirmedComputerTrial.Reference(c.ScopeRef) &&
               ConfirmedComputerTrial.Reference(c.IdentityRef) && c.ComputerHash == computer.BindingDigest &&
               ConfirmedComputerTrial.Reference(c.RecoveryPairingRef) &&
               (c.PairedOriginal is not { } paired || (ConfirmedComputerTrial.Reference(paired.RequestRef) &&
                ConfirmedComputerTrial.Reference(paired.SessionRef))) && c.Credential is not null
            ? value : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Compares the identifying fields only, not the credential or the expiry, so a renewed context
    /// with the same identity still counts as the same; a null a always counts as different.
    /// </summary>
    private static bool Same(MonitorTrialVerifiedContext? a, MonitorTrialVerifiedContext b)
        => a is not null && a.Context.ScopeRef == b.Context.ScopeRef &&
           a.Context.IdentityRef == b.Context.IdentityRef && a.Context.ComputerHash == b.Context.ComputerHash &&
           a.Context.RecoveryPairingRef == b.Context.RecoveryPairingRef && a.Context.PairedOriginal == b.Context.PairedOriginal;
    public MonitorTrialPersistentContext? ReadContext()
    {
        // The returned copy replaces the credential callback with one that checks the context has
        // not changed before and after the credential is read, and throws
        // TRIAL_STARTUP_CONTEXT_CHANGED if it has.
        var bound = Current(); if (bound is null) return null;
        return bound.Context with { Credential = () => {
            var current = Current();
            if (!Same(current, bound)) throw new InvalidOperationException("TRIAL_STARTUP_CONTEXT_CHANGED");
            var credential = current!.Context.Credential();
            if (!Same(Current(), bound)) throw new InvalidOperationException("TRIAL_STARTUP_CONTEXT_CHANGED");
            return credential; } };
    }
    /// <summary>
    /// ReadContext is passed as a delegate, so the startup re-reads and re-validates the context
    /// each time it calls it.
    /// </summary>
    public MonitorTrialStartup CreateStartup(MonitorLicenseService licenses)
        => MonitorTrialStartup.CreatePersistent(
            licenses, configuration.Origin, ReadContext, references);
    internal MonitorTrialStartup CreateStartup(MonitorLicenseService licenses,
        Func<Uri, MonitorLicenseService, string, IComputerTrialEnrollmentClient> client)
        => new(licenses, configuration.Origin, ReadContext, references, client);
}
