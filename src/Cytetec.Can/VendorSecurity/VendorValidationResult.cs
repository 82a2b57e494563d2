/*
 * Holds the outcome of a native library check: success carries path, architecture, version, hash
 * and signer, while failure keeps path, reason and any architecture already read.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cytetec.Can.VendorSecurity;

/// <summary>Result of a native library pre-validation check.</summary>
public sealed record VendorValidationResult(
    bool IsSuccess,
    string ResolvedPath,
    PeArchitecture Architecture,
    string? FileVersion,
    string? ProductName,
    string Sha256,
    bool HasAuthenticodeSignature,
    string? SignerSubject,
    string FailureReason)
{
    /// <summary>
    /// Failures get an empty hash, no signature, null version fields and Unknown architecture
    /// unless the caller passes one.
    /// </summary>
    public static VendorValidationResult Failed(string path, string reason, PeArchitecture arch = PeArchitecture.Unknown) =>
        new(false, path, arch, null, null, string.Empty, false, null, reason);
}
