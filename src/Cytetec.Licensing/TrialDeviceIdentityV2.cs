/*
 * Derives a hash-only identity for a computer from its system UUID plus one auxiliary serial, and
 * turns it into wire evidence. Evaluate rejects placeholder or ambiguous hardware values and
 * prefers the board serial, falling back to the system identifying number. The identity keeps only
 * domain-separated SHA-256 digests, and FromTransportDigests rebuilds one from digests by
 * recomputing the binding. The wire class hashes a fixed JSON envelope, and TrialLicenseBinding
 * checks that a license payload has the exact shape of a computer trial.
 */
using System.Security.Cryptography;
using System.Text;
namespace Cytetec.Licensing;
public enum TrialDeviceQuality { ReliableCombination, InvalidUuid, MissingAuxiliary, AmbiguousBoard }
public enum TrialAuxiliaryKind { BoardSerial, SystemIdentifyingNumber }
public sealed record TrialDeviceEvaluation(TrialDeviceQuality Quality, TrialDeviceIdentityV2? Identity);
public sealed class TrialDeviceIdentityV2
{
    public const string Scheme="trial-device-v2", Product="Cytetec CAN Monitor";
    public string UuidDigest { get; }
    public TrialAuxiliaryKind AuxiliaryKind { get; }
    public string AuxiliaryDigest { get; }
    public string BindingDigest { get; }
    /// <summary>
    /// With suppliedDigests the arguments are used as ready digests; otherwise raw values are
    /// hashed. The binding covers the UUID digest, kind name and auxiliary digest joined by colons.
    /// </summary>
    TrialDeviceIdentityV2(string uuid,TrialAuxiliaryKind kind,string serial,bool suppliedDigests=false)
    {
        UuidDigest = suppliedDigests ? uuid : Digest("uuid",uuid);
        AuxiliaryKind=kind; AuxiliaryDigest = suppliedDigests ? serial : Digest(kind.ToString(),serial);
        BindingDigest=Digest("binding",UuidDigest+":" +kind+":" +AuxiliaryDigest);
    }
    internal static TrialDeviceIdentityV2 FromTransportDigests(string uuidDigest,TrialAuxiliaryKind kind,string auxiliaryDigest,string bindingDigest)
    {
        if(!IsHex64(uuidDigest)||!IsHex64(auxiliaryDigest)||!IsHex64(bindingDigest)||kind is not(TrialAuxiliaryKind.BoardSerial or TrialAuxiliaryKind.SystemIdentifyingNumber)) throw new ArgumentException("Canonical v2 identity digests required.");
        var identity=new TrialDeviceIdentityV2(uuidDigest,kind,auxiliaryDigest,true);
        // The binding is recomputed from the given parts and compared in fixed time, so a binding
        // digest that does not belong to these parts is rejected.
        if(!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(identity.BindingDigest),Convert.FromHexString(bindingDigest))) throw new ArgumentException("Inconsistent v2 binding digest.");
        return identity;
    }
    public static TrialDeviceEvaluation Evaluate(string? systemUuid,IEnumerable<string?> hostBoardSerials,string? systemIdentifyingNumber)
    {
        // The UUID must be at most 64 characters, parse as a Guid, and not be all zeros or all F.
        if(systemUuid?.Length>64||!Guid.TryParse(systemUuid?.Trim(),out Guid uuid)||uuid==Guid.Empty||uuid==Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff")) return new(TrialDeviceQuality.InvalidUuid,null);
        // Take(17) stops enumeration early; more than 16 entries count as ambiguous before any
        // normalizing.
        var values=(hostBoardSerials??Array.Empty<string?>()).Take(17).ToArray(); if(values.Length>16) return new(TrialDeviceQuality.AmbiguousBoard,null);
        var boards=values.Select(NormalizeSerial).Where(s=>s!=null).Distinct(StringComparer.Ordinal).ToArray();
        // Repeats of one serial collapse under Distinct, but two different usable serials are
        // ambiguous rather than one being picked.
        if(boards.Length>1) return new(TrialDeviceQuality.AmbiguousBoard,null);
        string? board=boards.SingleOrDefault(); var kind=TrialAuxiliaryKind.BoardSerial; if(board==null){board=NormalizeSerial(systemIdentifyingNumber);kind=TrialAuxiliaryKind.SystemIdentifyingNumber;}
        if(board==null) return new(TrialDeviceQuality.MissingAuxiliary,null);
        // The UUID is rewritten in upper-case hyphenated form, so braces or lower case give the
        // same digest.
        return new(TrialDeviceQuality.ReliableCombination,new(uuid.ToString("D").ToUpperInvariant(),kind,board));
    }
    static string? NormalizeSerial(string? value)
    {
        if(value==null||value.Length>256||value.Any(char.IsControl)) return null;
        // Normalize throws ArgumentException on invalid Unicode such as a lone surrogate, which is
        // treated as no serial.
        string normalized; try{normalized=value.Normalize(NormalizationForm.FormC).Trim().ToUpperInvariant();}catch(ArgumentException){return null;}
        if(normalized.Length<3||normalized.Length>128) return null;
        var allowed=new string(normalized.Where(char.IsLetterOrDigit).ToArray());
        // The placeholder test looks only at letters and digits, so "To Be Filled By O.E.M."
        // becomes TOBEFILLEDBYOEM and is rejected. The returned value still keeps its spaces and
        // punctuation.
        if(allowed.Length==0||allowed.All(c=>c=='0')||allowed.All(c=>c=='F')||allowed is "UNKNOWN" or "NONE" or "NA" or "NOTAPPLICABLE" or "DEFAULTSTRING" or "NOTSPECIFIED" or "SERIALNUMBER" or "SYSTEMSERIALNUMBER" or "TOBEFILLEDBYOEM" or "123456789" or "1234567890" or "0123456789") return null;
        return normalized;
    }
    /// <summary>
    /// Scheme, product and field name are prefixed with newlines, so the same value under different
    /// fields gives different digests.
    /// </summary>
    static string Digest(string field,string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Scheme+"\n"+Product+"\n"+field+"\n"+value)));
    public override string ToString()=>"trial-device-v2 [device digests redacted]";
    /// <summary>
    /// Accepts only 64 upper-case hex characters and rejects all-zero and all-F values.
    /// </summary>
    internal static bool IsHex64(string? value)=>value!=null&&value.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'))&&value.Any(c=>c!='0')&&value.Any(c=>c!='F');
}
public static class TrialDeviceIdentityWire
{
    public const int SchemaVersion=2,MaximumBytes=4096; static readonly HashSet<string> Fields=new(StringComparer.Ordinal){"schemaVersion","product","bindingScheme","uuidDigest","auxiliaryKind","auxiliaryDigest","bindingDigest"};
    public static byte[] Encode(TrialDeviceIdentityV2 identity)
    {
        // Property names and their order form the encoded bytes that Current hashes, so renaming
        // or reordering changes every evidence digest.
        ArgumentNullException.ThrowIfNull(identity); return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{schemaVersion=2,product=TrialDeviceIdentityV2.Product,bindingScheme=TrialDeviceIdentityV2.Scheme,uuidDigest=identity.UuidDigest,auxiliaryKind=identity.AuxiliaryKind.ToString(),auxiliaryDigest=identity.AuxiliaryDigest,bindingDigest=identity.BindingDigest});
    }
    /// <summary>
    /// The evidence sent for this computer: schema version, SHA-256 of its encoding and its binding
    /// digest; null when the identity's digests are not canonical.
    /// </summary>
    public static TrialDeviceEvidence? Current(TrialDeviceIdentityV2 identity)
    {
        // Round-tripping through FromTransportDigests revalidates the digests; an inconsistent
        // identity yields null instead of evidence.
        try{identity=TrialDeviceIdentityV2.FromTransportDigests(identity.UuidDigest,identity.AuxiliaryKind,identity.AuxiliaryDigest,identity.BindingDigest);}catch(ArgumentException){return null;}
        return new(SchemaVersion,Convert.ToHexString(SHA256.HashData(Encode(identity))),identity.BindingDigest);
    }
    static System.IO.InvalidDataException Rejected()=>new("Unsupported device identity envelope.");
}
public sealed record TrialDeviceEvidence(int EvidenceVersion,string EvidenceDigest,string BindingDigest);
public static class TrialLicenseBinding
{
    /// <summary>
    /// LicenseId must be "trial-" plus 64 upper-case hex (70 characters). Capping NotBefore keeps
    /// AddDays(30) from overflowing, the period must be exactly 30 days, and the only entitlement
    /// allowed is "can.monitor.*".
    /// </summary>
    public static bool IsComputerTrial(LicensePayload p)=>p.BindingScheme==TrialDeviceIdentityV2.Scheme && p.Product==TrialDeviceIdentityV2.Product && p.Edition=="Trial" && p.GraceDays==0 && p.AllowedMajorVersion==1 && p.LicenseId?.Length==70 && p.LicenseId.StartsWith("trial-",StringComparison.Ordinal) && p.LicenseId[6..].All(Hex) && p.DeviceFingerprintHash?.Length==64 && p.DeviceFingerprintHash.All(Hex) && p.NotBeforeUtc.Offset==TimeSpan.Zero && p.ExpiresAtUtc.Offset==TimeSpan.Zero && p.IssuedAtUtc.Offset==TimeSpan.Zero && p.IssuedAtUtc>=p.NotBeforeUtc && p.IssuedAtUtc<p.ExpiresAtUtc && p.NotBeforeUtc<=DateTimeOffset.MaxValue.AddDays(-30)&&p.ExpiresAtUtc==p.NotBeforeUtc.AddDays(30)&&p.Entitlements!=null&&p.Entitlements.SequenceEqual(new[]{"can.monitor.*"});
    static bool Hex(char c)=>(c>='0'&&c<='9')||(c>='A'&&c<='F');
}
