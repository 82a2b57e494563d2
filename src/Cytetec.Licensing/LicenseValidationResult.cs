namespace Cytetec.Licensing;
public sealed class LicenseValidationResult(LicenseStatus status, string message, DateTimeOffset? expiresAtUtc = null, int daysRemaining = 0, KeygenLicenseDetails? keygen = null)
{
    public LicenseStatus Status { get; } = status;
    public string Message { get; } = message;
    public int DaysRemaining { get; } = daysRemaining;
    /// <summary>
    /// The licence's own expiry, else a Keygen licence's effective one (licence or machine file,
    /// whichever ends first).
    /// </summary>
    public DateTimeOffset? EffectiveExpiryUtc { get; } = expiresAtUtc ?? keygen?.EffectiveExpiryUtc;
    public bool IsActive => Status is LicenseStatus.Valid or LicenseStatus.Trial or LicenseStatus.Grace;
}
