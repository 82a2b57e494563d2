/*
 * Holds paths, headers, contract names and the 4096-byte limit for issuing and redeeming trial
 * pairings. IsToken accepts exactly 64 upper-case hex characters, with no all-zero or all-F check.
 */
using System.Text.Json;
namespace Cytetec.Licensing;
public static class TrialPairingWire
{
    public const string IssuePath="/v1/enrollment/pairing/issue";public const string IssueContract="trial-pairing-issuance-v1";
    public const string RedeemPath="/v1/enrollment/pairing/redeem",CredentialHeader="X-Cytetec-Pairing-Credential",ComputerHeader="X-Cytetec-Pairing-Computer",Contract="trial-pairing-redemption-v1";
    public const int MaximumBytes=4096;public static bool IsToken(string? value)=>value!=null&&value.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
}
