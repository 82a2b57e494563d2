/*
 * Result codes for parsing one ASC log line, including the rejection reasons.
 */
namespace Cytetec.Monitor.Services;

public enum AscLineParseStatus
{
    Parsed,
    SkippedHeaderOrComment,
    Malformed,
    TruncatedPayload,
    UnsupportedDirection,
    CanFdNotSupported
}
