/*
 * Creates trial controllers from a caller-supplied trusted session, or, in persistent mode, from
 * original trial references restored from a reference store through a recovery context source. In
 * persistent mode no replacement request is made: stored references are read back, and when
 * identity and pairing references are present the enrollment client is wrapped in a read-only
 * recovered client. FindOriginalAsync asks the recovery service for the original trial. It pins
 * the confirmed request and markers per scope, identity and computer hash, saves them, and
 * rechecks the context under recoveryGate after the await and after the save. Dispose sets closed
 * under the same gate, cancels in-flight recovery and disposes every controller still held.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cytetec.Licensing;

#pragma warning disable CS1591

namespace Cytetec.Monitor.Services
{
    /// <summary>
    /// Recovery context from the context source. Credential is a delegate, so the secret is fetched
    /// only when needed. PairedOriginal is what RetainPairedOriginal saves. If IdentityRef or
    /// RecoveryPairingRef is set, CreateController requires both to be valid references and
    /// switches to the recovered read-only client.
    /// </summary>
    public sealed record MonitorTrialPersistentContext(
        string ScopeRef,
        string ComputerHash,
        Func<string> Credential,
        ComputerTrialRequest? PairedOriginal = null)
    {
        public string? IdentityRef { get; init; }
        public string? RecoveryPairingRef { get; init; }
    }

    /// <summary>
    /// Owns the controllers it creates and disposes them with itself. Persistent mode is marked by
    /// a non-null recoverySource and references; otherwise sessions come from trustedSession.
    /// </summary>
    public sealed class MonitorTrialStartup : IDisposable, IAsyncDisposable
    {
        private readonly MonitorLicenseService licenses;
        private readonly Uri? origin;
        /// <summary>
        /// In persistent mode this is the placeholder () =&gt; null and is never invoked, because
        /// CreateController calls RestoreOriginal instead.
        /// </summary>
        private readonly Func<MonitorTrialSession?>? trustedSession;
        private readonly Func<Uri, MonitorLicenseService, string, IComputerTrialEnrollmentClient> factory;
        private readonly Func<MonitorTrialPersistentContext?>? recoverySource;
        private readonly MonitorTrialReferenceStore? references;
        /// <summary>
        /// Set only inside recoveryGate in Dispose, so a recovery holding the gate sees a
        /// consistent value.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Null until a read happens; RestoreOriginal clears it first, so a stale state from an
        /// earlier attempt is not reported.
        /// </summary>
        public TrialReferenceState? ReferenceState { get; private set; }
        public static MonitorTrialStartup CreatePersistent(
            MonitorLicenseService licenses,
            Uri origin,
            Func<MonitorTrialPersistentContext?> contextSource,
            MonitorTrialReferenceStore? references = null)
            => new(licenses, origin, contextSource, references ?? MonitorTrialReferenceStore.ForCurrentUser(),
                static (uri, service, hash) => new MonitorComputerTrialClient(uri, service, hash));

        /// <summary>
        /// Chains with a non-null session placeholder so the constructor's origin/session pairing
        /// check passes when origin is given; a null origin would fail that check.
        /// </summary>
        internal MonitorTrialStartup(MonitorLicenseService licenses, Uri? origin,
            Func<MonitorTrialPersistentContext?> contextSource, MonitorTrialReferenceStore? references,
            Func<Uri, MonitorLicenseService, string, IComputerTrialEnrollmentClient> factory)
            : this(licenses, origin, () => null, factory)
        {
            recoverySource = contextSource ?? throw new ArgumentNullException(nameof(contextSource));
            this.references = references ?? throw new ArgumentNullException(nameof(references));
        }

        /// <summary>
        /// origin and trustedSession must be supplied together or both omitted; with both omitted
        /// CreateController always returns null.
        /// </summary>
        public MonitorTrialStartup(MonitorLicenseService licenses,
            Uri? origin = null, Func<MonitorTrialSession?>? trustedSession = null)
            : this(licenses, origin, trustedSession,
                static (uri, service, hash) => new MonitorComputerTrialClient(uri, service, hash))
        {
        }

        private readonly System.Collections.Generic.List<ComputerTrialController> controllers = new();
        private readonly System.Collections.Generic.List<ComputerTrialRecoveryController> recoveryControllers = new();
        private readonly CancellationTokenSource recoveryLifetime = new();
        private readonly object recoveryGate = new();
        /// <summary>
        /// The first confirmed recovery for a key fixes its request and markers for this instance's
        /// lifetime; later reads or recoveries that disagree are refused rather than overwriting
        /// the pin.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string,
            (ComputerTrialRequest Request, ConfirmedComputerTrial Markers)> recoveredPins = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the last status text written by any step; it is not cleared between calls.
        /// </summary>
        public string RecoveryMessage { get; private set; } = "";

        internal MonitorTrialStartup(
            MonitorLicenseService licenses,
            Uri? origin,
            Func<MonitorTrialSession?>? trustedSession,
            Func<Uri, MonitorLicenseService, string, IComputerTrialEnrollmentClient> factory)
        {
            this.licenses = licenses ?? throw new ArgumentNullException(nameof(licenses));
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            // Example: an origin with a null session gives true != false, so the constructor
            // throws.
            if ((origin is null) != (trustedSession is null))
                throw new ArgumentException("TRIAL_DEPENDENCIES_MUST_BE_EXPLICIT");
            if (origin is not null) MonitorComputerTrialClient.ValidateOrigin(origin);
            this.origin = origin;
            this.trustedSession = trustedSession;
        }

        public ComputerTrialController? CreateController()
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (origin is null) return null;
            MonitorTrialPersistentContext? snapshot = null;
            // A null session, from either source, makes the method return null and creates no
            // client.
            var session = recoverySource is null ? trustedSession!.Invoke() : RestoreOriginal(out snapshot);
            if (session is null) return null;
            if (session.Credential is null ||
                !ConfirmedComputerTrial.Reference(session.Original.RequestRef) ||
                !ConfirmedComputerTrial.Reference(session.Original.SessionRef))
                throw new ArgumentException("ORIGINAL_PAIRED_TRIAL_REQUIRED");
            var client = factory(origin, licenses, session.ComputerHash);
            try
            {
                ComputerTrialController controller;
                // Presence of either recovery reference selects the recovered path, and then both
                // must pass the reference check; one valid and one missing ends in the null return
                // below.
                if (snapshot?.IdentityRef is not null || snapshot?.RecoveryPairingRef is not null)
                {
                    if (!ConfirmedComputerTrial.Reference(snapshot!.IdentityRef) ||
                        !ConfirmedComputerTrial.Reference(snapshot.RecoveryPairingRef))
                    {
                        // The client was already created by the factory, so it is disposed here
                        // before the early return.
                        client.Dispose();
                        RecoveryMessage = "A fresh authenticated recovery context is required; no fallback query was sent.";
                        return null;
                    }
                    if (client is not IComputerTrialRecoveryClient recoveryClient)
                        throw new InvalidOperationException("TRIAL_RECOVERY_CLIENT_REQUIRED");
                    var bound = snapshot;
                    // On a miss the tuple is default, with a null Request, so the conflict check
                    // below is skipped and the unset Markers are passed on.
                    recoveredPins.TryGetValue(PinKey(bound), out var pinned);
                    if (pinned.Request is not null && pinned.Request != session.Original)
                    {
                        client.Dispose();
                        ReferenceState = TrialReferenceState.Conflict;
                        RecoveryMessage = "Original references conflict with the recovered trial. No replacement was made.";
                        return null;
                    }
                    // Matches(bound) ties every later read and claim to this exact scope,
                    // identity, hash and pairing reference; the proof delegate re-reads the
                    // current pairing reference each time.
                    client = new RecoveredReadClient(client, recoveryClient, () => Matches(bound),
                        () => CurrentRecovery()?.RecoveryPairingRef, session.Original, pinned.Markers);
                }
                controller = new ComputerTrialController(client, session.Original, session.Credential);
                controllers.Add(controller);
                return controller;
            }
            catch { client.Dispose(); throw; }
        }

        /// <summary>
        /// Returns the context only when it has a valid scope reference, a credential, and a hash
        /// of exactly 64 uppercase hex characters; a lowercase hash, for example, fails. Any
        /// exception from the source also gives null, and each failure sets RecoveryMessage.
        /// </summary>
        private MonitorTrialPersistentContext? CurrentRecovery()
        {
            try
            {
                var snapshot = recoverySource?.Invoke();
                if (snapshot is not null && ConfirmedComputerTrial.Reference(snapshot.ScopeRef) &&
                    snapshot.Credential is not null && snapshot.ComputerHash is { Length: 64 } &&
                    snapshot.ComputerHash.All(c => char.IsAsciiHexDigitUpper(c)))
                    return snapshot;
                RecoveryMessage = "Sign in and provide the trusted paired-computer context. No replacement request was created.";
                return null;
            }
            catch
            {
                RecoveryMessage = "The authenticated recovery context is unavailable. Original references were not replaced.";
                return null;
            }
        }

        /// <summary>
        /// Saves the context's PairedOriginal under origin and scope, and reports Saved or Found as
        /// success; any other state gets the refusal message.
        /// </summary>
        public TrialReferenceState RetainPairedOriginal()
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (origin is null || references is null)
                throw new InvalidOperationException("PERSISTENT_TRIAL_REGISTRATION_REQUIRED");
            var snapshot = CurrentRecovery();
            // Without a paired original the store is not touched and the result is Blocked.
            var read = snapshot?.PairedOriginal is null
                ? new TrialReferenceRead(TrialReferenceState.Blocked, null)
                : references.SavePairedOriginal(origin, snapshot.ScopeRef, snapshot.PairedOriginal);
            ReferenceState = read.State;
            RecoveryMessage = read.State is TrialReferenceState.Saved or TrialReferenceState.Found
                ? "Original trial references retained. Query the original result only."
                : "Original trial references could not be retained or conflict with an existing record. No replacement request was created.";
            return read.State;
        }

        /// <summary>
        /// Rebuilds a session only when the store reports Found with an original; every other state
        /// leaves ReferenceState set and returns null.
        /// </summary>
        private MonitorTrialSession? RestoreOriginal(out MonitorTrialPersistentContext? snapshot)
        {
            ReferenceState = null;
            var current = CurrentRecovery();
            snapshot = current;
            if (current is null) return null;
            var read = references!.Read(origin!, current.ScopeRef);
            ReferenceState = read.State;
            if (read.State != TrialReferenceState.Found || read.Original is null)
            {
                RecoveryMessage = "Original trial references are missing or require review. Recovery will not create or replace a request.";
                return null;
            }
            RecoveryMessage = "Original trial references restored for historical query only. Current eligibility is not restored.";
            // The credential is resolved on each call: if the scope or computer hash has changed
            // since restore, it throws instead of handing a new context's credential to the old
            // session.
            return new MonitorTrialSession(read.Original, current.ComputerHash, () =>
            {
                var latest = CurrentRecovery();
                if (latest is null || latest.ScopeRef != current.ScopeRef ||
                    latest.ComputerHash != current.ComputerHash)
                    throw new InvalidOperationException("ORIGINAL_RECOVERY_CONTEXT_CHANGED");
                return latest.Credential!();
            });
        }

        /// <summary>
        /// The newline joins the three parts into one key; a null IdentityRef adds an empty
        /// segment.
        /// </summary>
        private static string PinKey(MonitorTrialPersistentContext c)
            => c.ScopeRef + "\n" + c.IdentityRef + "\n" + c.ComputerHash;

        /// <summary>
        /// Re-reads the context and requires the instance to be open with all four references
        /// unchanged; a failed read counts as a mismatch.
        /// </summary>
        private bool Matches(MonitorTrialPersistentContext before)
        {
            var latest = CurrentRecovery();
            return !closed && latest is not null && latest.ScopeRef == before.ScopeRef &&
                latest.IdentityRef == before.IdentityRef && latest.ComputerHash == before.ComputerHash &&
                latest.RecoveryPairingRef == before.RecoveryPairingRef;
        }

        public ComputerTrialRecoveryController? CreateRecoveryController()
        {
            ObjectDisposedException.ThrowIf(closed, this);
            if (origin is null || references is null || recoverySource is null) return null;
            // The controller runs FindOriginalAsync on this instance, so closing the instance
            // makes that method fail.
            var controller = new ComputerTrialRecoveryController(FindOriginalAsync);
            recoveryControllers.Add(controller);
            return controller;
        }

        /// <summary>
        /// Every failure returns a coded result rather than throwing. The steps run in order:
        /// dispose live controllers, validate the context, refuse a Blocked store, query, then
        /// recheck, pin and save under the gate.
        /// </summary>
        internal async Task<MonitorTrialRecoveryResult> FindOriginalAsync(CancellationToken ct)
        {
            if (closed || origin is null || references is null || recoverySource is null)
                return Failed("TRIAL_RECOVERY_NOT_CONNECTED");
            // Controllers are disposed but stay in the list; Dispose disposes them again later.
            lock (recoveryGate)
                foreach (var controller in controllers) controller.Dispose();
            var before = CurrentRecovery();
            if (before is null || !ConfirmedComputerTrial.Reference(before.IdentityRef) ||
                !ConfirmedComputerTrial.Reference(before.RecoveryPairingRef))
                return Failed("TRIAL_RECOVERY_CONTEXT_REQUIRED");
            if (references.Read(origin, before.ScopeRef).State == TrialReferenceState.Blocked)
                return Failed("TRIAL_REFERENCE_REVIEW_REQUIRED");
            // Any exception here, including cancellation from the caller or from Dispose, becomes
            // TRIAL_RECOVERY_UNCONFIRMED.
            try
            {
                // Cancelled by either the caller's token or Dispose through recoveryLifetime.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, recoveryLifetime.Token);
                using var client = factory(origin, licenses, before.ComputerHash);
                if (client is not IComputerTrialRecoveryClient recoveryClient)
                    return Failed("TRIAL_RECOVERY_CLIENT_REQUIRED");
                var observed = await recoveryClient.FindOriginalAsync(
                    before.Credential!(), before.RecoveryPairingRef!, linked.Token);
                // The context may have changed during the await, so it is checked again under the
                // gate before anything is pinned or saved.
                lock (recoveryGate)
                {
                    if (closed || linked.IsCancellationRequested || !Matches(before))
                        return Failed("TRIAL_RECOVERY_CONTEXT_CHANGED");
                    if (observed.State != ComputerTrialClientState.Confirmed || observed.Original is null ||
                        observed.Expectation is null) return Failed("TRIAL_RECOVERY_UNCONFIRMED");
                    var pin = PinKey(before);
                    // A pin already present must match both the request and the markers; otherwise
                    // the recovery is refused as a period conflict.
                    if (recoveredPins.TryGetValue(pin, out var pinned) &&
                        (pinned.Request != observed.Original || pinned.Markers != observed.Expectation))
                        return Failed("TRIAL_RECOVERY_PERIOD_CONFLICT");
                    var current = references.Read(origin, before.ScopeRef);
                    if (current.State == TrialReferenceState.Blocked ||
                        (current.State == TrialReferenceState.Found && current.Original != observed.Original))
                        return Failed("TRIAL_REFERENCE_CONFLICT_OR_UNCONFIRMED");
                    // The pin is stored before the save, so it stays even when the save below then
                    // fails.
                    recoveredPins[pin] = (observed.Original, observed.Expectation);
                    // The guard delegate lets the store check that the context is still current
                    // while it saves.
                    var read = references.SavePairedOriginal(origin, before.ScopeRef, observed.Original,
                        () => !closed && !linked.IsCancellationRequested && Matches(before));
                    ReferenceState = read.State;
                    // Checked again after the save, because Matches re-reads the context source.
                    if (closed || linked.IsCancellationRequested || !Matches(before))
                        return Failed("TRIAL_RECOVERY_CONTEXT_CHANGED");
                    if (read.State is not (TrialReferenceState.Saved or TrialReferenceState.Found))
                        return Failed("TRIAL_REFERENCE_CONFLICT_OR_UNCONFIRMED");
                    RecoveryMessage = "Original trial references recovered. The original period has not changed.";
                    // CurrentContext lets the caller later test whether this result still matches
                    // the live context.
                    return new MonitorTrialRecoveryResult("ORIGINAL_TRIAL_RETAINED", true,
                        observed.Original, observed.Expectation) { CurrentContext = () => Matches(before) };
                }
            }
            catch { return Failed("TRIAL_RECOVERY_UNCONFIRMED"); }
        }

        /// <summary>
        /// The lists are copied first because Dispose clears them; each copied controller is then
        /// disposed asynchronously as well.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            var owned = controllers.ToArray();
            var recovering = recoveryControllers.ToArray();
            Dispose();
            foreach (var controller in owned) await controller.DisposeAsync();
            foreach (var controller in recovering) await controller.DisposeAsync();
        }

        /// <summary>
        /// Returns at once on repeat calls; the closed flag is set under recoveryGate so it cannot
        /// change during a recovery's locked checks.
        /// </summary>
        public void Dispose()
        {
            lock (recoveryGate)
            {
                if (closed) return;
                closed = true;
            }
            // Cancel can throw an AggregateException from registered callbacks; it is ignored so
            // that controller disposal still runs.
            try { recoveryLifetime.Cancel(); } catch (AggregateException) { }
            foreach (var controller in controllers) controller.Dispose();
            controllers.Clear();
            foreach (var controller in recoveryControllers) controller.Dispose();
            recoveryControllers.Clear();
        }

        internal static MonitorTrialRecoveryResult Failed(string code)
            => new(code, false, null, null);

        /// <summary>
        /// Read-only enrollment client for recovered trials. Confirmation is always refused, reads
        /// go through the recovery service with the current pairing proof, and a claim is allowed
        /// only after a confirmed read with the same proof and markers.
        /// </summary>
        private sealed class RecoveredReadClient(
            IComputerTrialEnrollmentClient client,
            IComputerTrialRecoveryClient recovery,
            Func<bool> current,
            Func<string?> proof,
            ComputerTrialRequest original,
            ConfirmedComputerTrial pinned) : IComputerTrialEnrollmentClient
        {
            private ConfirmedComputerTrial? observed;
            private string? observedProof;
            /// <summary>
            /// Always returns Invalid without calling the wrapped client, so a recovered trial
            /// cannot be confirmed again.
            /// </summary>
            public Task<ComputerTrialObservation> ConfirmAsync(string bearer, ComputerTrialRequest request,
                bool consent, CancellationToken ct = default)
                => Task.FromResult(new ComputerTrialObservation(ComputerTrialClientState.Invalid,
                    "RECOVERY_IS_HISTORY_ONLY", null));
            public async Task<ComputerTrialObservation> ReadOriginalAsync(string bearer,
                ComputerTrialRequest request, CancellationToken ct = default)
            {
                // Cleared first so that a failed or changed read leaves nothing that a later
                // ClaimAsync could use.
                observed = null; observedProof = null;
                // Only the request this wrapper was built for is read; any other request is
                // reported as a changed context.
                if (!current() || request != original)
                    return new(ComputerTrialClientState.Unknown, "TRIAL_RECOVERY_CONTEXT_CHANGED", null);
                var expectedProof = proof();
                if (!ConfirmedComputerTrial.Reference(expectedProof))
                    return new(ComputerTrialClientState.Unknown, "TRIAL_RECOVERY_CONTEXT_REQUIRED", null);
                var result = await recovery.ReadRecoveredOriginalAsync(bearer, expectedProof, original, pinned, ct);
                // The proof is compared again after the await, so a pairing reference that changed
                // mid-read is not recorded.
                if (!current() || proof() != expectedProof)
                    return new(ComputerTrialClientState.Unknown, "TRIAL_RECOVERY_CONTEXT_CHANGED", null);
                if (result.State == ComputerTrialClientState.Confirmed)
                {
                    observed = result.Expectation;
                    observedProof = expectedProof;
                }
                return result;
            }
            public async Task<ComputerTrialImportResult> ClaimAsync(string bearer,
                ConfirmedComputerTrial expected, CancellationToken ct = default)
            {
                // A claim needs the live context, the proof from the last confirmed read and
                // identical markers; it also needs the wrapped client to be a
                // MonitorComputerTrialClient.
                if (!(current() && proof() == observedProof && observed == expected) ||
                    client is not MonitorComputerTrialClient monitor)
                    return new("TRIAL_RECOVERY_FRESH_READ_REQUIRED", false);
                // The same check is passed as a delegate, so the claim can be re-checked while it
                // runs.
                var result = await monitor.ClaimUnderContextAsync(
                    bearer, expected, () => current() && proof() == observedProof && observed == expected, ct);
                // A failed import drops the recorded read, so a fresh ReadOriginalAsync is needed
                // before trying again.
                if (!result.Imported) { observed = null; observedProof = null; }
                return result;
            }
            public void Dispose() { observed = null; client.Dispose(); }
        }
    }
}
#pragma warning restore CS1591
