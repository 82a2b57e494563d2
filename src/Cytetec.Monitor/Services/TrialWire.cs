using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

public enum TrialLifecycleState { Authorized, Suspended, TrialExpired, Revoked }

internal static class JsonElementExtensions
{
    /// <summary>
    /// True for an object whose property names are exactly the given ones.
    /// </summary>
    public static bool Exact(this JsonElement r, params string[] fields)
    {
        // Sorting both sides ordinally makes the check independent of order but case-sensitive. A
        // repeated property name makes the counts differ, so it fails, and an empty field list
        // matches only {}.
        return r.ValueKind == JsonValueKind.Object && r.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal)
            .SequenceEqual(fields.Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// The named string (null for JSON null); any other kind throws.
    /// </summary>
    public static string? Text(this JsonElement r, string name) => r.GetProperty(name).GetString();

    /// <summary>
    /// The named timestamp, accepted only in the form yyyy-MM-ddTHH:mm:ss[.fffffff]Z.
    /// </summary>
    public static DateTimeOffset Utc(this JsonElement r, string name) =>
        DateTimeOffset.TryParseExact(r.Text(name), "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value : throw new FormatException("UTC_TIMESTAMP_REQUIRED");
}

/// <summary>
/// Signed replies of the computer-trial and paid-activation calls. Each is the envelope
/// CytetecSigner verifies; its payload is a flat object with exactly the listed properties.
/// </summary>
internal static class ComputerTrialWire
{
    /// <summary>
    /// This is the exact property set ReadTrial demands. A reply with one property more or fewer is
    /// refused, so a new reply field must be added here too.
    /// </summary>
    private static readonly string[] TrialNames = ["contractId", "requestRef", "sessionRef", "trialRef", "licenseId", "keyId",
        "publicKeySha256", "deviceFingerprintHash", "startsUtc", "expiresUtc", "trialDays", "graceDays", "signedRequest",
        "enrollmentCycleRef", "publicPackageRef", "licenseSelection", "offerRef", "pricebookVersionRef", "decisionSetRef",
        "requestDigestHex"];
    /// <summary>
    /// Order matters, because PaidPayload pairs these by position with the binding values it lists
    /// in the same order.
    /// </summary>
    private static readonly string[] PaidRefs = ["unitRef", "deviceRef", "confirmationRef", "offerRef", "enrollmentCycleRef",
        "publicPackageRef", "licenseSelection", "pricebookVersionRef", "decisionSetRef"];

    /// <summary>
    /// A reply that cannot be read or verified leaves the original result Unknown. One that reads
    /// but echoes another request, or fails the device and key check, is Invalid.
    /// </summary>
    internal static ComputerTrialObservation ParseConfirmation(byte[] bytes, ComputerTrialRequest original, string fingerprint, string keyId, string keyHash)
    {
        try
        {
            var (request, trial) = ReadTrial(bytes);
            return request == original && trial.IsValid(fingerprint, keyId, keyHash)
                ? new(ComputerTrialClientState.Confirmed, "TRIAL_CONFIRMED", trial)
                : new(ComputerTrialClientState.Invalid, "TRIAL_CONFIRMATION_MISMATCH");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        { return new(ComputerTrialClientState.Unknown, "TRIAL_ORIGINAL_RESULT_UNKNOWN"); }
    }

    /// <summary>
    /// There is no request to compare here, so the request is taken from the reply itself. Only the
    /// device and key check decides between Confirmed and Invalid.
    /// </summary>
    internal static ComputerTrialRecoveryObservation ParseRecovery(byte[] bytes, string fingerprint, string keyId, string keyHash)
    {
        try
        {
            var (request, trial) = ReadTrial(bytes);
            return trial.IsValid(fingerprint, keyId, keyHash)
                ? new(ComputerTrialClientState.Confirmed, "TRIAL_ORIGINAL_RECOVERED", request, trial)
                : new(ComputerTrialClientState.Invalid, "TRIAL_RECOVERY_MISMATCH");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        { return new(ComputerTrialClientState.Unknown, "TRIAL_RECOVERY_UNKNOWN"); }
    }

    /// <summary>
    /// Committed only for {contractId: "computer-trial-claim-v1", status: "Committed", license}.
    /// </summary>
    internal static (bool Committed, string? License) ParseClaim(byte[] bytes)
    {
        try
        {
            // Any failure, including an unverified reply, gives (false, null), the same as a reply
            // that is not committed.
            using var envelope = HttpTransport.ReadEnvelope(bytes, false);
            var r = envelope.RootElement.GetProperty("payload");
            return r.Exact("contractId", "status", "license") && r.Text("contractId") == "computer-trial-claim-v1" &&
                r.Text("status") == "Committed" && r.Text("license") is { } license && !string.IsNullOrWhiteSpace(license)
                ? (true, license) : (false, null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        { return (false, null); }
    }

    internal static MonitorPaidSigned? ParsePaid(byte[] bytes, MonitorPaidConfirmationBinding binding, byte[] digest, string offlineKeyId, string offlineKeySpkiHash, DateTimeOffset requestedUtc, DateTimeOffset nowUtc)
    {
        try
        {
            // ToHexString gives uppercase, so the reply must carry the digest in uppercase hex; a
            // 32-byte digest becomes 64 characters.
            var requestId = Convert.ToHexString(digest);
            var r = PaidPayload(bytes, binding, requestId);
            var expires = r.Utc("expiresUtc");
            // Only a Preflighted reply yields a key here; Submitted or any other status returns
            // null. The expiry must lie after now and not before the request time.
            return r.Text("status") == "Preflighted" && r.Text("keyId") == offlineKeyId && r.Text("keySpkiSha256") == offlineKeySpkiHash &&
                r.Text("licenseKey") is { } key && !string.IsNullOrWhiteSpace(key) && expires > nowUtc && expires >= requestedUtc
                ? new(requestId, key, expires) : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        { return null; }
    }

    /// <summary>
    /// True once the service reports the activation submitted, false while it is only preflighted;
    /// an unverifiable or foreign reply throws.
    /// </summary>
    internal static bool PaidAuthority(byte[] bytes, MonitorPaidConfirmationBinding binding, string requestId) =>
        PaidPayload(bytes, binding, requestId).Text("status") switch
        {
            "Submitted" => true, "Preflighted" => false,
            _ => throw new FormatException("PAID_STATUS_INVALID")
        };

    private static (ComputerTrialRequest Request, ConfirmedComputerTrial Trial) ReadTrial(byte[] bytes)
    {
        // The document is disposed on return, so every value is taken out as strings and numbers
        // before then.
        using var envelope = HttpTransport.ReadEnvelope(bytes, false);
        var r = envelope.RootElement.GetProperty("payload");
        // signedRequest must be 1 to 8192 printable ASCII characters (space to tilde), so it holds
        // no line breaks. The digest must be 64 hex characters (32 bytes) that survive a round
        // trip through ToHexString, which only uppercase does: lowercase ab comes back as AB and
        // fails.
        if (!r.Exact(TrialNames) || r.Text("contractId") != ConfirmedComputerTrial.Version ||
            r.Text("signedRequest") is not { Length: > 0 and <= 8192 } signed || !signed.All(c => c is >= ' ' and <= '~') ||
            r.Text("requestDigestHex") is not { Length: 64 } digest || Convert.ToHexString(Convert.FromHexString(digest)) != digest)
            throw new FormatException("TRIAL_REPLY_SHAPE_INVALID");
        // Each reference must be a non-null string that ConfirmedComputerTrial.Reference accepts.
        // sessionRef passes this check for both the request and the trial.
        string Ref(string name) => r.Text(name) is { } s && ConfirmedComputerTrial.Reference(s) ? s : throw new FormatException("TRIAL_REFERENCE_INVALID");
        return (new(Ref("requestRef"), Ref("sessionRef")), new(ConfirmedComputerTrial.Version, r.Text("trialRef")!, r.Text("licenseId")!,
            r.Text("keyId")!, r.Text("publicKeySha256")!, r.Text("deviceFingerprintHash")!, r.Utc("startsUtc"), r.Utc("expiresUtc"),
            r.GetProperty("trialDays").GetInt32(), r.GetProperty("graceDays").GetInt32())
        {
            SessionRef = Ref("sessionRef"), SignedRequest = signed, EnrollmentCycleRef = Ref("enrollmentCycleRef"),
            PublicPackageRef = Ref("publicPackageRef"), LicenseSelection = Ref("licenseSelection"), OfferRef = Ref("offerRef"),
            PricebookVersionRef = Ref("pricebookVersionRef"), DecisionSetRef = Ref("decisionSetRef"),
            RequestDigestSha256 = Convert.FromHexString(digest)
        });
    }

    /// <summary>
    /// The payload of a paid-activation reply that repeats this binding's references and request digest.
    /// </summary>
    private static JsonElement PaidPayload(byte[] bytes, MonitorPaidConfirmationBinding b, string requestId)
    {
        using var envelope = HttpTransport.ReadEnvelope(bytes, false);
        var r = envelope.RootElement.GetProperty("payload");
        string[] values = [b.UnitRef, b.DeviceRef, b.ConfirmationRef, b.OfferRef, b.EnrollmentCycleRef, b.PublicPackageRef,
            b.LicenseSelection, b.PricebookVersionRef, b.DecisionSetRef];
        // Sixteen properties are required: the nine references plus seven fields. A failure throws
        // InvalidOperationException, which ParsePaid turns into null but PaidAuthority lets
        // through to its caller.
        if (!r.Exact([.. PaidRefs, "contractId", "status", "requestDigestHex", "keyId", "keySpkiSha256", "licenseKey", "expiresUtc"]) ||
            r.Text("contractId") != "paid-activation-v1" || r.Text("requestDigestHex") != requestId ||
            !PaidRefs.Zip(values).All(p => r.Text(p.First) == p.Second))
            throw new InvalidOperationException("PAID_REPLY_MISMATCH");
        // Clone copies the element out of the document, which is disposed when this method
        // returns; without it the caller would read a disposed document.
        return r.Clone();
    }
}

/// <summary>
/// Payloads of the enrollment calls, already verified by the caller. A step reply is
/// "trial-enrollment-reply-v1", a history read "trial-enrollment-history-v1"; both name the path,
/// the computer and the key.
/// </summary>
internal static class TrialEnrollmentWire
{
    /// <summary>
    /// Every failure, whether unreadable, foreign or refused by commit, gives the same Unknown
    /// reply; there is no separate mismatch state here.
    /// </summary>
    internal static MonitorEnrollmentReply ParseReply(byte[] bytes, string path, string? operation, JsonElement payload, string fingerprint, string? requiredCode,
        Func<string, string?, string, DateTimeOffset, bool> commit, string? reference, string keyId, string keyHash)
    {
        try
        {
            var r = payload;
            // sessionRef and challengeRef name the property to return; any other reference (pending
            // calls) is the challengeRef value the reply must carry.
            var name = reference is null or "sessionRef" or "challengeRef" ? reference : "challengeRef";
            string[] names = ["contractId", "path", "operation", "code", "computerHash", "keyId", "publicKeySha256", "acceptedUtc"];
            // With no code given, the required code follows the last path segment, so a path
            // ending in /register needs MAIL_CONTACT_REQUEST_RECORDED. Any other segment accepts
            // any well-formed code, and a path without '/' is taken whole.
            requiredCode ??= path[(path.LastIndexOf('/') + 1)..] switch
            {
                "register" => "MAIL_CONTACT_REQUEST_RECORDED", "challenges" => "MAIL_CHALLENGE_REQUEST_RECORDED",
                "verify" => "MAILBOX_VERIFIED", _ => null
            };
            // With no operation expected, any well-formed reference is accepted and handed to
            // commit as the operation.
            if (!r.Exact(name is null ? names : [.. names, name]) || r.Text("contractId") != "trial-enrollment-reply-v1" ||
                r.Text("path") != path || r.Text("operation") is not { } op || (operation is null ? !ConfirmedComputerTrial.Reference(op) : op != operation) ||
                r.Text("code") is not { } code || !Code(code) || requiredCode is not null && code != requiredCode ||
                r.Text("computerHash") != fingerprint || r.Text("keyId") != keyId || r.Text("publicKeySha256") != keyHash)
                return Unknown();
            var value = name is null ? null : r.Text(name);
            // The returned reference must be well formed. For a pending call it must also equal
            // the challenge value passed in.
            if (name is not null && (!ConfirmedComputerTrial.Reference(value!) || name != reference && value != reference))
                return Unknown();
            // acceptedUtc is parsed only here, and a malformed time throws and ends as Unknown.
            // commit gets an empty string when no reference was asked for, and a false from it
            // also means Unknown.
            return commit(code, op, value ?? "", r.Utc("acceptedUtc")) ? new("Confirmed", code, value) : Unknown();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        { return Unknown(); }
    }

    internal static MonitorEnrollmentReply Unknown() => new("Unknown", "TRIAL_ENROLLMENT_UNKNOWN");

    internal static MonitorTrialPendingHistory ParseHistory(byte[] bytes, string path, string kind, string originalOperation, string expectedSession, string? challenge,
        JsonElement payload, string fingerprint, string keyId, string keyHash)
    {
        try
        {
            var r = payload;
            // challengeRef must equal challenge exactly, so with no challenge the reply must carry
            // JSON null. version must be a positive integer that fits in 64 bits.
            if (!r.Exact("contractId", "path", "sessionRef", "kind", "operation", "challengeRef", "code", "receiptRef", "version",
                    "computerHash", "keyId", "publicKeySha256") || r.Text("contractId") != "trial-enrollment-history-v1" ||
                r.Text("path") != path || r.Text("sessionRef") != expectedSession || r.Text("kind") != kind ||
                r.Text("operation") != originalOperation || r.Text("challengeRef") != challenge ||
                r.Text("code") is not { } code || !Code(code) || r.Text("receiptRef") is not { } receipt || !ConfirmedComputerTrial.Reference(receipt) ||
                r.GetProperty("version").GetInt64() is var version && version <= 0 ||
                r.Text("computerHash") != fingerprint || r.Text("keyId") != keyId || r.Text("publicKeySha256") != keyHash)
                return UnknownHistory(kind, originalOperation);
            return new("Confirmed", kind, originalOperation, code, receipt, version, challenge);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        { return UnknownHistory(kind, originalOperation); }
    }

    internal static MonitorTrialPendingHistory UnknownHistory(string kind, string originalOperation) => new("Unknown", kind, originalOperation);

    /// <summary>
    /// The result is challenge- followed by 64 uppercase hex characters, 74 in all, hashed from the
    /// three parts joined with '|'.
    /// </summary>
    internal static string PendingChallenge(string tokenHash, string operation, string action) =>
        "challenge-" + Evidence.Sha256(tokenHash + "|" + operation + "|" + action);

    /// <summary>
    /// A code is 1 to 64 characters of A-Z, 0-9 and underscore; lowercase is refused.
    /// </summary>
    private static bool Code(string code) => code.Length is > 0 and <= 64 && code.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_');
}

/// <summary>
/// Request bodies of the pending (bootstrap-token) enrollment calls. The token is never part of a
/// body; the client sends it as the bearer.
/// </summary>
internal static class Evidence
{
    internal static object EmptyBootstrap(string kind, string originalOperation, string? challenge) =>
        new { kind, operation = originalOperation, challengeRef = challenge };

    /// <summary>
    /// This is the uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    internal static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// The anonymous member names become the JSON property names, so renaming one changes the body
    /// sent.
    /// </summary>
    internal static object PendingRegister(string operation, string mailbox, MonitorTrialABootstrap a) =>
        new { operation, sessionRef = a.SessionRef, computerHash = a.ComputerHash, email = mailbox };

    internal static object PendingChallenge(string operation, MonitorTrialABootstrap a) =>
        new { operation, sessionRef = a.SessionRef, computerHash = a.ComputerHash };

    internal static object PendingVerify(string operation, string challenge, string code, MonitorTrialABootstrap a) =>
        new { operation, sessionRef = a.SessionRef, computerHash = a.ComputerHash, challenge, code };
}

internal static class HttpTransport
{
    internal static JsonElement ReadEvidence(object body, string path, bool ok) => JsonSerializer.SerializeToElement(body);

    internal static int Ceiling(string operation) => 2048;

    /// <summary>
    /// The verified envelope ({"payload": ...}); unless nested, every payload value must be a
    /// scalar. Throws InvalidOperationException when the reply is not verified.
    /// </summary>
    internal static JsonDocument ReadEnvelope(byte[] bytes, bool nested)
    {
        // Nothing is read from an unverified reply. The parsers above catch this exception and end
        // as Unknown, Invalid-free false, or null.
        if (!CytetecSigner.TryVerifyCanonicalEnvelope(bytes, CytetecKeys.PublicKey, out var envelope))
            throw new InvalidOperationException("TRIAL_REPLY_UNVERIFIED");
        // When not nested, the payload must be an object, because EnumerateObject throws
        // otherwise, and every value in it must be a scalar.
        if (nested || envelope.RootElement.GetProperty("payload").EnumerateObject()
                .All(p => p.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)))
            return envelope;
        // Dispose before throwing, since the caller never receives this document; on success the
        // caller owns and disposes it.
        envelope.Dispose();
        throw new InvalidOperationException("TRIAL_REPLY_NESTED");
    }
}
