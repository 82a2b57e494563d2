/*
 * Exchanges trial and purchase records with the service. Each call checks its preconditions, and
 * posts through Exchange under a deadline linked to the caller's token and the client lifetime and
 * cut off after timeout. It accepts only a verified 200 reply whose payload has the expected
 * fields, contract id and echoed values. Checks and recorded results go through the sync lock, and
 * results are kept only while the client is still open. The caught JSON, format, argument and
 * state errors become null, an "Unknown" recovery or a status string. The confirmations map is
 * static and shared across instances.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

/// <summary>
/// The pending-session exchange and recovery calls, pairing receipt and purchased-licence reads.
/// Every reply is a signed envelope checked against the installed Cytetec key.
/// </summary>
public sealed partial class MonitorComputerTrialClient
{
    // Confirmations a purchases read returned, by origin, computer, account and unit, so the paid
    // source can hand the reviewed confirmation to the controller that prepares it.
    private static readonly ConcurrentDictionary<string, MonitorPaidConfirmationBinding> confirmations = new(StringComparer.Ordinal);

    /// <summary>
    /// Any '=' fails with FormatException, so only unpadded base64url decodes; Base64Url itself
    /// throws FormatException for characters outside its alphabet.
    /// </summary>
    private static byte[] Base64UrlNoPadding(string value)
        => value.Contains('=') ? throw new FormatException("PADDED_BASE64URL") : Base64Url.DecodeFromChars(value);

    /// <summary>
    /// A pairing code is the service's 32-byte pairing credential in unpadded base64url.
    /// </summary>
    private static bool Code(string? value)
    {
        // 32 bytes unpadded take 43 characters (256 bits / 6, rounded up). The length test runs
        // first, so longer strings are never decoded.
        try { return value is { Length: 43 } && Base64UrlNoPadding(value).Length == 32; }
        catch (FormatException) { return false; }
    }

    private static string PairingRef(string credential) => PendingHash(credential);

    /// <summary>
    /// A plan covers at least one and at most 10,000 licences.
    /// </summary>
    private static bool Bounded(long units) => units is > 0 and <= 10_000;

    /// <summary>
    /// The payload of a verified 200 reply; an unverified one throws InvalidOperationException.
    /// </summary>
    private static bool TryPayload(Response response, out JsonDocument payload)
    {
        // On false the payload stays null, so callers may touch it only after a true result.
        payload = null!;
        if (response.Status != 200 || response.Bytes is null) return false;
        using var envelope = HttpTransport.ReadEnvelope(response.Bytes, true);
        var root = envelope.RootElement.GetProperty("payload");
        if (!Unique(root)) return false;
        // Reparsed into its own document so it outlives the envelope disposed at the end of this
        // method. Nesting deeper than four levels throws JsonException, which every caller
        // catches.
        payload = JsonDocument.Parse(root.GetRawText(), new() { MaxDepth = 4 });
        return true;
    }

    /// <summary>
    /// Only a timestamp whose offset is zero counts: "…Z" passes, "…+01:00" gives null.
    /// </summary>
    private static DateTimeOffset? Utc(JsonElement r, string name)
        => DateTimeOffset.TryParse(PendingText(r, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) &&
           value.Offset == TimeSpan.Zero ? value : null;

    private async Task<MonitorTrialBExchange?> ExchangePendingCore(MonitorTrialABootstrap a, string verificationOperation,
        string challenge, bool recovered, CancellationToken ct)
    {
        lock (sync)
        {
            // Requires the same bootstrap instance that was registered (ReferenceEquals), not just
            // an equal token. The check also needs an unexpired session and matching operation and
            // challenge. Because && binds tighter than ||, continuationAttempts.Add runs only for
            // a recovered call that passed every other test.
            if (closed || !pendingSessions.TryGetValue(PendingHash(a.Token), out var c) || !ReferenceEquals(c.A, a) ||
                a.ExpiresUtc <= clock.Invoke() || c.VerificationOperation != verificationOperation || c.Challenge != challenge ||
                recovered && !continuationAttempts.Add(PendingHash(a.Token))) return null;
        }
        // Echoed by the service and compared at the shape check below, tying the reply to this
        // session and operation.
        string operation = "exchange-" + PendingHash(a.SessionRef + "|" + verificationOperation);
        var body = new { operation, verificationOperation, challenge, fingerprint };
        // A refused reservation stops the call before anything is sent.
        if (!ReserveEnrollmentWrite(recovered ? "b-continue" : "b-exchange", operation, body)) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        // The recovered flag picks the recovery endpoint. Exchange is awaited outside the try, so
        // whatever it throws reaches the caller.
        var response = await Exchange(recovered ? "v1/enrollment/recovery/exchange" : "v1/enrollment/exchange", a.Token, body, 4096, deadline.Token);
        try
        {
            // A reply that arrives after the deadline fired is discarded even if it is valid.
            if (deadline.IsCancellationRequested || !TryPayload(response, out var payload)) return null;
            using (payload)
            {
                var r = payload.RootElement;
                string[] names = ["contractId", "code", "operation", "sessionRef", "accountRef", "subjectRef", "contactRef", "scopeRef",
                    "computerHash", "createdUtc", "credentialExpiresUtc", "recoveryEpoch", "deviceCredentialRef", "credential", "productionEnabled"];
                // The reply must be for this computer's fingerprint and carry UTC creation and
                // expiry times and an integer recovery epoch.
                if (!PendingShape(r, names) || PendingText(r, "contractId") != "trial-b-exchange-v1" || PendingText(r, "operation") != operation ||
                    !PendingDispatchFlag(r.GetProperty("productionEnabled").ValueKind, "exchange") ||
                    PendingText(r, "computerHash") != fingerprint || !ConfirmedComputerTrial.Reference(PendingText(r, "code")!) ||
                    Utc(r, "createdUtc") is not { } created || Utc(r, "credentialExpiresUtc") is not { } expires ||
                    !r.GetProperty("recoveryEpoch").TryGetInt64(out var epoch)) return null;
                // deviceCredentialRef may be JSON null; any other value must pass the same
                // reference check as the code.
                var device = r.GetProperty("deviceCredentialRef").ValueKind == JsonValueKind.Null ? null : PendingText(r, "deviceCredentialRef");
                if (device is not null && !ConfirmedComputerTrial.Reference(device)) return null;
                var exchange = new MonitorTrialBExchange(new(PendingText(r, "sessionRef")!, PendingText(r, "accountRef")!,
                    PendingText(r, "subjectRef")!, PendingText(r, "contactRef")!, PendingText(r, "scopeRef")!, fingerprint,
                    created, expires, epoch, device), PendingText(r, "credential")!, PendingText(r, "code"));
                if (!ValidExchange(exchange, clock.Invoke())) return null;
                // The client may have closed or the session gone during the await. The session is
                // looked up again by token hash before it is marked exchanged.
                lock (sync) { if (closed || !pendingSessions.TryGetValue(PendingHash(a.Token), out var c)) return null; c.Exchanged = true; }
                return exchange;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException or KeyNotFoundException) { return null; }
    }

    private async Task<MonitorTrialARecovery> RecoveryCall(MonitorTrialABootstrap a, string path, object body, CancellationToken ct)
    {
        // Every failure below returns this "Unknown" record rather than null.
        MonitorTrialARecovery unknown = new("Unknown", null, null, 0, null);
        string key = PendingHash(a.Token);
        // Recovery needs a target create reference; without one nothing is sent.
        lock (sync) if (closed || a.RecoveryTargetCreateRef is null || !pendingSessions.ContainsKey(key) || a.ExpiresUtc <= clock.Invoke()) return unknown;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        var response = await Exchange(path, a.Token, body, 4096, deadline.Token);
        try
        {
            if (deadline.IsCancellationRequested || !TryPayload(response, out var payload)) return unknown;
            using (payload)
            {
                var r = payload.RootElement;
                string[] names = ["contractId", "state", "originalCreateOperation", "originalSessionRef", "originalVersion", "receiptRef", "expiresUtc"];
                // The reply must name this bootstrap's target operation and a version of at least
                // 1. It may not expire later than the bootstrap; an expiry one second past
                // a.ExpiresUtc is rejected.
                if (!PendingShape(r, names) || PendingText(r, "contractId") != "trial-a-recovery-v1" ||
                    PendingText(r, "originalCreateOperation") != a.RecoveryTargetCreateRef ||
                    !ConfirmedComputerTrial.Reference(PendingText(r, "originalSessionRef")!) ||
                    !ConfirmedComputerTrial.Reference(PendingText(r, "receiptRef")!) ||
                    !r.GetProperty("originalVersion").TryGetInt64(out var version) || version < 1 ||
                    Utc(r, "expiresUtc") is not { } expires || expires > a.ExpiresUtc) return unknown;
                // Any state other than "Confirmed" is reported as "Unknown".
                var state = PendingText(r, "state") == "Confirmed" ? "Confirmed" : "Unknown";
                var recovery = new MonitorTrialARecovery(state, a.RecoveryTargetCreateRef, PendingText(r, "originalSessionRef"), version, expires);
                lock (sync)
                {
                    // The original's receipt and version are pinned by the first reply; a later one
                    // may not move them.
                    if (closed || !pendingSessions.TryGetValue(key, out var c) ||
                        recoveryVersions.TryGetValue(key, out var seen) && seen != version ||
                        c.Receipt is not null && c.Receipt != PendingText(r, "receiptRef")) return unknown;
                    // Example: a first reply pins version 3 and receipt R. A later reply with
                    // version 4 or another receipt returns unknown and changes nothing.
                    recoveryVersions[key] = version; c.Receipt = PendingText(r, "receiptRef"); c.Version = version;
                    // Only confirmed recoveries are kept as observations.
                    if (state == "Confirmed") recoveryObservations[key] = recovery;
                }
                return recovery;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException or KeyNotFoundException) { return unknown; }
    }

    /// <summary>
    /// Issues (or takes the given) pairing code, redeems it for this computer and binds the received
    /// pairing to the exchange, once per client; session reads then present it.
    /// </summary>
    internal async Task<MonitorTrialPairingContext?> ReceivePairingAsync(MonitorTrialBExchange original,
        MonitorTrialPairingOffer? offer, Func<TrialDeviceIdentityV2?> computer, CancellationToken ct)
    {
        lock (sync)
        {
            // Each step runs at most once per client. Issuing happens only when no offer is given,
            // redemption only once in all, and nothing runs after a pairing is received. Flags are
            // set before awaiting, so a concurrent second call returns null.
            if (closed || receivedPairing is not null || pairingRedemptionAttempted || offer is null && pairingIssuanceAttempted) return null;
            if (offer is null) pairingIssuanceAttempted = true;
        }
        offer ??= await IssuePairingAsync(original, computer, ct);
        if (offer is null) return null;
        // Set before redeeming, so a failed redemption is not retried by this client.
        lock (sync) { if (closed || pairingRedemptionAttempted) return null; pairingRedemptionAttempted = true; }
        var context = await RedeemPairingAsync(original, offer.Code, computer, offer.PairingRef, ct);
        lock (sync)
        {
            // A context without a credential counts as failure, but the redemption attempt stays
            // used.
            if (closed || context?.Credential is not { } credential || receivedPairing is not null) return null;
            receivedPairing = new(context, original, original.Binding.SessionRef, credential, computer);
            return context;
        }
    }

    public async Task<MonitorPurchasedUnitsResult> ReadPurchasedUnitsAsync(string bearer, CancellationToken ct)
    {
        if (!Credential(bearer)) return new("PURCHASES_CREDENTIAL_REQUIRED");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        var response = await Exchange("v1/me/trial/sign/units", bearer, new { computerHash = fingerprint }, 16 * 1024, deadline.Token);
        // Authorisation failures are told apart before the payload is read; other statuses fall to
        // PURCHASES_UNKNOWN.
        if (response.Status is 401 or 403) return new("PURCHASES_FORBIDDEN");
        try
        {
            if (deadline.IsCancellationRequested || !TryPayload(response, out var payload)) return new("PURCHASES_UNKNOWN");
            using (payload)
            {
                var r = payload.RootElement;
                // The reply must have exactly these three fields and echo this computer's
                // fingerprint.
                if (!r.Exact("contractId", "computerHash", "units") || PendingText(r, "contractId") != "purchased-units-v1" ||
                    PendingText(r, "computerHash") != fingerprint) return new("PURCHASES_UNKNOWN");
                var units = new List<MonitorPurchasedUnit>();
                foreach (var u in r.GetProperty("units").EnumerateArray())
                {
                    // One bad unit fails the whole read; a state longer than 64 characters is
                    // rejected.
                    if (!u.Exact("unitRef", "state", "confirmation") || !ConfirmedComputerTrial.Reference(PendingText(u, "unitRef")!) ||
                        PendingText(u, "state") is not { Length: <= 64 } state) return new("PURCHASES_UNKNOWN");
                    var unit = new MonitorPurchasedUnit(PendingText(u, "unitRef")!, state);
                    var c = u.GetProperty("confirmation");
                    if (c.ValueKind != JsonValueKind.Null)
                    {
                        var binding = c.Deserialize<MonitorPaidConfirmationBinding>(PaidDocumentOptions);
                        // The confirmation must name the same unit and pass
                        // MonitorPaidConfirmation.Validate.
                        if (binding?.UnitRef != unit.UnitRef || !MonitorPaidConfirmation.Validate(binding)) return new("PURCHASES_UNKNOWN");
                        // Stored in the static map so ReadConfirmation can find it later by the
                        // same origin, computer, bearer and unit.
                        confirmations[ConfirmationKey(http.BaseAddress!, fingerprint, bearer, unit.UnitRef)] = binding;
                    }
                    units.Add(unit);
                }
                return new("PURCHASES_READ", units);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException or KeyNotFoundException) { return new("PURCHASES_UNKNOWN"); }
    }

    /// <summary>
    /// The bearer passes through PendingHash before it is joined, and the joined string is hashed
    /// again.
    /// </summary>
    private static string ConfirmationKey(Uri origin, string hash, string bearer, string unit)
        => PendingHash(origin.AbsoluteUri + "|" + hash + "|" + PendingHash(bearer) + "|" + unit);

    /// <summary>
    /// Null unless a purchases read stored a binding under exactly these four values.
    /// </summary>
    internal static MonitorPaidConfirmationBinding? ReadConfirmation(Uri origin, string hash, string bearer, string unit)
        => confirmations.TryGetValue(ConfirmationKey(origin, hash, bearer, unit), out var binding) ? binding : null;

    /// <summary>
    /// Reads the cycle the service opened for a submitted activation, pinned to its confirmation.
    /// </summary>
    internal async Task<MonitorPaidClaimContext?> ReadOriginalCycleAsync(string bearer, MonitorPaidPreparation p, CancellationToken ct)
    {
        if (!Credential(bearer)) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        // The request names the confirmation, unit and signed request digest the cycle must belong
        // to.
        var response = await Exchange("v1/me/trial/sign/cycle", bearer, new
        {
            confirmationRef = p.Binding.ConfirmationRef, unitRef = p.Binding.UnitRef, requestDigestHex = p.Signed.RequestId
        }, 4096, deadline.Token);
        try
        {
            if (deadline.IsCancellationRequested || !TryPayload(response, out var payload)) return null;
            using (payload)
            {
                var cycle = payload.RootElement.Deserialize<MonitorPaidClaimContext>(PaidDocumentOptions);
                // The cycle counts only if it echoes both references, has valid cycle and licence
                // references, and runs from a UTC start strictly before a UTC expiry.
                return cycle is not null && cycle.ConfirmationRef == p.Binding.ConfirmationRef && cycle.UnitRef == p.Binding.UnitRef &&
                    ConfirmedComputerTrial.Reference(cycle.CycleRef) && ConfirmedComputerTrial.Reference(cycle.LicenseId) &&
                    cycle.StartsUtc.Offset == TimeSpan.Zero && cycle.ExpiresUtc.Offset == TimeSpan.Zero && cycle.StartsUtc < cycle.ExpiresUtc
                    ? cycle : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or FormatException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Claims the licence of a confirmed paid cycle; it counts only once the licence service has
    /// verified and stored it while the context is still current.
    /// </summary>
    public async Task<ComputerTrialImportResult> ClaimPurchasedAsync(string bearer, MonitorPaidClaimContext cycle,
        Func<bool> current, CancellationToken ct)
    {
        // current() is checked before sending, again after the reply, and once more for the
        // result, so a context that stops being current turns the outcome into a denial or passes
        // false to FromClaim.
        if (!Credential(bearer) || cycle is null || !current()) return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        deadline.CancelAfter(timeout);
        var response = await Exchange("v1/me/trial/sign/claim", bearer, new
        {
            confirmationRef = cycle.ConfirmationRef, unitRef = cycle.UnitRef, cycleRef = cycle.CycleRef, licenseId = cycle.LicenseId, computerHash = fingerprint
        }, 4096, deadline.Token);
        // A non-200 reply or a lapsed context is a plain denial.
        if (deadline.IsCancellationRequested || !current() || response.Status != 200 || response.Bytes is null)
            return ComputerTrialImportResult.Forbidden("TRIAL_CLAIM_DENIED");
        var (committed, license) = ComputerTrialWire.ParseClaim(response.Bytes);
        // After a 200, a claim that is not committed, has no licence or fails
        // licenses.ValidateAsync is reported as indeterminate, not denied.
        if (!committed || license is null || !await licenses.ValidateAsync(license)) return ComputerTrialImportResult.ImportIndeterminate();
        return ComputerTrialImportResult.FromClaim(current(), license);
    }
}
