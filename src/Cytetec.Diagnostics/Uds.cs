/*
 * Value records for a physical UDS diagnostic target, holding its request and response CAN
 * identifiers with a padding byte, and for the timeouts used while talking to it. Each record has
 * an internal Validate that rejects out-of-range settings.
 */
namespace Cytetec.Diagnostics;
public sealed record DiagnosticAddress(uint RequestId, uint ResponseId, bool ExtendedCanId = false, byte Padding = 0x55)
{
    internal void Validate()
    {
        // The limit is 0x7FF for 11-bit identifiers and 0x1FFFFFFF for 29-bit ones, so 0x800 is
        // rejected unless ExtendedCanId is set.
        var max = ExtendedCanId ? 0x1fff_ffffu : 0x7ffu;
        // Equal identifiers are rejected, so requests and responses always use different CAN ids.
        if (RequestId > max || ResponseId > max || RequestId == ResponseId)
            throw new ArgumentException("Invalid physical diagnostic request/response identifiers.");
    }
}

public sealed record DiagnosticTiming
{
    public TimeSpan ResponseTimeout { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan PendingResponseTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan FrameTimeout { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromSeconds(30);

    internal void Validate()
    {
        foreach (var value in new[] { ResponseTimeout, PendingResponseTimeout, FrameTimeout, TotalTimeout })
        {
            // Each timeout must be above zero and at most one hour, so TimeSpan.Zero or two hours
            // throws.
            if (value <= TimeSpan.Zero || value > TimeSpan.FromHours(1))
                throw new ArgumentOutOfRangeException(nameof(DiagnosticTiming));
        }
    }
}
