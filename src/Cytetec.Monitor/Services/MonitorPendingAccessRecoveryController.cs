/*
 * Runs a step-by-step email recovery of read-only access to the original setup request stored for
 * this computer and origin. Each public step checks its Can property, then runs its server calls
 * through Run, which sets busy, passes the lifetime token and turns any exception into a
 * review-required state. Steps go in order: send code, verify, recover, check status, read the
 * original record, and optionally hand the session to a continuation handler. Each step sets its
 * attempted flag before calling out, and Current re-checks the computer, the store and the
 * deadlines after each await, so a changed context blocks instead of retrying.
 */
using Cytetec.Licensing;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Cytetec.Monitor.Services;

/// <summary>
/// Restores only the original monitor-trial-a read-only session. The original
/// request is never edited, no code or pairing material is stored, and an
/// unknown outcome blocks recovery instead of submitting a replacement.
/// </summary>
public sealed class MonitorPendingAccessRecoveryController : INotifyPropertyChanged, IDisposable
{
    private readonly Uri origin;
    private readonly MonitorComputerTrialClient client;
    private readonly MonitorTrialReferenceStore references;
    private readonly Func<string> computer;
    private readonly Func<bool> available;
    private readonly TimeProvider clock;
    /// <summary>
    /// hash is the computer value captured once at construction; original is the stored request
    /// reference, and it is null when none was found, which blocks every step.
    /// </summary>
    private readonly string hash, original;
    private readonly CancellationTokenSource lifetime = new();
    private readonly IMonitorRecoveredTrialHandoff? handoff;
    /// <summary>
    /// Null until SendCodeAsync stores the setup result; once set, its ExpiresUtc ends the session
    /// and its Token is sent with the email calls.
    /// </summary>
    private MonitorTrialABootstrap? a;
    private MonitorTrialARecovery? restored;
    /// <summary>
    /// challenge is the validated reference from the code request; verifyOperation is the operation
    /// id of the accepted verification, passed on to RecoverPendingAsync.
    /// </summary>
    private string? challenge, verifyOperation;
    private DateTimeOffset? accessDeadline;
    /// <summary>
    /// One-shot flags: each is set before its step's call, so a failed or unknown outcome never
    /// reopens that step; blocked is never cleared once set.
    /// </summary>
    private bool continuationAttempted, busy, closed;
    private bool setupAttempted, verified, recoveryAttempted, blocked;
    private string phase = "Ready";

    public event PropertyChangedEventHandler? PropertyChanged;
    public string OriginalRequest => original ?? "No original setup reference is available.";
    public string Phase => phase;
    public bool Busy => busy;

    /// <summary>
    /// A null setup result or null access deadline does not restrict; once either time has passed,
    /// nothing is live.
    /// </summary>
    bool Live => !closed && !blocked && original is not null &&
        (a is null || a.ExpiresUtc > clock.GetUtcNow()) &&
        (accessDeadline is not DateTimeOffset d || d > clock.GetUtcNow());

    public bool CanSendCode => Live && !busy && !setupAttempted;
    public bool CanVerify => Live && !busy && challenge is not null && !verified;
    public bool CanRecover => Live && !busy && verified && !recoveryAttempted;
    public bool CanCheck => Live && !busy && recoveryAttempted && a is not null;
    /// <summary>
    /// Also requires a confirmed restored result whose own expiry is still ahead.
    /// </summary>
    public bool CanReadOriginal => CanCheck && restored?.State == "Confirmed" &&
        restored.ExpiresUtc is DateTimeOffset r && r > clock.GetUtcNow();

    public bool ContinuationAvailable => handoff is not null;
    public bool CanContinue => CanReadOriginal && handoff is not null && !continuationAttempted;

    public string Message { get; private set; } = "Verify the original email to restore read-only access. This does not start a trial or apply a license.";
    public string HistoryText { get; private set; } = "";

    internal MonitorPendingAccessRecoveryController(Uri origin, MonitorComputerTrialClient client,
        MonitorTrialReferenceStore references, Func<string> computer, Func<bool> available,
        TimeProvider clock, IMonitorRecoveredTrialHandoff? handoff = null)
    {
        MonitorComputerTrialClient.ValidateOrigin(origin);
        this.origin = origin; this.client = client; this.references = references;
        this.computer = computer; this.available = available; this.clock = clock;
        this.handoff = handoff;
        // The computer value is read once here, and every later read in Current must match it.
        hash = computer();
        // A null computer value is treated as a blocked read, so the store is not queried.
        var read = hash is null ? new TrialReferenceRead(TrialReferenceState.Blocked, null) : references.ReadBootstrapOriginal(origin, hash);
        original = read.State == TrialReferenceState.Found ? read.Original?.RequestRef : null;
        // Without a Found original reference the controller starts blocked and no step can run.
        if (original is null)
        {
            blocked = true; phase = "ReferenceRequired"; Message = "The original setup reference is missing or invalid. No new request was created. Keep existing references for support review.";
        }
        else Refresh();
    }

    /// <summary>
    /// A null property name signals that every property may have changed; nothing is raised after
    /// disposal.
    /// </summary>
    void Notify() { if (!closed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }

    bool Current()
    {
        if (closed || lifetime.IsCancellationRequested || original is null || hash is null) return false;
        try
        {
            // Availability, the computer value and the stored reference are re-read on every call,
            // so a change of machine, store entry or source after construction is detected; any
            // exception counts as not current.
            return available() && computer() == hash
                && references.ReadBootstrapOriginal(origin, hash) is { State: TrialReferenceState.Found } read
                && read.Original?.RequestRef == original
                && (a is null || a.ExpiresUtc > clock.GetUtcNow())
                && (accessDeadline is not DateTimeOffset d || d > clock.GetUtcNow());
        }
        catch { return false; }
    }

    public void Refresh()
    {
        if (closed) return;
        if (!Current() && original is not null)
        {
            blocked = true;
            // Lifted comparisons are false when the value is null, so Expired is chosen only when
            // a setup session or access deadline exists and has passed; otherwise the context
            // counts as unavailable.
            phase = a?.ExpiresUtc <= clock.GetUtcNow() || accessDeadline <= clock.GetUtcNow() ? "Expired" : "ContextUnavailable";
            Message = phase == "Expired" ? "The recovery session or original access period has expired. Keep the original reference; no renewal or replacement was requested." : "The computer, source or original reference is no longer available. Recovery is blocked; no replacement request was sent.";
        }
        Notify();
    }
    /// <summary>
    /// Sets the review state without setting blocked; each caller decides whether to block as well.
    /// </summary>
    void Unknown(string text) { phase = "ReviewRequired"; Message = text; }

    async Task Run(Func<CancellationToken, Task> work)
    {
        // Refresh runs first so a stale context is blocked before Live is checked; a call made
        // while busy is ignored.
        if (busy || closed) return; Refresh(); if (!Live) return;
        busy = true; Notify();
        // Any exception, including cancellation, becomes an unknown outcome unless the controller
        // is already closed; flags set inside work stay set, so the step is not reopened.
        try { await work(lifetime.Token); if (!closed && !Current()) Refresh(); }
        catch { if (!closed) Unknown("The result is unconfirmed. Keep this request; do not submit it again."); }
        finally { busy = false; Notify(); }
    }

    /// <summary>
    /// Each call yields a fresh id, "monitor-" followed by 32 hex digits, so every server request
    /// carries its own operation.
    /// </summary>
    static string Operation() => "monitor-" + Guid.NewGuid().ToString("N");

    public Task SendCodeAsync(string? email)
    {
        if (!CanSendCode) { Refresh(); return Task.CompletedTask; }
        string value = email?.Trim() ?? "";
        // The parsed address must equal the trimmed input, so a form like a display name with
        // angle brackets is rejected; the 254-character cap applies after trimming.
        if (!MailAddress.TryCreate(value, out var mail) || mail.Address != value || value.Length > 254)
        { Message = "Enter the email used for the original request."; Notify(); return Task.CompletedTask; }
        return Run(async ct =>
        {
            // Setting setupAttempted first means even a thrown or unconfirmed setup leaves
            // CanSendCode false for this instance.
            setupAttempted = true; phase = "RequestingCode";
            var setup = await client.BeginRecoveryWithReferenceAsync(original!, references, computer, ct);
            a = setup;
            // An unconfirmed setup leaves challenge null, so CanVerify stays false.
            if (a is null || !Current()) { Unknown("Recovery setup is unconfirmed or its original recovery reference already exists. No retry was sent. Keep the references for support review."); return; }
            var register = await client.RegisterEmailAsync(a.Token, Operation(), value, ct);
            if (!Current() || register.State != "Confirmed") { Unknown("Email registration is unconfirmed. No replacement request will be sent."); return; }
            var request = await client.RequestCodeAsync(a.Token, Operation(), ct);
            // The code request must be confirmed and return a well-formed reference, which becomes
            // the challenge that enables VerifyAsync.
            if (!Current() || request.State != "Confirmed" || !ConfirmedComputerTrial.Reference(request.Reference))
            { Unknown("The verification request is unconfirmed. No replacement message will be requested."); return; }
            challenge = request.Reference; phase = "CodeRequested";
            Message = "Verification requested. Delivery may still be processing. Enter the six-digit code. The original request is unchanged.";
        });
    }

    public Task VerifyAsync(string? code)
    {
        if (!CanVerify) { Refresh(); return Task.CompletedTask; }
        // Exactly six ASCII digits: 012345 passes, while 12345 or 12a456 are rejected without a
        // server call.
        if (code is null || code.Length != 6 || !code.All(char.IsAsciiDigit))
        { Message = "Enter the six-digit verification code."; Notify(); return Task.CompletedTask; }
        return Run(async ct =>
        {
            var operation = Operation();
            var r = await client.VerifyEmailAsync(a!.Token, operation, challenge!, code!, ct);
            if (!Current()) return;
            // A rejected code leaves verified false and the challenge in place, so CanVerify stays
            // true and the user can retry; any other unconfirmed state blocks.
            if (r.State == "Rejected") { Message = "The code was not accepted. Check the original code and try again; no new message was requested."; return; }
            if (r.State != "Confirmed") { blocked = true; Unknown("Verification is unconfirmed. Keep the original request; do not submit the code again."); return; }
            verified = true; verifyOperation = operation; phase = "EmailVerified";
            Message = "Email verified. Restore read-only access to the original setup request. This does not activate, renew or import a license.";
        });
    }

    void Apply(MonitorTrialARecovery r)
    {
        // The result must be confirmed, tied to the original request, historical only, without
        // current eligibility or a returned token, and its deadline must be ahead and no later
        // than the setup session's expiry; a session ending at 12:00 rejects a deadline of 12:30.
        if (r.State != "Confirmed" || r.OriginalCreateOperation != original || !ConfirmedComputerTrial.Reference(r.OriginalSessionRef) || r.ExpiresUtc is not DateTimeOffset deadline || deadline <= clock.GetUtcNow() || deadline > a!.ExpiresUtc || !r.HistoricalOnly || r.CurrentEligibilityConfirmed || r.TokenReturned)
        { restored = null; Unknown("Recovery is unconfirmed. Check only its original status; do not submit again."); return; }
        // Record equality compares all values, so a later check returning the same result is
        // accepted, while any differing result blocks permanently.
        if (restored is not null && restored != r) { blocked = true; Unknown("The original recovery result conflicts with the current context. Access remains blocked."); return; }
        // Storing accessDeadline makes Live and Current fail once that time passes.
        restored = r; accessDeadline = deadline; phase = "ReadOnlyRestored";
        Message = $"Read-only access restored until {deadline:yyyy-MM-dd HH:mm} UTC. The original request and license are unchanged. No old token was returned.";
    }

    public Task RecoverAsync()
    {
        if (!CanRecover) { Refresh(); return Task.CompletedTask; }
        return Run(async ct =>
        {
            // recoveryAttempted is set first, so RecoverAsync runs at most once; later status
            // comes only from CheckAsync.
            recoveryAttempted = true; phase = "Restoring";
            var r = await client.RecoverPendingAsync(a!, verifyOperation!, challenge!, ct);
            // A result that arrives after the context changed is dropped instead of applied.
            if (Current()) Apply(r);
        });
    }

    public Task CheckAsync()
    {
        if (!CanCheck) { Refresh(); return Task.CompletedTask; }
        return Run(async ct => { var r = await client.ReadRecoveryStatusAsync(a!, ct); if (Current()) Apply(r); });
    }

    public Task ReadOriginalAsync()
    {
        if (!CanReadOriginal) { Refresh(); return Task.CompletedTask; }
        return Run(async ct =>
        {
            // HistoryText changes only if the context is still current after the read.
            var history = await client.ReadRecoveredHistoryAsync(a!, "bootstrap", original!, null, ct);
            if (!Current()) return;
            HistoryText = history.State == "Confirmed"
                ? $"Original setup record confirmed. Reference: {history.ReceiptRef}. Read-only historical version: {history.Version}."
                : "The original setup record is not confirmed. No request was repeated or changed.";
        });
    }

    public Task ContinueAsync(bool explicitlyConfirmed)
    {
        if (!CanContinue || !explicitlyConfirmed) { Refresh(); return Task.CompletedTask; }
        return Run(async ct =>
        {
            continuationAttempted = true; phase = "Continuing";
            // The pairing reference is captured before the awaits and compared again afterwards,
            // so a handoff that changed meanwhile is refused.
            var expectedPairing = handoff!.PairingRef;
            // An invalid pairing reference or a stale context blocks the controller before any
            // server call.
            if (!ConfirmedComputerTrial.Reference(expectedPairing) || !Current()) { blocked = true; return; }
            var b = await client.ContinueRecoveredAsync(a!, ct);
            if (b is null || !Current()) { blocked = true; Unknown("Continuation is unconfirmed. Keep the original request. No activation or replacement trial was submitted."); return; }
            var observed = await client.ReadVerifiedSessionAsync(b, expectedPairing, ct);
            // The handoff must accept the confirmed access for the continued session; any failure
            // blocks and reports an unknown outcome.
            if (!Current() || handoff.PairingRef != expectedPairing || observed?.State != "Confirmed" || observed.Access is not { } access || !handoff.TryAccept(b, access))
            { blocked = true; Unknown("The original trial context could not be handed over. No activation was submitted; keep the original reference."); return; }
            // Success also blocks, so after handing over every Can property is false and this
            // controller takes no further steps.
            blocked = true;
            phase = "ContinuationReady";
            Message = "The restricted session is ready. Continue through the existing trial workflow using its original reference and period. No trial was started or extended by recovery.";
        });
    }

    public void Dispose()
    {
        if (closed) return;
        // closed is set first, so Notify and Run's error handling stay silent; the session values
        // are cleared and pending work is cancelled through the lifetime token.
        closed = true; restored = null; a = null; challenge = null; verifyOperation = null;
        try { lifetime.Cancel(); } catch (AggregateException) { }
        // The client passed to the constructor is disposed here too, so its lifetime ends with the
        // controller's.
        client.Dispose();
    }
}
