/*
 * Computes subscription periods from instants that must carry a zero UTC offset. A trial is a
 * fixed 30 days from activation, a first purchase starts at paid activation, and a renewal stacks
 * onto the later of current expiry and payment. A separate record derives a hash-based revision
 * and license id for a synthetic paid renewal from its two opaque ids.
 */
using System.Text.RegularExpressions;
namespace Cytetec.Licensing;
public enum SubscriptionUnit { Month, Year }
public sealed record SubscriptionPeriod(DateTimeOffset Start,DateTimeOffset End);
public static class SubscriptionPeriods
{
    public static SubscriptionPeriod Trial(DateTimeOffset activatedAtUtc) { RequireUtc(activatedAtUtc); return new(activatedAtUtc,activatedAtUtc.AddDays(30)); }
    public static SubscriptionPeriod FirstPurchase(DateTimeOffset paymentConfirmedAtUtc,DateTimeOffset paidActivatedAtUtc,SubscriptionUnit unit,int count) { RequireUtc(paymentConfirmedAtUtc); RequireUtc(paidActivatedAtUtc); if(paidActivatedAtUtc < paymentConfirmedAtUtc) throw new ArgumentException("Paid activation cannot precede confirmed payment."); return Extend(paidActivatedAtUtc,unit,count); }
    /// <summary>
    /// Remaining time is kept. If expiry is 10 days after payment, the new period starts at expiry;
    /// if expiry has already passed, it starts at payment.
    /// </summary>
    public static SubscriptionPeriod Renew(DateTimeOffset currentExpiryUtc,DateTimeOffset paymentConfirmedAtUtc,SubscriptionUnit unit,int count) { RequireUtc(currentExpiryUtc); RequireUtc(paymentConfirmedAtUtc); return Extend(currentExpiryUtc>paymentConfirmedAtUtc?currentExpiryUtc:paymentConfirmedAtUtc,unit,count); }
    /// <summary>
    /// Count must be 1 to 120. AddMonths clamps to month end, so a start on the 31st plus one month
    /// ends on the last day of a shorter month.
    /// </summary>
    static SubscriptionPeriod Extend(DateTimeOffset start,SubscriptionUnit unit,int count){if(count<=0||count>120)throw new ArgumentOutOfRangeException(nameof(count));DateTimeOffset end=unit switch{SubscriptionUnit.Month=>start.AddMonths(count),SubscriptionUnit.Year=>start.AddYears(count),_=>throw new ArgumentOutOfRangeException(nameof(unit))};return new(start,end);}
    /// <summary>
    /// Only offset zero passes, so a +02:00 value is rejected even when it names the same instant.
    /// </summary>
    static void RequireUtc(DateTimeOffset value){if(value.Offset!=TimeSpan.Zero)throw new ArgumentException("Explicit UTC required.");}
}
public sealed record SyntheticPaidRenewalBinding(string EntitlementId,string CycleId,DateTimeOffset StartsAtUtc,DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// The pair is serialized as a JSON array before hashing, which keeps the ids apart:
    /// ("a-b","c") and ("a","b-c") hash differently. The dates do not feed the revision.
    /// </summary>
    public string RevisionId => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new[]{EntitlementId,CycleId}))));
    public string LicenseId => "ANN02-PAID-RENEWAL-"+RevisionId;
    /// <summary>
    /// Each id must be 1 to 128 letters, digits, underscores or hyphens; \A and \z also reject a
    /// trailing newline.
    /// </summary>
    public void Validate(){foreach(var value in new[]{EntitlementId,CycleId})if(value is null||!Regex.IsMatch(value,"\\A[a-zA-Z0-9_-]{1,128}\\z")) throw new ArgumentException("Opaque synthetic renewal identity required."); if(StartsAtUtc.Offset!=TimeSpan.Zero||ExpiresAtUtc.Offset!=TimeSpan.Zero||ExpiresAtUtc<=StartsAtUtc) throw new ArgumentException("Fixed UTC renewal period required.");}
}
