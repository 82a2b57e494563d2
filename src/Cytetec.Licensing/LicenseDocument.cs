/*
 * Serializable records for a signed license. LicensePayload holds the licensed terms and device
 * binding. LicenseDocument pairs a payload with its signature string. LicenseRequest carries what
 * a device submits when asking for a license. Members marked required must be set at construction,
 * and the rest fall back to the defaults shown.
 */
using System.Text.Json.Serialization;

namespace Cytetec.Licensing;
public sealed record LicensePayload
{
    public required string LicenseId { get; init; }
    public required string Product { get; init; }
    public required string Edition { get; init; }
    public required string CustomerName { get; init; }
    /// <summary>
    /// BindingScheme is left out of the JSON when null instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BindingScheme { get; init; }
    public required string DeviceFingerprintHash { get; init; }
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset NotBeforeUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>
    /// Unless set, a payload allows 7 grace days, major version 1 and no entitlements.
    /// </summary>
    public int GraceDays { get; init; } = 7;
    public int AllowedMajorVersion { get; init; } = 1;
    public string[] Entitlements { get; init; } = [];
    public string KeyId { get; init; } = "cytetec-2026-v2";
}
public sealed record LicenseDocument
{
    public required LicensePayload Payload { get; init; }
    public required string Signature { get; init; }
}
public sealed record LicenseRequest
{
    public required string RequestId { get; init; }
    public required string Product { get; init; }
    public required string DeviceFingerprintHash { get; init; }
    public required string PlatformInfo { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
}
