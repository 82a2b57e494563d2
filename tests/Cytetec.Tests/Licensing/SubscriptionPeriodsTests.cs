/*
 * Pins the date arithmetic for subscription periods: trial length, first purchase, early and
 * lapsed renewal, and month-end clamping. All inputs are UTC midnights built by Utc. The second
 * test checks the refusals for non-UTC offsets, counts out of range, and activation before
 * payment.
 */
using Cytetec.Licensing;

namespace Cytetec.Tests.Licensing;

public class SubscriptionPeriodsTests
{
    static DateTimeOffset Utc(int y, int m, int d) => new(y, m, d, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Periods_FollowTrialPurchaseAndRenewalRules()
    {
        // Jan 31 to Mar 1 is 30 days in 2024; unlike the one-month purchase below, it does not
        // clamp to Feb 29.
        Assert.Equal(new SubscriptionPeriod(Utc(2024, 1, 31), Utc(2024, 3, 1)), SubscriptionPeriods.Trial(Utc(2024, 1, 31)));
        // A first purchase starts at activation, not payment; a month from Jan 31 clamps to Feb 29.
        Assert.Equal(new SubscriptionPeriod(Utc(2024, 1, 31), Utc(2024, 2, 29)), SubscriptionPeriods.FirstPurchase(Utc(2024, 1, 20), Utc(2024, 1, 31), SubscriptionUnit.Month, 1));
        // Early renewal stacks on the current expiry; a lapsed one starts at payment.
        Assert.Equal(new SubscriptionPeriod(Utc(2024, 6, 1), Utc(2025, 6, 1)), SubscriptionPeriods.Renew(Utc(2024, 6, 1), Utc(2024, 5, 1), SubscriptionUnit.Year, 1));
        // Payment on Jul 1 falls after the Jun 1 expiry, so three months run from Jul 1 to Oct 1.
        Assert.Equal(new SubscriptionPeriod(Utc(2024, 7, 1), Utc(2024, 10, 1)), SubscriptionPeriods.Renew(Utc(2024, 6, 1), Utc(2024, 7, 1), SubscriptionUnit.Month, 3));
    }

    [Fact]
    public void Periods_RefuseLocalTimesBadCountsAndActivationBeforePayment()
    {
        var local = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.FromHours(1));
        // A +01:00 offset is refused even though the moment could be converted to UTC.
        Assert.Throws<ArgumentException>(() => SubscriptionPeriods.Trial(local));
        Assert.Throws<ArgumentException>(() => SubscriptionPeriods.Renew(local, Utc(2024, 1, 1), SubscriptionUnit.Month, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => SubscriptionPeriods.FirstPurchase(Utc(2024, 1, 1), Utc(2024, 1, 1), SubscriptionUnit.Month, 0));
        // A count of 121 years is out of range, as is a count of zero months.
        Assert.Throws<ArgumentOutOfRangeException>(() => SubscriptionPeriods.Renew(Utc(2024, 1, 1), Utc(2024, 1, 1), SubscriptionUnit.Year, 121));
        // FirstPurchase takes payment first, so activation on Jan 1 before payment on Jan 2 is
        // refused.
        Assert.Throws<ArgumentException>(() => SubscriptionPeriods.FirstPurchase(Utc(2024, 1, 2), Utc(2024, 1, 1), SubscriptionUnit.Month, 1));
    }
}
