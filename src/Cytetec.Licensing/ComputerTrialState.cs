using System.Text.RegularExpressions;
namespace Cytetec.Licensing;
/// <summary>
/// Valid only when the format is v1, key and fingerprint equal the expected values, both times are
/// UTC, and the span is exactly 30 days with zero grace.
/// </summary>
public sealed record ConfirmedComputerTrial(string ContractId,string TrialRef,string LicenseId,
 string KeyId,string PublicKeySha256,string DeviceFingerprintHash,
 DateTimeOffset StartsUtc,DateTimeOffset ExpiresUtc,int TrialDays,int GraceDays)
{public const string Version="confirmed-computer-trial-v1";public bool IsValid(string expectedFingerprint,string expectedKey,string expectedPublicKeySha256)=>
 ContractId==Version&&Reference(TrialRef)&&Regex.IsMatch(LicenseId??"",@"\Atrial-[0-9A-F]{64}\z")&&
 KeyId==expectedKey&&Reference(KeyId)&&PublicKeySha256==expectedPublicKeySha256&&Hash(PublicKeySha256)&&
 DeviceFingerprintHash==expectedFingerprint&&Hash(DeviceFingerprintHash)&&StartsUtc.Offset==TimeSpan.Zero&&
 ExpiresUtc.Offset==TimeSpan.Zero&&StartsUtc<=DateTimeOffset.MaxValue.AddDays(-30)&&ExpiresUtc==StartsUtc.AddDays(30)&&
 TrialDays==30&&GraceDays==0;
 /// <summary>
 /// Accepts 1 to 128 ASCII letters, digits, '-', ':' or '_'; null or empty fails.
 /// </summary>
 public static bool Reference(string s)=>s!=null&&s.Length>0&&s.Length<=128&&
  s.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c==':'||c=='_');
 /// <summary>
 /// Requires exactly 64 uppercase hex digits, so lowercase hashes fail.
 /// </summary>
 static bool Hash(string s)=>s!=null&&s.Length==64&&s.All(c=>c is>='0'and<='9'||c is>='A'and<='F');
 /// <summary>
 /// The signed confirmation's session, request and offer references, which a claim repeats back
 /// to the service.
 /// </summary>
 public string? SessionRef{get;init;}public string? SignedRequest{get;init;}public string? EnrollmentCycleRef{get;init;}
 public string? PublicPackageRef{get;init;}public string? LicenseSelection{get;init;}public string? OfferRef{get;init;}
 public string? PricebookVersionRef{get;init;}public string? DecisionSetRef{get;init;}
 /// <summary>
 /// Held as hex so that two parses of the same confirmation compare equal.
 /// </summary>
 public byte[] RequestDigestSha256{get=>Convert.FromHexString(requestDigestHex);init=>requestDigestHex=Convert.ToHexString(value);}
 private readonly string requestDigestHex="";
}
public sealed record ComputerTrialObservation(ComputerTrialClientState State,string Code,
 ConfirmedComputerTrial Expectation=null)
{public bool ExecutionAllowed=>false;public bool CurrentEligibilityConfirmed=>false;}
public sealed record ComputerTrialImportResult(string Code,bool Imported)
{public static ComputerTrialImportResult Forbidden(string code)=>new(code,false);
 /// <summary>
 /// A committed claim whose licence could not be confirmed here; not retried.
 /// </summary>
 public static ComputerTrialImportResult ImportIndeterminate()=>new("TRIAL_IMPORT_UNKNOWN",false);
 /// <summary>
 /// Imported only when the claim was committed with a licence; otherwise TRIAL_CLAIM_UNCONFIRMED,
 /// which the caller may retry.
 /// </summary>
 public static ComputerTrialImportResult FromClaim(bool committed,string? license,ConfirmedComputerTrial? committedPaid=null)=>
  committed&&license!=null?new("TRIAL_CLAIM_IMPORTED",true):new("TRIAL_CLAIM_UNCONFIRMED",false);}
public sealed record ComputerTrialRecoveryObservation(ComputerTrialClientState State,string Code,
 ComputerTrialRequest Original=null,ConfirmedComputerTrial Expectation=null)
{public bool ExecutionAllowed=>false;public bool CurrentEligibilityConfirmed=>false;}
