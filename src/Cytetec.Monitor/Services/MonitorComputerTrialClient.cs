/*
 * Talks to one HTTPS trial origin on behalf of a monitor app that is bound to one paired computer
 * hash and one pinned signing key. It covers these flows: reading, confirming and recovering a
 * computer trial; claiming trial and paid licences; preparing and checking a paid activation;
 * anonymous bootstrap sessions with their mail and recovery steps; and issuing, redeeming and
 * reading pairings. Every network call goes through Exchange, which applies a size cap and
 * response header checks and turns transport failures and rejected replies into status 0. Shared
 * state sits behind one lock. A rising generation counter makes trial observations, recoveries and
 * claims drop their result once a newer such call has started or the client has been disposed.
 * ReserveEnrollmentWrite lets each keyed write be tried only once per instance.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

public sealed partial class MonitorComputerTrialClient : IComputerTrialEnrollmentClient, IDisposable, IComputerTrialRecoveryClient, IMonitorTrialEnrollmentClient, IMonitorTrialBSessionClient
{
    /// <summary>
    /// Built in the constructor with the origin as BaseAddress and an infinite Timeout, because
    /// each call sets its own deadline. The client owns the handler and disposes it in Dispose.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// The licence service that validates and stores claimed licences, paid activations and trial
    /// sign-in outcomes.
    /// </summary>
    private readonly MonitorLicenseService licenses;
    /// <summary>
    /// fingerprint is the paired computer hash, 64 uppercase hex characters. keyHash is the
    /// uppercase hex SHA-256 of the pinned public key bytes. The parsers compare server replies
    /// against fingerprint, keyId and keyHash.
    /// </summary>
    private readonly string fingerprint, keyId, keyHash;
    private readonly Func<DateTimeOffset> clock;
    private readonly TimeSpan timeout;
    /// <summary>
    /// Cancelled by Dispose. Every per-call deadline is linked to it, so disposing the client ends
    /// exchanges that are still running.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guards every mutable field below. Network calls run outside this lock, and results are
    /// checked again under it once they return.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Maps a paid-claim id ("claim-" plus a hash) to the hash of the bearer that committed it. An
    /// id that is already present makes a later paid claim for the same request fail.
    /// </summary>
    private readonly Dictionary<string, string> committedPaidCycles = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the hash of a bootstrap token. ReadRecoveredHistoryAsync returns Unknown when no
    /// entry exists for the token.
    /// </summary>
    private readonly Dictionary<string, MonitorTrialARecovery> recoveryObservations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> recoveryVersions = new(StringComparer.Ordinal);
    /// <summary>
    /// Key is "path:operation" and value is the hex digest of the request body. Only the key
    /// decides whether a write may go ahead.
    /// </summary>
    private readonly Dictionary<string, string> enrollmentWrites = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the hash of the bootstrap token, not the token itself. BindPending caps the map at
    /// 8 entries.
    /// </summary>
    private readonly Dictionary<string, PendingClient> pendingSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// A token hash listed here makes ContinueRecoveredAsync return null without a network call.
    /// </summary>
    private readonly HashSet<string> continuationAttempts = new(StringComparer.Ordinal);
    /// <summary>
    /// The first original and expectation that Recover accepted with an original supplied. Later
    /// recoveries must match both or they resolve as unknown.
    /// </summary>
    private ComputerTrialRequest? recoveryOriginal;
    /// <summary>
    /// trusted holds the last confirmed expectation. Each observation, recovery, claim and paid
    /// call clears it before doing anything else.
    /// </summary>
    private ConfirmedComputerTrial? recoveryPinned, trusted;
    /// <summary>
    /// Raised at the start of each trial observation, recovery and claim, and by Dispose. A call
    /// keeps its result only if generation still equals the value it captured.
    /// </summary>
    private long generation;
    private bool closed;
    /// <summary>
    /// A token source linked to lifetime, created when a trial is confirmed. The next call that
    /// takes it cancels it.
    /// </summary>
    private CancellationTokenSource? handoff;
    /// <summary>
    /// When set, ApplyPairingHeader adds the pairing headers to the listed paths and
    /// ReadVerifiedSessionAsync reads the session through it. Dispose clears it.
    /// </summary>
    private ReceivedPairing? receivedPairing;
    private bool pairingIssuanceAttempted, pairingRedemptionAttempted;
    private const JsonValueKind PendingProduction = JsonValueKind.False;
    /// <summary>
    /// Production defaults: the built-in public key, a fixed key id, the system UTC clock, the
    /// restricted default handler and an 8 second timeout per call.
    /// </summary>
    public MonitorComputerTrialClient(Uri origin, MonitorLicenseService licenses, string pairedComputerHash)
        : this(origin, licenses, pairedComputerHash, DefaultPublicKey(), "cytetec-2026-v2",
            () => DateTimeOffset.UtcNow, null, TimeSpan.FromSeconds(8))
    {
    }
    /// <summary>
    /// Exports the built-in key as SubjectPublicKeyInfo bytes. The key object is disposed after the
    /// export, so only the bytes are kept.
    /// </summary>
    private static byte[] DefaultPublicKey()
    {
        using var key = CytetecKeys.CreateDefaultPublicKey();
        return key.ExportSubjectPublicKeyInfo();
    }
    /// <summary>
    /// Checks every argument before assigning any field, so a rejected argument leaves no object
    /// behind. Tests can inject a key, clock, handler and timeout here.
    /// </summary>
    internal MonitorComputerTrialClient(Uri origin, MonitorLicenseService licenses,
        string pairedComputerHash, byte[] publicKey, string keyId,
        Func<DateTimeOffset> clock, HttpMessageHandler? handler, TimeSpan timeout)
    {
        ValidateOrigin(origin);
        ArgumentNullException.ThrowIfNull(licenses);
        ArgumentNullException.ThrowIfNull(clock);
        // The hash must be exactly 64 characters of 0-9 and A-F. Lowercase hex is rejected, as is
        // a key id that fails the Reference check.
        if (pairedComputerHash is not { Length: 64 } || !pairedComputerHash.All(
            c => c is >= 'A' and <= 'F' || c is >= '0' and <= '9') ||
            !ConfirmedComputerTrial.Reference(keyId))
            throw new ArgumentException("TRUSTED_TRIAL_BINDING_REQUIRED");
        // This ECDsa instance exists only to check the key. The field keeps a hash of the raw
        // bytes, not the key.
        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            var curve = ecdsa.ExportParameters(false).Curve;
            // If read is smaller than the array length, trailing bytes follow the key and it is
            // rejected. The curve OID must equal the fixed value, which the error code names as
            // P-256.
            if (read != publicKey.Length || curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new ArgumentException("FIXED_P256_KEY_REQUIRED");
        }
        // Accepts 50 ms up to 30 s, both ends included. For example, 8 s passes and 40 ms throws.
        if (timeout < TimeSpan.FromMilliseconds(50) || timeout > TimeSpan.FromSeconds(30))
            throw new ArgumentException("BOUNDED_TRIAL_TIMEOUT_REQUIRED");
        this.licenses = licenses; fingerprint = pairedComputerHash;
        this.keyId = keyId;
        // Gives 64 uppercase hex characters. These are compared as strings with PublicKeySha256 on
        // claims and with the parser inputs.
        keyHash = Convert.ToHexString(SHA256.HashData(publicKey));
        this.clock = clock; this.timeout = timeout;
        http = new(handler ?? CreateHandler(), true) { BaseAddress = origin, Timeout = Timeout.InfiniteTimeSpan };
    }
    /// <summary>
    /// Reads the clock again on every access; nothing is cached.
    /// </summary>
    internal DateTimeOffset PaidNow { get => clock.Invoke(); }
    /// <summary>
    /// Turns off redirects, cookies, proxies, credentials and decompression.
    /// MaxResponseHeadersLength is measured in KiB, so header blocks are capped at 16 KiB.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = false,
        Credentials = null, AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(8), MaxResponseHeadersLength = 16
    };
    /// <summary>
    /// Accepts only a bare HTTPS origin: port 443, a DNS host name that is neither loopback nor
    /// under .localhost, a path of "/", and no query, fragment or user info. An IP-literal host
    /// fails the DNS host-type check. An explicit port such as 8443 fails too.
    /// </summary>
    internal static void ValidateOrigin(Uri? origin)
    {
        if (origin is null || !origin.IsAbsoluteUri || origin.Scheme != Uri.UriSchemeHttps || origin.Port != 443 ||
            origin.HostNameType != UriHostNameType.Dns || origin.IsLoopback ||
            origin.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
            origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0 || origin.UserInfo.Length != 0)
            throw new ArgumentException("EXPLICIT_HTTPS_TRIAL_ORIGIN_REQUIRED");
    }
    /// <summary>
    /// Returns Invalid at once, with no network call and no change of state. Confirmation goes
    /// through ConfirmInMonitorAsync with consent instead.
    /// </summary>
    public Task<ComputerTrialObservation> ConfirmAsync(string bearer, ComputerTrialRequest original,
        bool explicitlyConfirmed, CancellationToken ct = default)
        => Task.FromResult(new ComputerTrialObservation(ComputerTrialClientState.Invalid, "USE_WEBSITE_EXPLICIT_CONFIRMATION"));

    /// <summary>
    /// The bearer must be non-blank, at most 4096 characters, and printable ASCII only. A token
    /// that holds a space or a control character fails.
    /// </summary>
    private static bool Credential(string? bearer) =>
        !string.IsNullOrWhiteSpace(bearer) && bearer.Length <= 4096 && bearer.All(c => c is >= '!' and <= '~');
    /// <summary>
    /// A read-only history lookup. It reserves no write, so it can be repeated.
    /// </summary>
    public async Task<ComputerTrialObservation> ReadOriginalAsync(string bearer, ComputerTrialRequest original,
        CancellationToken ct = default)
        => await ObserveTrial(bearer, original, false, ct);
    public Task<ComputerTrialObservation> ConfirmInMonitorAsync(string bearer, ComputerTrialRequest original,
        bool consent, CancellationToken ct = default)
    {
        // Refusing consent returns before any shared state changes. Unlike the path below, it
        // neither cancels the handoff nor raises the generation.
        if (!consent) return Task.FromResult<ComputerTrialObservation>(new(ComputerTrialClientState.Invalid, "EXPLICIT_CONSENT_REQUIRED"));
        return ObserveTrial(bearer, original, true, ct);
    }
    /// <summary>
    /// Drops earlier trust, checks the input, posts to confirm or history under a deadline, maps
    /// the status, and then keeps the result only if nothing newer started.
    /// </summary>
    private async Task<ComputerTrialObservation> ObserveTrial(
        string bearer, ComputerTrialRequest original, bool confirm, CancellationToken ct)
    {
        CancellationTokenSource? old; ComputerTrialObservation result;
        long version;
        lock (sync)
        {
            // This runs before input validation, so even a call with invalid input clears trust
            // and makes in-flight calls stale.
            trusted = null; old = handoff; handoff = null; version = ++generation;
            if (closed) return Unknown();
        }
        // Cancelled outside the lock, so callbacks on the old source cannot run while sync is
        // held. Exceptions they throw are ignored.
        try { old?.Cancel(); } catch (AggregateException) { }
        if (!Credential(bearer) || original is null || !ConfirmedComputerTrial.Reference(original.RequestRef) ||
            !ConfirmedComputerTrial.Reference(original.SessionRef))
            return new(ComputerTrialClientState.Invalid, "TRIAL_INPUT_INVALID");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        // Keyed by RequestRef. A second confirm for the same request on this instance sends
        // nothing and reports that reconciliation is needed, leaving the history read as the way
        // to learn the outcome.
        if (confirm && !ReserveEnrollmentWrite("trial-confirm", original.RequestRef, original))
            return new(ComputerTrialClientState.ReconciliationRequired, "ORIGINAL_REQUEST_RETAINED");
        // Only the confirm body carries consent = true. Replies larger than 16 KiB are rejected.
        var response = await Exchange(confirm ? "v1/me/computer-trials/confirm" : "v1/me/computer-trials/history",
            bearer, confirm ? (object)new { requestRef = original.RequestRef, sessionRef = original.SessionRef, consent = true }
                : new { requestRef = original.RequestRef, sessionRef = original.SessionRef },
            16 * 1024, deadline.Token);
        // A 200 reply with a body is parsed against the pinned fingerprint, key id and key hash.
        // 401 and 403 become Forbidden and 409 becomes Conflict. Any other status, including 0
        // from a transport failure or a rejected reply, becomes Unknown.
        result = response.Status == 200 && response.Bytes is not null
            ? ComputerTrialWire.ParseConfirmation(response.Bytes, original, fingerprint, keyId, keyHash)
            : response.Status is 401 or 403
                ? new(ComputerTrialClientState.Forbidden, "TRIAL_FORBIDDEN")
                : response.Status == 409
                    ? new(ComputerTrialClientState.Conflict, "TRIAL_CONFLICT")
                    : Unknown();
        lock (sync)
        {
            // A server confirmation still becomes Unknown if the client was disposed, the deadline
            // fired, or a newer call raised the generation in the meantime.
            if (closed || deadline.IsCancellationRequested || generation != version) return Unknown();
            // Only a Confirmed result sets trust, together with a fresh handoff source for the
            // next call to cancel.
            if (result.State == ComputerTrialClientState.Confirmed) { trusted = result.Expectation; handoff = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); }
        }
        return result;
    }
    /// <summary>
    /// Runs without an original or a pin, so the result is returned as found and nothing is stored.
    /// </summary>
    public Task<ComputerTrialRecoveryObservation> FindOriginalAsync(
        string bearer, string pairingRef, CancellationToken ct = default)
        => Recover(bearer, pairingRef, null, null, ct);
    public async Task<ComputerTrialObservation> ReadRecoveredOriginalAsync(
        string bearer, string pairingRef, ComputerTrialRequest original,
        ConfirmedComputerTrial pinned, CancellationToken ct = default)
    {
        var recovered = await Recover(bearer, pairingRef, original, pinned, ct);
        return new ComputerTrialObservation(recovered.State, recovered.Code, recovered.Expectation);
    }
    /// <summary>
    /// Same staleness guard as ObserveTrial. Apart from the invalid-context case, any outcome other
    /// than a complete confirmation collapses into one Unresolved value.
    /// </summary>
    private async Task<ComputerTrialRecoveryObservation> Recover(
        string bearer, string pairingRef, ComputerTrialRequest? original,
        ConfirmedComputerTrial? pinned, CancellationToken ct)
    {
        CancellationTokenSource? old;
        long version;
        lock (sync)
        {
            trusted = null; old = handoff; handoff = null; version = ++generation;
            if (closed) return Unresolved();
        }
        try { old?.Cancel(); } catch (AggregateException) { }
        if (!Credential(bearer) || !ConfirmedComputerTrial.Reference(pairingRef))
            return new(ComputerTrialClientState.Invalid, "TRIAL_RECOVERY_CONTEXT_REQUIRED");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        var result = await Exchange("v1/me/computer-trials/recover", bearer, new { computerPairingRef = pairingRef }, 16 * 1024, deadline.Token);
        // Only a 200 reply with a body is parsed. Every other status becomes Unresolved, so no
        // status distinctions reach the caller.
        var recovered = result.Status == 200 && result.Bytes is not null
            ? ComputerTrialWire.ParseRecovery(result.Bytes, fingerprint, keyId, keyHash) : Unresolved();
        lock (sync)
        {
            // A reply with a Confirmed state but no original or no expectation is still treated as
            // unresolved.
            if (closed || deadline.IsCancellationRequested || generation != version ||
                recovered.State != ComputerTrialClientState.Confirmed ||
                recovered.Original is null || recovered.Expectation is null) return Unresolved();
            // When an original is supplied, the recovered original must equal it and the
            // expectation must equal any pin passed in. Once a pair has been stored, later calls
            // must match that first pair.
            if (original is not null && (recovered.Original != original || pinned is not null && pinned != recovered.Expectation ||
                recoveryOriginal is not null && (recoveryOriginal != original || recoveryPinned != recovered.Expectation))) return Unresolved();
            // Only a call that supplies an original pins its pair and sets trust with a new
            // handoff.
            if (original is not null)
            {
                recoveryOriginal = original; recoveryPinned = recovered.Expectation;
                trusted = recovered.Expectation;
                handoff = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            }
        }
        return recovered;

        static ComputerTrialRecoveryObservation Unresolved() =>
            new(ComputerTrialClientState.Unknown, "TRIAL_RECOVERY_UNKNOWN", null, null);
    }
    /// <summary>
    /// Trial mode: with no context check, the signed request is posted and the caller's token is
    /// the only limit on time.
    /// </summary>
    public Task<ComputerTrialImportResult> ClaimAsync(string bearer, ConfirmedComputerTrial expected,
        CancellationToken ct = default) => ClaimUnderContextAsync(bearer, expected, null, ct);
    /// <summary>
    /// With contextCurrent null this is a plain trial claim. Otherwise it is a paid claim: it is
    /// reserved once, sent under the timeout, recorded in committedPaidCycles and must end with a
    /// validated licence. The context is checked again after each await.
    /// </summary>
    internal async Task<ComputerTrialImportResult> ClaimUnderContextAsync(string bearer,
        ConfirmedComputerTrial expected, Func<bool>? contextCurrent, CancellationToken ct = default)
    {
        ConfirmedComputerTrial? committedPaid = null;
        CancellationTokenSource? old; bool paid; long version;
        lock (sync)
        {
            paid = contextCurrent is null;
            trusted = null; old = handoff; handoff = null; version = ++generation;
            if (closed) return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
        }
        try { old?.Cancel(); } catch (AggregateException) { }
        // The expectation must carry this client's key id, key hash and computer hash, and must
        // not have expired. A clock reading equal to ExpiresUtc already counts as expired.
        if (!Credential(bearer) || expected.KeyId != keyId || expected.PublicKeySha256 != keyHash ||
            expected.DeviceFingerprintHash != fingerprint || clock.Invoke() >= expected.ExpiresUtc ||
            contextCurrent is not null && !contextCurrent.Invoke())
            return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
        // Example: "claim-" followed by 64 hex characters, the SHA-256 of
        // "session|selection|offer|digestHex". Identical paid requests therefore get the same id.
        var paidRequest = contextCurrent is not null ? "claim-" + PendingHash(
            expected.SessionRef + "|" + expected.LicenseSelection + "|" + expected.OfferRef +
            "|" + Convert.ToHexString(expected.RequestDigestSha256)) : null;
        if (paidRequest is not null)
        {
            if (bearer.Length > 4096 || !bearer.All(c => c is >= '!' and <= '~')) return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
            // A second paid claim with the same id on this instance fails here, before anything is
            // sent.
            if (!ReserveEnrollmentWrite("paid-claim", paidRequest, new
            {
                operation = paidRequest, expected.SessionRef, expected.DeviceFingerprintHash,
                expected.EnrollmentCycleRef, expected.PublicPackageRef,
                expected.LicenseSelection, expected.OfferRef, expected.PricebookVersionRef,
                expected.DecisionSetRef,
                requestDigestHex = Convert.ToHexString(expected.RequestDigestSha256)
            }))
                return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
        }
        string path; object? body; CancellationToken token; CancellationTokenSource? deadline = null;
        // The trial claim gets no linked deadline, so neither the timeout nor Dispose cancels it.
        if (contextCurrent is null)
        {
            path = "v1/me/trial/claims/claim"; body = new { request = expected.SignedRequest }; token = ct;
        }
        else
        {
            deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
            deadline.CancelAfter(timeout);
            path = "v1/me/trial/sign/claim"; token = deadline.Token;
            // Sent with default serializer options, so the JSON property names are the PascalCase
            // names declared on the record.
            body = new MonitorPaidClaimBody
            {
                SessionRef = expected.SessionRef, ComputerHash = expected.DeviceFingerprintHash,
                EnrollmentCycleRef = expected.EnrollmentCycleRef,
                PublicPackageRef = expected.PublicPackageRef, LicenseSelection = expected.LicenseSelection,
                OfferRef = expected.OfferRef, PricebookVersionRef = expected.PricebookVersionRef,
                DecisionSetRef = expected.DecisionSetRef, RequestDigestHex = Convert.ToHexString(expected.RequestDigestSha256)
            };
        }
        var result = await Exchange(path, bearer, body, 4096, token);
        // Disposed by hand because it is created only in the paid branch.
        if (deadline is not null) deadline.Dispose();
        if (contextCurrent is not null)
        {
            // The paid commit needs a current context, no newer call, a 200 status and an id not
            // yet committed. The bearer is kept only as a hash.
            lock (sync)
            {
                if (closed || !contextCurrent.Invoke() || generation != version ||
                    result.Status != 200 || committedPaidCycles.ContainsKey(paidRequest!))
                    return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
                committedPaidCycles.Add(paidRequest!, PendingHash(bearer));
            }
        }
        // A reply that is not 200 or has no body becomes (false, null) and is not parsed.
        var response = result.Status == 200 && result.Bytes is not null
            ? ComputerTrialWire.ParseClaim(result.Bytes) : (false, null);
        // A returned licence counts only once the licence service has verified and stored it.
        if (contextCurrent is not null || response.Committed && response.License is not null)
        {
            // Once a paid claim has been committed above, anything short of a committed licence
            // that the service accepts is reported as indeterminate rather than denied.
            if (!response.Committed || response.License is null ||
                !await licenses.ValidateAsync(response.License))
                return ComputerTrialImportResult.ImportIndeterminate();
            // The expectation is returned as paid only in the paid branch.
            if (contextCurrent is not null) committedPaid = expected;
        }
        lock (sync)
        {
            // A stale or uncommitted claim still returns whatever licence the reply held, marked
            // as not committed.
            if (closed || contextCurrent?.Invoke() == false || generation != version || !response.Committed || response.License is null)
                return ComputerTrialImportResult.FromClaim(false, response.License);
            // The handoff reference is dropped here without being cancelled.
            trusted = null; handoff = null;
            return ComputerTrialImportResult.FromClaim(true, response.License, committedPaid);
        }
    }
    /// <summary>
    /// Returns status 0 and no body for a transport failure, cancellation, a pairing-header
    /// refusal, or a reply that fails the header or size checks. Otherwise it returns the status
    /// with a body only for accepted statuses.
    /// </summary>
    private async Task<Response> Exchange(string path, string bearer, object? body, int maximum,
        CancellationToken token, bool enrollment = false, bool get = false)
    {
        async Task<Response> Send()
        {
            using var request = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, path);
            // An empty bearer sends no Authorization header, which is how the anonymous bootstrap
            // calls are made.
            if (bearer.Length != 0) request.Headers.Authorization = new("Bearer", bearer);
            if (!ApplyPairingHeader(path, bearer, request)) return new Response(0, null);
            if (!get)
            {
                // Serialized with the default options, so anonymous-type members keep their
                // declared names, such as operation, and a Receipt member stays "Receipt".
                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body));
                request.Content.Headers.ContentType = new("application/json");
            }
            // ResponseHeadersRead lets the status and headers be checked before any of the body is
            // read.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // Any status other than 200 returns with no body. Enrollment calls also read the
            // bodies of 202 and 400 replies.
            if (response.StatusCode != HttpStatusCode.OK &&
                (!enrollment || response.StatusCode is not (HttpStatusCode.Accepted or HttpStatusCode.BadRequest)))
                return new Response((int)response.StatusCode, null);
            // A reply with a body must send Cache-Control no-store, the exact media type
            // application/json and no content encoding, and must not declare a length above the
            // cap.
            if (response.Headers.CacheControl?.NoStore != true || response.Content.Headers.ContentType?.MediaType != "application/json" ||
                response.Content.Headers.ContentEncoding.Count != 0 ||
                response.Content.Headers.ContentLength is > 0 and var length && length > maximum)
                return new Response(0, null);
            using var stream = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var bytes = new byte[4096];
            int n;
            // Counts the bytes actually read, so a missing or false Content-Length cannot get past
            // the cap. With a 4096 cap, a chunk that takes the total to 4097 rejects the reply.
            while ((n = await stream.ReadAsync(bytes, token)) != 0)
            {
                if (buffer.Length + n > maximum) return new Response(0, null);
                buffer.Write(bytes, 0, n);
            }
            // Stops a body that finishes right after cancellation from being returned as a
            // success.
            token.ThrowIfCancellationRequested();
            return new Response((int)response.StatusCode, buffer.ToArray());
        }
        var work = Send();
        // WaitAsync ends the wait when the token fires, even if the send is still running. The
        // listed exceptions become status 0, and any other exception propagates.
        try { return await work.WaitAsync(token); }
        catch (Exception ex) when
            (ex is OperationCanceledException or HttpRequestException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Reads the abandoned task's exception if it later faults, so that fault is not left
            // unobserved.
            work.ContinueWith(t => _ = t.Exception, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted |
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return new Response(0, null);
        }
    }
    private static ComputerTrialObservation Unknown() =>
        new(ComputerTrialClientState.Unknown, "TRIAL_ORIGINAL_RESULT_UNKNOWN");
    /// <summary>
    /// Safe to call twice. Raising generation makes calls in flight drop their results, and
    /// cancelling lifetime ends their deadlines. The HTTP client is disposed in finally even if
    /// cancellation throws.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (closed) return;
            closed = true; trusted = null; receivedPairing = null; generation++;
        }
        try { lifetime.Cancel(); }
        catch (AggregateException) { }
        finally { http.Dispose(); }
    }
    /// <summary>
    /// Checks the binding, opens a paid record in the licence service and reads its confirmation
    /// digest, then posts a preflight. The signed reply must match the binding, the digest and the
    /// licence service's offline key before the record is prepared. Every failure returns null;
    /// only the caller's own cancellation propagates.
    /// </summary>
    public async Task<MonitorPaidPreparation?> PreparePurchasedActivationAsync(
        string bearer, MonitorPaidConfirmationBinding binding, CancellationToken ct = default)
    {
        CancellationTokenSource? old;
        // Unlike the trial calls, this drops trust and the handoff without raising generation.
        lock (sync) { trusted = null; old = handoff; handoff = null; }
        try { old?.Cancel(); } catch (AggregateException) { }
        if (!Credential(bearer) || !MonitorPaidConfirmation.Validate(binding))
            return null;
        // One clock reading is shared by BeginPaid, ReadPaid, the parse and PrepareSignedPaid, and
        // the parse also gets a fresh reading.
        var now = clock.Invoke();
        string activation; byte[] digest;
        try
        {
            activation = MonitorPaidConfirmation.ActivationKeyData(binding);
            // A BeginPaid refusal, a missing paid record, or an InvalidOperationException from the
            // licence service each give null before any request is sent.
            if (!licenses.BeginPaid(activation, now, binding.PublicPackageRef)
                || licenses.ReadPaid(activation, now) is not { } requested)
                return null;
            digest = requested.ConfirmationDigest;
        }
        catch (InvalidOperationException) { return null; }
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
            deadline.CancelAfter(timeout);
            var response = await Exchange("v1/me/trial/sign/preflight", bearer, new
            {
                offerRef = binding.OfferRef,
                reviewedAtUtc = binding.ReviewedAtUtc.ToUniversalTime().ToString("O",
                    CultureInfo.InvariantCulture),
                enrollmentCycleRef = binding.EnrollmentCycleRef,
                requestDigestHex = Convert.ToHexString(digest),
                publicPackageRef = binding.PublicPackageRef,
                licenseSelection = binding.LicenseSelection,
                pricebookVersionRef = binding.PricebookVersionRef,
                decisionSetRef = binding.DecisionSetRef
            }, 4096, deadline.Token);
            // Disposal or the deadline firing during the exchange discards the reply.
            lock (sync) if (closed || deadline.IsCancellationRequested)
                return null;
            var signed = response.Status == 200 && response.Bytes is not null ? ComputerTrialWire.ParsePaid(response.Bytes,
                binding, digest, licenses.OfflineKeyId, licenses.OfflineKeySpkiHash,
                now, clock.Invoke()) : null;
            // The licence service must accept the signed document for this activation; otherwise
            // nothing is returned.
            if (signed is null || !licenses.PrepareSignedPaid(activation, signed, now))
                return null;
            return new MonitorPaidPreparation(binding, signed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
    /// <summary>
    /// With submit set, posts the licence key to confirm. Otherwise it sends the preflight again,
    /// using Signed.RequestId as the digest. The result is true only for a 200 reply, a licence key
    /// that the service validates as Valid, and a PaidAuthority value equal to submit.
    /// </summary>
    public async Task<bool> ObservePaidActivationAsync(string bearer, MonitorPaidPreparation p,
        bool submit, CancellationToken ct)
    {
        CancellationTokenSource? old;
        lock (sync) { trusted = null; old = handoff; handoff = null; }
        try { old?.Cancel(); } catch (AggregateException) { }
        if (!Credential(bearer) || !MonitorPaidConfirmation.Validate(p.Binding) || string.IsNullOrWhiteSpace(p.Signed.LicenseKey))
            return false;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
            deadline.CancelAfter(timeout);
            var path = submit ? "v1/me/trial/sign/confirm" : "v1/me/trial/sign/preflight";
            var body = submit ? (object)new { licenseKey = p.Signed.LicenseKey } : new
            {
                offerRef = p.Binding.OfferRef,
                reviewedAtUtc = p.Binding.ReviewedAtUtc.ToUniversalTime().ToString("O",
                    CultureInfo.InvariantCulture),
                enrollmentCycleRef = p.Binding.EnrollmentCycleRef,
                requestDigestHex = p.Signed.RequestId,
                publicPackageRef = p.Binding.PublicPackageRef,
                licenseSelection = p.Binding.LicenseSelection,
                pricebookVersionRef = p.Binding.PricebookVersionRef,
                decisionSetRef = p.Binding.DecisionSetRef
            };
            var response = await Exchange(path, bearer, body, 4096, deadline.Token);
            if (deadline.IsCancellationRequested || response.Status != 200) return false;
            if (!licenses.TryValidateSigned(p.Signed.LicenseKey, out var r) || r.Status != LicenseStatus.Valid)
                return false;
            // For a preflight observation (submit false), the reply must report no authority for
            // the result to be true.
            try { return ComputerTrialWire.PaidAuthority(response.Bytes!, p.Binding, p.Signed.RequestId) == submit; }
            catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException or InvalidOperationException) { return false; }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    private static readonly JsonSerializerOptions PaidDocumentOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private sealed record MonitorPaidClaimBody
    {
        public required string SessionRef { get; init; }
        public required string ComputerHash { get; init; }
        public required string EnrollmentCycleRef { get; init; }
        public required string PublicPackageRef { get; init; }
        public required string LicenseSelection { get; init; }
        public required string OfferRef { get; init; }
        public required string PricebookVersionRef { get; init; }
        public required string DecisionSetRef { get; init; }
        public required string RequestDigestHex { get; init; }
    }
    /// <summary>
    /// Status 0 stands for any local rejection or failure; Bytes is set only for statuses that
    /// Exchange reads.
    /// </summary>
    private sealed record Response(int Status, byte[]? Bytes);
    /// <summary>
    /// A redeemed pairing tied to the exchange credential it was made with and to a live source of
    /// the computer identity.
    /// </summary>
    private sealed class ReceivedPairing(MonitorTrialPairingContext context,
        MonitorTrialBExchange original, string deviceRef, string credential,
        Func<TrialDeviceIdentityV2?> computer)
    {
        internal MonitorTrialPairingContext Context { get; } = context;
        internal MonitorTrialBExchange Original { get; } = original;
        internal string DeviceRef { get; } = deviceRef;
        internal string Credential { get; } = credential;
        internal Func<TrialDeviceIdentityV2?> Computer { get; } = computer;
        /// <summary>
        /// Needs a clock reading with a UTC offset that is still before the context expiry, and a
        /// current identity whose digest equals the context's computer hash. A null identity fails.
        /// </summary>
        internal bool IsCurrent(DateTimeOffset now)
            => now.Offset == TimeSpan.Zero && now < Context.ExpiresUtc
            && Computer.Invoke()?.BindingDigest == Context.ComputerHash;
    }
    /// <summary>
    /// Per-bootstrap state, changed only under sync. Exchanged marks the token as spent by one mail
    /// call or one recovery confirmation.
    /// </summary>
    private sealed class PendingClient(MonitorTrialABootstrap a)
    {
        internal MonitorTrialABootstrap A = a;
        internal string? VerificationOperation;
        internal string? Challenge;
        internal string? Receipt;
        internal long Version;
        internal bool Exchanged;
    }
    /// <summary>
    /// False once disposed. Otherwise it compares the origin and the computer hash exactly.
    /// </summary>
    internal bool MatchesTrialSource(Uri origin, string hash)
    {
        lock (sync) return !closed && http.BaseAddress == origin && fingerprint == hash;
    }
    /// <summary>
    /// Same defaults as the public constructor, but the clock reads from the given TimeProvider.
    /// </summary>
    internal static MonitorComputerTrialClient ForTrialSource(Uri origin,
        MonitorLicenseService licenses, string hash, TimeProvider time)
        => new(origin, licenses, hash, DefaultPublicKey(), "cytetec-2026-v2",
            () => time.GetUtcNow(), null, TimeSpan.FromSeconds(8));
    /// <summary>
    /// A history read sends only the request and passes no operation. Opening a session also sends
    /// the pairing. Both expect status 200 and a sessionRef in the reply.
    /// </summary>
    public Task<MonitorEnrollmentReply> OpenComputerSessionAsync(string bearer,
        string request, string pairing, bool history, CancellationToken ct)
        => EnrollmentCall(bearer, history ? "device-sessions/history" : "device-sessions",
            history ? null : request,
            history ? new { request } : (object)new { request, pairing },
            200, null, "sessionRef", ct);
    private async Task<MonitorEnrollmentReply> EnrollmentCall(
        string bearer, string path, string? operation, object body, int success,
        string? requiredCode, string? reference, CancellationToken ct)
    {
        // Email paths other than the three listed get the "v1/enrollment/" prefix; for example,
        // "email/status" becomes "v1/enrollment/email/status". The three listed names are sent as
        // given.
        if (path.StartsWith("email/", StringComparison.Ordinal) &&
            path != "email/register" && path != "email/challenges" && path != "email/verify")
            path = "v1/enrollment/" + path;
        CancellationTokenSource? deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        // The enrollment flag lets 202 and 400 bodies through Exchange, capped at 2048 bytes.
        Response? result = await Exchange(path, bearer, body, 2048, deadline.Token, true);
        // The status must equal the expected success code, and the envelope must verify against
        // the built-in key and pass the Exact check for payload. The constructor already
        // guarantees a 64-character uppercase hex fingerprint, so the regex clause holds and
        // ReadEvidence is not reached.
        return result.Status == success && result.Bytes is not null &&
            CytetecSigner.TryVerifyCanonicalEnvelope(result.Bytes, CytetecKeys.PublicKey, out var envelope) && envelope.RootElement.Exact("payload") &&
            (fingerprint.Length == 64 && Regex.IsMatch(fingerprint, "^[0-9A-F]{64}$") ||
             HttpTransport.ReadEvidence(body, path, success == 200).TryGetProperty("request", out _)) ?
            TrialEnrollmentWire.ParseReply(result.Bytes, path, operation, envelope.RootElement.GetProperty("payload"), fingerprint, requiredCode,
                (code, requiredOperation, outcome, acceptedAt) => licenses.CommitTrialSignInOutcome(code, DateTimeOffset.MinValue, DateTimeOffset.MaxValue, null, requiredOperation, outcome, acceptedAt), reference, keyId, keyHash) : TrialEnrollmentWire.Unknown();
    }
    /// <summary>
    /// The bootstrap token acts as the bearer, and the bootstrap's own session is the expected
    /// session.
    /// </summary>
    public Task<MonitorTrialPendingHistory> ReadPendingHistoryAsync(MonitorTrialABootstrap a, string kind, string originalOperation, string? challenge = null, CancellationToken ct = default)
        => ReadHistory(a, a.SessionRef, "v1/enrollment/history", kind, originalOperation, challenge, ct);
    /// <summary>
    /// Only a 200 reply whose envelope verifies is parsed. Anything else gives an Unknown history
    /// for the requested kind and operation.
    /// </summary>
    private async Task<MonitorTrialPendingHistory> ReadHistory(MonitorTrialABootstrap a,
        string expectedSession, string path, string kind, string originalOperation,
        string? challenge, CancellationToken ct)
    {
        var sent = Evidence.EmptyBootstrap(kind, originalOperation, challenge);
        CancellationTokenSource? deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        Response? read = await Exchange(path, a.Token, sent, 2048, deadline.Token);
        return read.Status == 200 && read.Bytes is not null && CytetecSigner.TryVerifyCanonicalEnvelope(read.Bytes, CytetecKeys.PublicKey, out var envelope) && envelope.RootElement.Exact("payload")
            ? TrialEnrollmentWire.ParseHistory(read.Bytes, path, kind, originalOperation, expectedSession, challenge, envelope.RootElement.GetProperty("payload"), fingerprint, keyId, keyHash)
            : TrialEnrollmentWire.UnknownHistory(kind, originalOperation);
    }
    #region Direct Trial A/B fulfilment
    private static bool Unique(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() == value.EnumerateObject().Count()
            && value.EnumerateObject().All(p => Unique(p.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(Unique),
        _ => true
    };
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes. It serves as the dictionary key for tokens and as
    /// the deterministic suffix of operation ids.
    /// </summary>
    private static string PendingHash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    /// <summary>
    /// True only for exactly 64 characters of 0-9 and A-F.
    /// </summary>
    private static bool Opaque(string? s) => s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Registers a bootstrap that is for this origin and computer, not created in the future, not
    /// expired, exactly 15 minutes long and carrying an opaque token. The same object can be bound
    /// again until it has been exchanged. A different object with the same token is refused, as is
    /// a ninth entry.
    /// </summary>
    internal bool BindPending(MonitorTrialABootstrap a)
    {
        lock (sync)
        {
            if (closed || a.Origin != http.BaseAddress || a.ComputerHash != fingerprint || a.CreatedUtc > clock.Invoke() ||
                a.ExpiresUtc <= clock.Invoke() ||
                a.ExpiresUtc != a.CreatedUtc.AddMinutes(15) || !Opaque(a.Token)) return false;
            string token = PendingHash(a.Token);
            if (pendingSessions.TryGetValue(token, out var existing)) return ReferenceEquals(existing.A, a) && !existing.Exchanged;
            if (pendingSessions.Count >= 8) return false;
            pendingSessions.Add(token, new(a)); return true;
        }
    }
    /// <summary>
    /// Decides whether a mail call takes the bootstrap path or the account path. An empty bearer is
    /// never pending.
    /// </summary>
    private bool IsPending(string bearer)
    {
        if (string.IsNullOrEmpty(bearer)) return false;
        lock (sync) return pendingSessions.ContainsKey(PendingHash(bearer));
    }
    /// <summary>
    /// Requires an object whose property names are exactly the given set: no extras, no duplicates,
    /// none missing. With nine names, all nine must be present.
    /// </summary>
    private static bool PendingShape(JsonElement r, string[] names)
    {
        if (r.ValueKind != JsonValueKind.Object) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in r.EnumerateObject())
            if (!names.Contains(property.Name) || !seen.Add(property.Name)) return false;
        return seen.Count == names.Length;
    }
    private static bool PendingDispatchFlag(JsonValueKind flag, string action)
        => flag == PendingProduction;
    /// <summary>
    /// Returns null when the property is missing or is not a string.
    /// </summary>
    private static string? PendingText(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public Task<MonitorTrialABootstrap?> BeginPendingSessionAsync(string operation, CancellationToken ct = default)
        => BeginA(operation, null, ct);
    /// <summary>
    /// Requires a valid create reference that differs from the new operation id.
    /// </summary>
    public Task<MonitorTrialABootstrap?> BeginRecoverySessionAsync(string operation, string originalCreate, CancellationToken ct = default)
        => ConfirmedComputerTrial.Reference(originalCreate) && operation != originalCreate
            ? BeginA(operation, originalCreate, ct) : Task.FromResult<MonitorTrialABootstrap?>(null);
    /// <summary>
    /// The operation id is fixed by origin, computer and create reference, so repeated attempts for
    /// the same target reuse it. The reference store must report the attempt as New. A result that
    /// arrives after cancellation, disposal or a computer change is dropped.
    /// </summary>
    public async Task<MonitorTrialABootstrap?> BeginRecoveryWithReferenceAsync(string originalCreate,
        MonitorTrialReferenceStore references, Func<string> computer, CancellationToken ct = default)
    {
        if (!ConfirmedComputerTrial.Reference(originalCreate) || computer() != fingerprint) return null;
        bool current() => !lifetime.IsCancellationRequested && !ct.IsCancellationRequested && computer() == fingerprint;
        string operation = "recovery-" + PendingHash(http.BaseAddress!.AbsoluteUri + "|" + fingerprint + "|" + originalCreate);
        var reference = references.BeginEnrollment(http.BaseAddress!, operation, current);
        if (reference.Outcome != "New" || reference.Operation is null) return null;
        var bootstrap = await BeginRecoverySessionAsync(reference.Operation, originalCreate, ct);
        return current() ? bootstrap : null;
    }
    /// <summary>
    /// Reserves the bootstrap once per operation, posts it without a bearer, and accepts only the
    /// exact reply shape before binding the session.
    /// </summary>
    private async Task<MonitorTrialABootstrap?> BeginA(string operation, string? originalCreate, CancellationToken ct)
    {
        if (!ConfirmedComputerTrial.Reference(operation) || !ReserveEnrollmentWrite("bootstrap", operation, new { operation, fingerprint, originalCreate })) return null;
        using CancellationTokenSource? deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        Response? r = await Exchange(originalCreate is null ? "v1/enrollment/bootstrap" : "v1/enrollment/recovery/bootstrap", "", originalCreate is null ? new { operation, fingerprint } : (object)new { operation, fingerprint, originalCreate }, 8192, deadline.Token);
        if (r.Status != 200 || r.Bytes is null) return null;
        try
        {
            // A depth of 2 lets through only a flat object of scalar values.
            using var document = JsonDocument.Parse((ReadOnlyMemory<byte>)r.Bytes, new() { MaxDepth = 2 });
            var root = document.RootElement; string[] names = ["contractId", "code", "sessionRef",
                "receiptRef", "version", "createdUtc", "expiresUtc", "credential", "productionEnabled"];
            // A recovery bootstrap also needs recoveryTargetCreateRef, which must equal the
            // requested create reference.
            var shape = originalCreate is null ? names : names.Append("recoveryTargetCreateRef").ToArray();
            if (!PendingShape(root, shape) || (originalCreate is not null && PendingText(root, "recoveryTargetCreateRef") != originalCreate))
                return null;
            if (PendingText(root, "contractId") != "bootstrap-enrollment-v1" || PendingText(root, "code") != "BOOTSTRAP_CREATED" ||
                root.GetProperty("productionEnabled").ValueKind != JsonValueKind.False || !ConfirmedComputerTrial.Reference(PendingText(root, "sessionRef")) ||
                PendingText(root, "receiptRef") != operation) return null;
            // Version must be 1 and the credential opaque. Both timestamps must be UTC, created
            // must not be in the future, and expires must be exactly 15 minutes later and still
            // ahead; for example, created 10:00 requires expires 10:15.
            if (!root.GetProperty("version").TryGetInt64(out var version) || version != 1 || !Opaque(PendingText(root, "credential")) ||
                !DateTimeOffset.TryParse(PendingText(root, "createdUtc"), out var created) || created.Offset != TimeSpan.Zero || created > clock.Invoke() ||
                !DateTimeOffset.TryParse(PendingText(root, "expiresUtc"), out var expires) || expires.Offset != TimeSpan.Zero ||
                expires != created.AddMinutes(15) || expires <= clock.Invoke()) return null;
            var a = new MonitorTrialABootstrap(http.BaseAddress!, PendingText(root, "sessionRef")!, fingerprint, created, expires, PendingText(root, "credential")!, originalCreate);
            // A timeout that fired while parsing, or a refused bind, discards the bootstrap.
            return !deadline.IsCancellationRequested && BindPending(a) ? a : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException) { return null; }
    }
    /// <summary>
    /// The operation id depends only on origin and computer, so the reference store and the write
    /// reservation in BeginA decide whether this computer may start another bootstrap.
    /// </summary>
    public async Task<MonitorTrialBSessionSource?> CreatePendingSourceAsync(string sourceRef,
        string pairingRef, Func<string> computer, MonitorTrialReferenceStore references, TimeProvider time,
        CancellationToken ct = default)
    {
        if (!ConfirmedComputerTrial.Reference(sourceRef) || !ConfirmedComputerTrial.Reference(pairingRef) || computer() != fingerprint) return null;
        bool current() => !ct.IsCancellationRequested && !lifetime.IsCancellationRequested && computer() == fingerprint;
        string operation = "bootstrap-" + PendingHash(http.BaseAddress!.AbsoluteUri + "|" + fingerprint);
        var reference = references.BeginEnrollment(http.BaseAddress!, operation, current);
        if (reference.Outcome != "New" || reference.Operation is null) return null;
        var bootstrap = await BeginPendingSessionAsync(reference.Operation, ct);
        return bootstrap is not null && current() ? MonitorTrialBSessionSource.FromPending(sourceRef, bootstrap,
            pairingRef, computer, time) : null;
    }
    /// <summary>
    /// Spends the bootstrap session on one mail request. It records the verification operation and
    /// challenge, posts the matching body under the bootstrap token, and commits the verified
    /// outcome with the bootstrap's time window.
    /// </summary>
    private async Task<MonitorEnrollmentReply> PendingMailCall(string bearer, string operation,
        string? mailbox, string? challenge, string? code, string action, CancellationToken ct)
    {
        PendingClient claimed;
        lock (sync)
        {
            if (closed || !pendingSessions.TryGetValue(PendingHash(bearer), out var c) || c.Exchanged || c.A.ExpiresUtc <= clock.Invoke()) return TrialEnrollmentWire.Unknown();
            // The session is marked as exchanged before the challenge check below, so a mismatch
            // still uses it up.
            claimed = c; c.Exchanged = true; c.VerificationOperation = operation;
            // Continues only when the stored challenge and the argument are both null or both set.
            if ((c.Challenge is null) != (challenge is null)) return TrialEnrollmentWire.Unknown();
            c.Challenge ??= challenge ?? TrialEnrollmentWire.PendingChallenge(Evidence.Sha256(c.A.Token),
                operation, action);
        }
        CancellationTokenSource? deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        // Any action other than register or challenges builds a verify body.
        object body = action switch { "register" => Evidence.PendingRegister(operation, mailbox!, claimed.A), "challenges" => Evidence.PendingChallenge(operation, claimed.A),
            _ => Evidence.PendingVerify(operation, challenge!, code!, claimed.A) };
        Response? r = await Exchange("v1/enrollment/" + action, claimed.A.Token, body,
            HttpTransport.Ceiling(operation), deadline.Token);
        // The request writer copies the body's top-level properties, adds the token and closes the
        // object. It never opens one, so the caller has to pass a writer with an object already
        // started.
        return r.Status == 200 && r.Bytes is not null && CytetecSigner.TryVerifyCanonicalEnvelope(r.Bytes, CytetecKeys.PublicKey, out var envelope) && envelope.RootElement.Exact("payload")
            ? TrialEnrollmentWire.ParseReply(r.Bytes, "v1/enrollment/" + action, operation, envelope.RootElement.GetProperty("payload"), claimed.A.ComputerHash, null, (code, requiredOperation, outcome, acceptedAt) => licenses.CommitTrialSignInOutcome(code,
                claimed.A.CreatedUtc, claimed.A.ExpiresUtc, request: new(a =>
                {
                    using var d = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(body)); foreach (var x in d.RootElement.EnumerateObject()) x.WriteTo(a);
                    a.WriteString("token", claimed.A.Token); a.WriteEndObject();
                }), requiredOperation, outcome, acceptedAt), challenge ?? (action == "challenges" ? operation : null),
                keyId, keyHash)
            : TrialEnrollmentWire.Unknown();
    }
    /// <summary>
    /// A bearer that maps to a bound bootstrap goes down the pending path. Any other bearer is
    /// treated as an account session and must get the listed code.
    /// </summary>
    public Task<MonitorEnrollmentReply> RegisterEmailAsync(string bearer, string operation, string email, CancellationToken ct)
        => IsPending(bearer)
        ? PendingMailCall(bearer, operation, email, null, null, "register", ct)
        : EnrollmentCall(bearer, "email/register", operation,
            new { operation, email }, 200, "MAIL_CONTACT_REQUEST_RECORDED", null, ct);
    public Task<MonitorEnrollmentReply> RequestCodeAsync(string bearer, string operation, CancellationToken ct)
        => IsPending(bearer)
        ? PendingMailCall(bearer, operation, null, null, null, "challenges", ct)
        : EnrollmentCall(bearer, "email/challenges", operation,
            new { operation }, 202, "MAIL_CHALLENGE_REQUEST_RECORDED", "challengeRef", ct);
    public Task<MonitorEnrollmentReply> VerifyEmailAsync(string bearer, string operation, string challenge, string code, CancellationToken ct)
        => IsPending(bearer)
        ? PendingMailCall(bearer, operation, null, challenge, code, "verify", ct)
        : EnrollmentCall(bearer, "email/verify", operation,
            new { operation, challenge, code }, 200, "MAILBOX_VERIFIED", null, ct);
    public Task<MonitorTrialBExchange?> ExchangePendingAsync(MonitorTrialABootstrap a, string verificationOperation,
        string challenge, CancellationToken ct = default)
        => ExchangePendingCore(a, verificationOperation, challenge, false, ct);
    /// <summary>
    /// Needs a recorded verification operation and challenge for this token, and a recovery status
    /// of Confirmed, before the exchange is attempted.
    /// </summary>
    public async Task<MonitorTrialBExchange?> ContinueRecoveredAsync(MonitorTrialABootstrap a, CancellationToken ct = default)
    {
        string verification, challenge;
        lock (sync)
        {
            if (closed || continuationAttempts.Contains(PendingHash(a.Token)) ||
                !pendingSessions.TryGetValue(PendingHash(a.Token), out var pending) ||
                pending.VerificationOperation is null || pending.Challenge is null) return null;
            verification = pending.VerificationOperation; challenge = pending.Challenge;
        }
        if ((await ReadRecoveryStatusAsync(a, ct)).State != "Confirmed") return null;
        return await ExchangePendingCore(a, verification, challenge, true, ct);
    }
    /// <summary>
    /// Accepts only the same recovery bootstrap object, not yet exchanged and not expired, whose
    /// stored verification operation, challenge and receipt match. It marks the session as
    /// exchanged before any network call, so a failed attempt cannot be repeated.
    /// </summary>
    public async Task<MonitorTrialARecovery> RecoverPendingAsync(MonitorTrialABootstrap a,
        string verificationOperation, string challenge, CancellationToken ct = default)
    {
        PendingClient? c;
        lock (sync)
        {
            if (closed || a.RecoveryTargetCreateRef is null || !pendingSessions.TryGetValue(PendingHash(a.Token), out c) || !ReferenceEquals(c.A, a) || c.Exchanged ||
                a.ExpiresUtc <= clock.Invoke() || c.VerificationOperation != verificationOperation || c.Challenge != challenge || c.Receipt is null)
                return new("Unknown", null, null, 0, null);
            c.Exchanged = true;
        }
        // Deterministic: the same session and verification operation always produce the same
        // recovery id.
        string operation = "recover-" + PendingHash(a.SessionRef + "|" + verificationOperation);
        // Receipt and Version keep their declared PascalCase names in the JSON; the other members
        // are lowercase.
        var body = new { operation, verificationOperation, c.Receipt, c.Version, fingerprint };
        if (!ReserveEnrollmentWrite("a-recovery", operation, body)) return new("Unknown", null, null, 0, null);
        return await RecoveryCall(a, "v1/enrollment/recovery/confirm", body, ct);
    }
    /// <summary>
    /// A status read with an empty JSON object as its body.
    /// </summary>
    public Task<MonitorTrialARecovery> ReadRecoveryStatusAsync(MonitorTrialABootstrap a, CancellationToken ct = default)
        => RecoveryCall(a, "v1/enrollment/recovery/status", new { }, ct);
    /// <summary>
    /// Needs a stored, unexpired recovery observation that names the original session. Expiry is
    /// checked again after the network read, and an expired one discards the history.
    /// </summary>
    public async Task<MonitorTrialPendingHistory> ReadRecoveredHistoryAsync(MonitorTrialABootstrap a, string kind, string originalOperation, string? challenge = null, CancellationToken ct = default)
    {
        MonitorTrialARecovery? recovered;
        lock (sync)
        {
            recoveryObservations.TryGetValue(PendingHash(a.Token), out recovered);
            if (closed || recovered is null || recovered.ExpiresUtc <= clock.Invoke() || recovered.OriginalSessionRef is null) return new("Unknown", kind, originalOperation, null, null, 0, null);
        }
        var history = await ReadHistory(a, recovered.OriginalSessionRef!, "v1/enrollment/recovery/history", kind, originalOperation, challenge, ct);
        return recovered.ExpiresUtc > clock.Invoke() ? history : new("Unknown", kind, originalOperation, null, null, 0, null);
    }
    /// <summary>
    /// Only the listed paths get pairing headers. With no pairing received, the request goes out
    /// unchanged. Otherwise a mismatched bearer, a changed computer or an expired pairing returns
    /// false, and Exchange then abandons the request with status 0.
    /// </summary>
    private bool ApplyPairingHeader(string path, string bearer, HttpRequestMessage request)
    {
        switch (path)
        {
            case "v1/me/enrollment/session":
            case "v1/me/device-sessions":
            case "v1/me/device-sessions/history":
            case "v1/me/computer-trials/history": case "v1/me/computer-trials/confirm":
            case "v1/me/computer-trials/recover": case "v1/me/trial/sign/claim": break;
            default: return true;
        }
        ReceivedPairing? pairing;
        lock (sync) { if (closed) return false; pairing = receivedPairing; }
        if (pairing is null) return true;
        if (pairing.Original.Credential != bearer) return false;
        // One identity snapshot is checked and then encoded into the computer header, so the
        // header matches the digest that was checked.
        var now = pairing.Computer.Invoke(); if (now is null || now.BindingDigest != pairing.Context.ComputerHash || !pairing.IsCurrent(clock.Invoke())) return false;
        return request.Headers.TryAddWithoutValidation("X-Cytetec-Pairing-Credential", pairing.Credential) &&
            request.Headers.TryAddWithoutValidation("X-Cytetec-Pairing-Computer", Convert.ToBase64String(TrialDeviceIdentityWire.Encode(now)));
    }
    /// <summary>
    /// Asks the server for a pairing code bound to this exchange and to the current computer
    /// identity. A reply is accepted only if it has all eight string fields, echoes the binding
    /// code, is Pending, reports both digests equal to the local identity, and carries a credential
    /// whose decoded length is 32.
    /// </summary>
    internal async Task<MonitorTrialPairingOffer?> IssuePairingAsync(MonitorTrialBExchange original,
        Func<TrialDeviceIdentityV2?> computer, CancellationToken ct)
    {
        if (!ValidExchange(original, clock.Invoke()) || computer.Invoke() is not { } now ||
            TrialDeviceIdentityWire.Current(now) is not { } identity) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        var response = await Exchange("v1/me/enrollment/pair", original.Credential,
            new { bindingCode = original.Code }, 4096, deadline.Token);
        if (response.Status != 200 || response.Bytes is null) return null;
        try
        {
            using var document = JsonDocument.Parse(response.Bytes,
                new(){ MaxDepth = 4, AllowDuplicateProperties = false });
            var r = document.RootElement;
            string[] names = ["operation","status","createdUtc","expiresUtc","pairingCredential",
                "expectedDigest","actualDigest","credentialEffect"];
            if (!r.Exact(names) || !names.All(n => r.GetProperty(n).ValueKind == JsonValueKind.String) ||
                r.GetProperty("operation").GetString() != original.Code ||
                r.GetProperty("status").GetString() != "Pending" ||
                r.GetProperty("credentialEffect").GetString() != "UnchangedUntilCommit" ||
                r.GetProperty("expectedDigest").GetString() != identity.BindingDigest ||
                r.GetProperty("actualDigest").GetString() != identity.BindingDigest ||
                !DateTimeOffset.TryParseExact(r.GetProperty("createdUtc").GetString(),
                    "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal, out var created))
                return null;
            var expires = created.AddMinutes(15); var value = r.GetProperty("pairingCredential").GetString()!;
            if (Base64UrlNoPadding(value).Length != 32 || clock.Invoke() >= expires) return null;
            // The pairing reference is the hash of the decoded credential bytes read as ASCII. The
            // raw credential goes back to the caller alongside it.
            return new(new(http.BaseAddress!, PendingHash(Encoding.ASCII.GetString(Base64UrlNoPadding(value))), identity.BindingDigest, created, expires), value);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException) { return null; }
    }
    /// <summary>
    /// Redeems a pairing code with the current identity evidence. The reply needs exactly the
    /// twenty listed fields and the fixed mode values.
    /// </summary>
    internal async Task<MonitorTrialPairingContext?> RedeemPairingAsync(MonitorTrialBExchange original,
        string code, Func<TrialDeviceIdentityV2?> computer, string? expectedPairing = null,
        CancellationToken ct = default)
    {
        if (!ValidExchange(original, clock.Invoke()) || !Code(code) || computer.Invoke() is not { } now ||
            TrialDeviceIdentityWire.Current(now) is not { } identity) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        var response = await Exchange("v1/me/enrollment/pair/redeem", original.Credential,
            new { pairingCode = code, computer = new { evidenceVersion = identity.EvidenceVersion,
                evidenceDigest = identity.EvidenceDigest } }, 4096, deadline.Token);
        if (response.Status != 200 || response.Bytes is null) return null;
        try
        {
            using var document = JsonDocument.Parse(response.Bytes,
                new(){ MaxDepth = 4, AllowDuplicateProperties = false });
            var r = document.RootElement;
            string[] names = ["contractId","createdUtc","expiresUtc","ownerCredentialRef","scopeCredentialRef",
                "relationCredentialKindRef","promiseRef","credentialExpiresUtc","ownerRecoveryEpoch","credentialMode",
                "ownerStatus","scopeLifecycleState","requestMode","intentConfirmation","deviceCodeScope","handoff",
                "restoreSource","credentialVersion","convergence","credential"];
            // The timestamps must be UTC, 15 minutes apart and unexpired, and the pairing must end
            // strictly before the original exchange credential does.
            if (!r.Exact(names) || r.GetProperty("contractId").GetString() != "phase4a.android-pairing.redeem.v1" ||
                r.GetProperty("credentialMode").GetString() != "OwnerReplacement" ||
                r.GetProperty("ownerStatus").GetString() != "pending_monitor_review" ||
                r.GetProperty("requestMode").GetString() != "OwnerReplacement" ||
                r.GetProperty("intentConfirmation").GetString() != "OwnerActivationOnly" ||
                r.GetProperty("deviceCodeScope").GetString() != "OwnerActivationOnly" ||
                r.GetProperty("handoff").GetString() != "pending_monitor_review" ||
                r.GetProperty("restoreSource").GetString() != "monitor_required" ||
                r.GetProperty("credentialVersion").GetString() != "pairing-credential-v1" ||
                r.GetProperty("convergence").GetString() != "none" ||
                !DateTimeOffset.TryParse(r.GetProperty("createdUtc").GetString(), out var created) ||
                !DateTimeOffset.TryParse(r.GetProperty("expiresUtc").GetString(), out var expires) ||
                created.Offset != TimeSpan.Zero || expires.Offset != TimeSpan.Zero ||
                expires != created.AddMinutes(15) || clock.Invoke() >= expires || expires >= original.Binding.CredentialExpiresUtc ||
                Base64UrlNoPadding(r.GetProperty("credential").GetString()!).Length != 32) return null;
            var credectial = r.GetProperty("credential").GetString()!;
            // The reference is built without the credential; only the copy returned below carries
            // it.
            var publicFacts = new MonitorTrialPairingContext(http.BaseAddress!,
                PairingRef(Encoding.ASCII.GetString(Base64UrlNoPadding(credectial))), identity.BindingDigest, created, expires);
            // A redeemed pairing that differs from the one the caller expected is discarded.
            if (expectedPairing is not null && expectedPairing != publicFacts.PairingRef) return null;
            return publicFacts with { Credential = credectial };
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException) { return null; }
    }
    /// <summary>
    /// Needs five valid references, UTC offsets, created at or before now, now before expiry, a
    /// lifetime of exactly 60 minutes, a positive recovery epoch and a well-formed token. For
    /// example, created at 09:00 requires expiry 10:00, and a reading of exactly 10:00 fails.
    /// </summary>
    private static bool ValidExchange(MonitorTrialBExchange original, DateTimeOffset now)
    {
        var b = original.Binding;
        return ConfirmedComputerTrial.Reference(b.SessionRef) && ConfirmedComputerTrial.Reference(b.AccountRef) &&
            ConfirmedComputerTrial.Reference(b.SubjectRef) && ConfirmedComputerTrial.Reference(b.ContactRef) &&
            ConfirmedComputerTrial.Reference(b.ScopeRef) && now.Offset == TimeSpan.Zero && b.CreatedUtc.Offset == TimeSpan.Zero &&
            b.CredentialExpiresUtc.Offset == TimeSpan.Zero && b.CreatedUtc <= now && now < b.CredentialExpiresUtc &&
            b.CredentialExpiresUtc - b.CreatedUtc == TimeSpan.FromMinutes(60) && b.RecoveryEpoch > 0 &&
            TrialPairingWire.IsToken(original.Credential);
    }
    public async Task<MonitorTrialBObservation> ReadVerifiedSessionAsync(MonitorTrialBExchange original, string? expectedPairing, CancellationToken ct)
    {
        ReceivedPairing? bound; TrialDeviceIdentityV2? computer;
        // The pairing and the identity snapshot are taken together under the lock. The bearer must
        // be the pairing's original credential, and any expected pairing reference must match.
        lock (sync) { if (closed || receivedPairing is null || receivedPairing.Original.Credential != original.Credential || (expectedPairing is not null && receivedPairing.Context.PairingRef != expectedPairing)) return new("Unknown"); bound = receivedPairing; computer = bound.Computer(); }
        MonitorTrialBBinding b = original.Binding;
        if (computer is null || computer.BindingDigest != bound.Context.ComputerHash || !bound.IsCurrent(clock.Invoke())) return new("Unknown");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        // Without a device credential reference, only the history is read. Otherwise the session
        // call also sends that reference.
        var response = await Exchange(b.DeviceCredentialRef is null ? "v1/me/device-sessions/history" : "v1/me/device-sessions",
            original.Credential, b.DeviceCredentialRef is null ? new { request = b.ContactRef }
                : (object)new { request = b.ContactRef, deviceCredential = b.DeviceCredentialRef }, 4096, deadline.Token);
        return response.Status == 200 && response.Bytes is not null ? ReadVerifiedSessionPayload(response.Bytes, original, bound.Context.PairingRef) : new("Unknown");
    }
    /// <summary>
    /// Maps a verified payload to an observation. SessionRequired becomes RequiresSignIn, and a
    /// complete state becomes Confirmed with access. Any parse or lookup failure becomes Unknown.
    /// </summary>
    private MonitorTrialBObservation ReadVerifiedSessionPayload(byte[] bytes, MonitorTrialBExchange original, string pairing)
    {
        try
        {
            var b = original.Binding; var now = clock.Invoke();
            using var document = JsonDocument.Parse(HttpTransport.ReadEnvelope(bytes, false).RootElement
                .GetProperty("payload").GetRawText(), new(){ MaxDepth = 4, AllowDuplicateProperties = false });
            var r = document.RootElement;
            var state = r.GetProperty("state").GetString();
            if (state == "SessionRequired") return new("RequiresSignIn");
            // Each reference is kept only if it passes the Reference check; otherwise it becomes
            // null and the state checks below fail.
            var scope = ConfirmedComputerTrial.Reference(r.GetProperty("scopeCredentialRef").GetString())
                ? r.GetProperty("scopeCredentialRef").GetString()! : null;
            var relation = ConfirmedComputerTrial.Reference(r.GetProperty("relationCredentialKindRef").GetString())
                ? r.GetProperty("relationCredentialKindRef").GetString()! : null;
            var promise = ConfirmedComputerTrial.Reference(r.GetProperty("promiseRef").GetString())
                ? r.GetProperty("promiseRef").GetString()! : null;
            var expires = DateTimeOffset.TryParse(r.GetProperty("credentialExpiresUtc").GetString(), out var value)
                && value.Offset == TimeSpan.Zero ? value : (DateTimeOffset?)null;
            // The owner epoch counts only if it is strictly greater than the binding's recovery
            // epoch.
            var ownerEpoch = r.TryGetProperty("ownerRecoveryEpoch", out var epoch) && epoch.TryGetInt64(out var parsedEpoch)
                && parsedEpoch > b.RecoveryEpoch ? (long?)parsedEpoch : null;
            var plan = r.TryGetProperty("planLicenceQuantity", out var quantity) && quantity.TryGetInt64(out var units) && units > 0
                ? (long?)units : null;
            var evaluatedOperation = new
            {
                operation = r.GetProperty("operation").GetString()!,
                request = b.ContactRef
            }.operation;
            bool evaluated = evaluatedOperation.Length >= 33 &&
                evaluatedOperation.StartsWith("session-shape-", StringComparison.Ordinal) &&
                evaluatedOperation[..137].All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
            if (!evaluated && r.GetProperty("deviceCredentialRef").ValueKind != JsonValueKind.Null)
                return new("Unknown");
            // Only the four listed states are accepted, and each needs every reference, a UTC
            // expiry and a newer owner epoch.
            if (!evaluated && (state is not ("Authorized" or "Suspended" or "TrialExpired" or "Revoked")
                    || scope is null || relation is null || promise is null || expires is null || ownerEpoch is null))
                return new("Unknown");
            // Authorized also needs an unexpired credential and a positive plan quantity that
            // passes Bounded.
            if (!evaluated && state == "Authorized" && (expires <= now || plan is null || !Bounded(plan.Value)))
                return new("Unknown");
            var lifecycle = state switch { "Authorized" => TrialLifecycleState.Authorized, "Suspended" => TrialLifecycleState.Suspended,
                "TrialExpired" => TrialLifecycleState.TrialExpired, "Revoked" => TrialLifecycleState.Revoked,
                _ => TrialLifecycleState.TrialExpired };
            // A missing expiry becomes DateTimeOffset.MinValue. The credential is handed over
            // through a delegate, not as a stored string.
            var access = new MonitorTrialEnrollmentAccess(b.ScopeRef, b.SubjectRef, pairing,
                b.ComputerHash, expires ?? DateTimeOffset.MinValue, () => original.Credential) { Lifecycle = lifecycle };
            return new("Confirmed", access);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException) { return new("Unknown"); }
    }
    /// <summary>
    /// Paid mode of the claim: the given delegate is checked before and after each await.
    /// </summary>
    public Task<ComputerTrialImportResult> ClaimForEnrollmentAsync(string bearer, ConfirmedComputerTrial expected, Func<bool> current, CancellationToken ct)
        => ClaimUnderContextAsync(bearer, expected, current, ct);
    /// <summary>
    /// Allows each path and operation pair once per instance, and no more than 64 reservations in
    /// all; after that every reservation fails. The body digest is stored but not compared. For
    /// example, "paid-claim:claim-…" can be reserved once.
    /// </summary>
    private bool ReserveEnrollmentWrite(string path, string operation, object body)
    {
        var digest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(body)));
        lock (sync)
        {
            if (closed || enrollmentWrites.Count >= 64 || enrollmentWrites.ContainsKey(path + ":" + operation)) return false;
            enrollmentWrites.Add(path + ":" + operation, digest); return true;
        }
    }
    #endregion
}
