/*
 * Declares a pending-history record and a bootstrap that holds a pending enrollment session and
 * can produce the enrollment access the controller consumes.
 */
namespace Cytetec.Monitor.Services;

public sealed record MonitorTrialPendingHistory(string State, string Kind, string OperationKey,
	string? Code = null, string? ReceiptRef = null, long Version = 0, string? ChallengeRef = null);

public sealed class MonitorTrialABootstrap
{
	public string SessionRef { get; }
	public string ComputerHash { get; }
	public Uri Origin { get; }
	public DateTimeOffset CreatedUtc { get; }
	public DateTimeOffset ExpiresUtc { get; }
	public string? RecoveryTargetCreateRef { get; }
	/// <summary>
	/// The token is excluded from JSON output, and ToString returns fixed text, so neither
	/// serialized nor printed forms show it.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	internal string Token { get; }

	internal MonitorTrialABootstrap(Uri origin, string session, string hash,
		DateTimeOffset created, DateTimeOffset expires, string token, string? recoveryTarget = null)
	{
		Origin = origin; SessionRef = session; ComputerHash = hash; CreatedUtc = created;
		ExpiresUtc = expires; Token = token; RecoveryTargetCreateRef = recoveryTarget;
	}

	/// <summary>
	/// The session reference serves as both scope and identity; the caller supplies the pairing,
	/// and the credential returns the stored token.
	/// </summary>
	internal MonitorTrialEnrollmentAccess Access(string pairing) => new(SessionRef,
		SessionRef, pairing, ComputerHash, ExpiresUtc, () => Token);
	public override string ToString() => "[pending enrollment session]";
}
