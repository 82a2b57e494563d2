/*
 * The welcome is offered for a missing licence but not for an expired one. RememberDismissal
 * returns true each time it is called. A fresh instance on the same path no longer shows the
 * welcome, so the dismissal is kept in that file, whose folder the test never creates.
 */
using Cytetec.Licensing;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class LicenseOnboardingPreferencesTests
{
    [Fact]
    public void Welcome_ShowsWithoutALicenceUntilDismissed()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "onboarding", Guid.NewGuid().ToString("N"), "welcome.dismissed");
        var preferences = new LicenseOnboardingPreferences(path);
        Assert.True(preferences.ShouldShow(LicenseStatus.Missing));
        Assert.False(preferences.ShouldShow(LicenseStatus.Expired));
        Assert.True(preferences.RememberDismissal());
        Assert.True(preferences.RememberDismissal());
        Assert.False(new LicenseOnboardingPreferences(path).ShouldShow(LicenseStatus.Missing));
    }
}
