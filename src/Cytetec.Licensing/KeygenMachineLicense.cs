/*
 * Checks an offline machine file entirely locally. It strips the BEGIN/END armor and
 * base64-decodes a JSON wrapper. It verifies an Ed25519 signature over "machine/" plus the
 * wrapper's still-encoded body. Only then does it decode the body and compare its relationships,
 * fingerprint, license flags and time window against the KeygenTrust supplied at construction.
 * Validate converts the listed parse, decode and crypto exceptions raised anywhere in Verify into
 * an Invalid result. Parse rejects duplicate JSON property names and Decode rejects noncanonical
 * base64, so any accepted file has a single reading.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cytetec.Licensing;
public sealed class KeygenMachineLicense
{
    /// <summary>
    /// Limit on the certificate's UTF-8 byte count (128 KiB), checked before any trimming or
    /// decoding.
    /// </summary>
    public const int MaximumBytes = 131072;
    private KeygenTrust _trust;
    public KeygenMachineLicense(KeygenTrust trust) { _trust = trust; }
    /// <summary>
    /// Cheap format probe: it looks only at the begin marker after a leading BOM or whitespace, and
    /// checks neither the end marker nor the signature.
    /// </summary>
    public static bool IsMachineFile(string text) => text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("-----BEGIN MACHINE FILE-----", StringComparison.Ordinal);
    /// <summary>
    /// Exception-path results carry no KeygenLicenseDetails. The caller passes now, so
    /// clock-dependent checks use that value rather than reading the system clock.
    /// </summary>
    public LicenseValidationResult Validate(string certificate, string fingerprint, DateTimeOffset now)
    {
        try { return Verify(certificate, fingerprint, now); }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or ArgumentException or KeyNotFoundException or CryptographicException or OverflowException) { return new(LicenseStatus.Invalid, "The Keygen machine file is malformed, unsupported or untrusted.", null, 0); }
    }
    private LicenseValidationResult Verify(string certificate, string fingerprint, DateTimeOffset now)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(certificate) > MaximumBytes || string.IsNullOrWhiteSpace(fingerprint)) return Invalid("The machine file or local device identity is invalid.");
        var text = certificate.Trim('\uFEFF', ' ', '\r', '\n', '\t');
        if (!text.StartsWith("-----BEGIN MACHINE FILE-----", StringComparison.Ordinal) || !text.EndsWith("-----END MACHINE FILE-----", StringComparison.Ordinal)) return Invalid("A Keygen machine certificate is required.");
        const string beginLine = "-----BEGIN MACHINE FILE-----", endLine = "-----END MACHINE FILE-----";
        // The text between the markers may contain line breaks, so whitespace is dropped before
        // strict base64 decoding. The wrapper stays alive until Verify returns.
        using var wrapper = Parse(Decode(text[beginLine.Length..^endLine.Length], allowWhitespace: true));
        var root = wrapper.RootElement;
        if (String(root, "alg") != "base64+ed25519") return Invalid("Unsupported machine file signing algorithm.");
        var encoded = String(root, "enc");
        var signature = Decode(String(root, "sig"));
        var publicKey = Convert.FromHexString(_trust.PublicKeyHex);
        // The signature covers the encoded enc string itself, so the body is authenticated before
        // it is decoded or parsed.
        var signingInput = System.Text.Encoding.UTF8.GetBytes("machine/" + encoded);
        // The size checks (32-byte key, 64-byte signature) come before Verify, which reads fixed
        // lengths from offset 0.
        if (publicKey.Length != 32 || signature.Length != 64 || !Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, signingInput, 0, signingInput.Length)) return Invalid("The Keygen machine file signature is invalid.");
        using var body = Parse(Decode(encoded));
        var payload = body.RootElement;
        var data = payload.GetProperty("data");
        if (String(data, "type") != "machines" || !Guid.TryParse(String(data, "id"), out _)) return Invalid("The certificate does not contain a machine.");
        // Other included resource types are ignored, but zero licenses or two licenses both fail
        // the next check.
        var licenses = payload.GetProperty("included").EnumerateArray().Where(x => String(x, "type") == "licenses").ToArray();
        if (licenses.Length != 1) return Invalid("The machine file must include exactly one license.");
        var license = licenses[0];
        var licenseAttributes = license.GetProperty("attributes");
        var machineAttributes = data.GetProperty("attributes");
        // Each relationship id must match the trust settings, and the machine's license
        // relationship must equal the included license's id, tying the two resources together.
        if (Relationship(data, "account") != _trust.AccountId || Relationship(license, "account") != _trust.AccountId ||
            Relationship(data, "product") != _trust.ProductId || Relationship(license, "product") != _trust.ProductId ||
            Relationship(license, "policy") != _trust.PolicyId ||
            Relationship(data, "environment") != _trust.EnvironmentId || Relationship(license, "environment") != _trust.EnvironmentId ||
            Relationship(data, "license") != String(license, "id")) return Invalid("The machine file belongs to a different product, policy or environment.");
        // Ordinal, case-sensitive comparison of the machine's bound fingerprint with the local
        // one.
        if (!string.Equals(String(machineAttributes, "fingerprint"), fingerprint, StringComparison.Ordinal)) return Invalid("This license is bound to a different computer or Windows account.");
        // Accepted only when the license is not suspended, needs no check-in, the machine needs no
        // heartbeat, strict is on, floating is off, and maxMachines is exactly 1. A missing flag
        // throws and ends as Invalid.
        if (licenseAttributes.GetProperty("suspended").GetBoolean() || licenseAttributes.GetProperty("requireCheckIn").GetBoolean() || machineAttributes.GetProperty("requireHeartbeat").GetBoolean() ||
            !licenseAttributes.GetProperty("strict").GetBoolean() || licenseAttributes.GetProperty("floating").GetBoolean() || licenseAttributes.GetProperty("maxMachines").GetInt32() != 1) return Invalid("This license does not meet Monitor's offline single-computer policy.");
        var meta = payload.GetProperty("meta");
        var issued = Utc(meta, "issued"); var meaning = Utc(meta, "expiry"); var license_expiry = Utc(licenseAttributes, "expiry"); var assignment = Utc(machineAttributes, "created");
        // Requires machine created ≤ issued < file expiry, license expiry after creation, and a
        // positive ttl.
        if (issued < assignment || meaning <= issued || license_expiry <= assignment || meta.GetProperty("ttl").GetInt64() <= 0) return Invalid("The machine file has an invalid time window.");
        // The earlier expiry wins: if the license ends in 30 days and the file in 14, effective is
        // 14 days away.
        var effective = license_expiry < meaning ? license_expiry : meaning;
        var details = new KeygenLicenseDetails(String(license, "id"), String(data, "id"), _trust.ProductId, effective, meaning, _trust.IsTest, issued);
        // Reached when the local clock is behind the issue time.
        if (now < issued) return new(LicenseStatus.NotYetValid, $"The machine file is not yet valid (issued {(issued - now).TotalSeconds:F1} seconds ahead). Check the computer clock.", null, 0, details);
        if (now >= effective) return new(LicenseStatus.Expired, "The Keygen license or offline machine file has expired.", null, 0, details);
        // Whole days are floored, so 2.9 days left reports 2.
        var days = (int)Math.Max(0, Math.Floor((effective - now).TotalDays));
        return new(LicenseStatus.Valid, (_trust.IsTest ? "Keygen test license" : "Keygen license") + $" verified offline: {days} days remaining.", null, days, details);
    }
    private static LicenseValidationResult Invalid(string message) => new(LicenseStatus.Invalid, message, null, 0);
    internal static JsonDocument Parse(byte[] bytes)
    {
        // MaxDepth 32 bounds nesting.
        var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        // If the duplicate scan throws, the document is disposed before rethrowing. On success the
        // caller owns disposal.
        try { RejectDuplicates(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }
    private static void RejectDuplicates(JsonElement element)
    {
        // Recursive walk. Names are compared ordinally, so "a" and "A" count as distinct.
        if (element.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new JsonException("Duplicate property."); RejectDuplicates(property.Value); } }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) RejectDuplicates(item);
    }
    private static byte[] Decode(string value, bool allowWhitespace = false)
    {
        var normalized = allowWhitespace ? new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()) : value;
        var bytes = Convert.FromBase64String(normalized);
        // The round-trip rejects any alternate spelling: "QR==" decodes to the same byte as "QQ=="
        // but re-encodes as "QQ==", so it fails.
        if (Convert.ToBase64String(bytes) != normalized) throw new FormatException("Noncanonical encoding.");
        return bytes;
    }
    /// <summary>
    /// A JSON null throws JsonException here, and a non-string value makes GetString throw
    /// InvalidOperationException.
    /// </summary>
    internal static string String(JsonElement element, string name) => element.GetProperty(name).GetString() ?? throw new JsonException("Missing string.");
    /// <summary>
    /// Reads relationships.&lt;name&gt;.data.id.
    /// </summary>
    internal static string Relationship(JsonElement element, string name) => String(element.GetProperty("relationships").GetProperty(name).GetProperty("data"), "id");
    private static DateTimeOffset Utc(JsonElement element, string name)
    {
        var text = String(element, name);
        // Needs a literal Z suffix and a zero offset, so "+00:00" is rejected.
        if (!text.EndsWith('Z') || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) || value.Offset != TimeSpan.Zero) throw new FormatException("UTC required.");
        return value;
    }
}
/// <summary>
/// Keygen's Ed25519 verification key (hex) and the account, product, policy and environment a
/// machine file must belong to.
/// </summary>
public sealed record KeygenTrust(string PublicKeyHex, string AccountId, string ProductId, string PolicyId, string EnvironmentId, bool IsTest);
/// <summary>
/// EffectiveExpiryUtc is the earlier of the license and machine-file expiries, and
/// MachineFileExpiryUtc is the file's meta expiry.
/// </summary>
public sealed record KeygenLicenseDetails(string LicenseId, string MachineId, string ProductId, DateTimeOffset EffectiveExpiryUtc, DateTimeOffset MachineFileExpiryUtc, bool IsTest, DateTimeOffset IssuedUtc);
