using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cytetec.Licensing;
public static class CytetecKeys
{
    /// <summary>
    /// SubjectPublicKeyInfo of the Cytetec P-256 verification key ("cytetec-2026-v2"). This source
    /// holds no key, so it is empty and every check against it fails closed.
    /// </summary>
    public static byte[] PublicKey { get; } = [];
    public static ECDsa CreateDefaultPublicKey()
    {
        if (PublicKey.Length == 0) throw new CryptographicException("No Cytetec verification key is installed.");
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(PublicKey, out _);
        return key;
    }
}
public static class CytetecSigner
{
    /// <summary>
    /// Verifies {"payload": object, "signature": base64} with ECDSA P-256/SHA-256 (r||s) over the
    /// payload's compact serialization. The envelope handed out holds only the signed payload.
    /// </summary>
    public static bool TryVerifyCanonicalEnvelope(byte[] bytes, byte[] publicKey, [NotNullWhen(true)] out JsonDocument? envelope)
    {
        envelope = null;
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out var read);
            if (read != publicKey.Length || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") return false;
            using var document = KeygenMachineLicense.Parse(bytes);
            var root = document.RootElement;
            if (root.EnumerateObject().Count() != 2 || root.GetProperty("payload").ValueKind != JsonValueKind.Object) return false;
            var payload = JsonSerializer.SerializeToUtf8Bytes(root.GetProperty("payload"));
            if (!key.VerifyData(payload, Convert.FromBase64String(KeygenMachineLicense.String(root, "signature")), HashAlgorithmName.SHA256)) return false;
            envelope = JsonDocument.Parse("{\"payload\":" + Encoding.UTF8.GetString(payload) + "}");
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or ArgumentException or KeyNotFoundException or CryptographicException) { return false; }
    }
}
