using System.Globalization;
using Cytetec.Can;

namespace Cytetec.Monitor.Services;

/// <summary>Summary of one ASC trace file as counted by AscTraceReader.AnalyzeFileAsync.</summary>
public sealed record AscTraceFileMetadata(
    string FilePath,
    long TotalFrames,
    long ParsedFrames,
    long SkippedLines,
    long MalformedLines,
    long TruncatedFrames,
    long UnsupportedLines,
    double DurationSeconds,
    double FirstTimestampSeconds,
    double LastTimestampSeconds,
    DateTime? StartDate,
    IReadOnlyList<uint> UniqueCanIds,
    IReadOnlyList<int> Channels);

/// <summary>
/// Reads one classical CAN line of an ASC trace:
/// <c>&lt;time&gt; &lt;channel&gt; &lt;hex id&gt;[x] Rx|Tx d &lt;dlc&gt; &lt;bytes…&gt;</c> or
/// <c>… Rx|Tx r [&lt;dlc&gt;]</c> for a remote frame; attributes after the frame are ignored.
/// </summary>
public static class AscTraceParser
{
    public static (AscLineParseStatus Status, AscRecordedFrame? Frame) ParseLine(string line)
    {
        var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Header, comment and block lines (date, base, //, Begin Triggerblock…) start without a time.
        if (tokens.Length == 0 || !double.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
            return (AscLineParseStatus.SkippedHeaderOrComment, null);
        if (tokens.Length > 1 && tokens[1].Equals("CANFD", StringComparison.OrdinalIgnoreCase))
            return (AscLineParseStatus.CanFdNotSupported, null);
        if (tokens.Length < 5 || !int.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out var channel))
            return (AscLineParseStatus.Malformed, null);
        var idText = tokens[2];
        var extended = idText.EndsWith('x') || idText.EndsWith('X');
        if (extended) idText = idText[..^1];
        if (!uint.TryParse(idText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var id) || id > (extended ? 0x1FFFFFFFu : 0x7FFu))
            return (AscLineParseStatus.Malformed, null);
        CanDirection direction;
        if (tokens[3].Equals("Rx", StringComparison.OrdinalIgnoreCase)) direction = CanDirection.Rx;
        else if (tokens[3].Equals("Tx", StringComparison.OrdinalIgnoreCase)) direction = CanDirection.Tx;
        else return (AscLineParseStatus.UnsupportedDirection, null);
        var remote = tokens[4] == "r";
        if (!remote && (tokens[4] != "d" || tokens.Length < 6)) return (AscLineParseStatus.Malformed, null);
        // A remote frame may name its DLC; without one it is 0.
        var dlc = 0;
        if (tokens.Length > 5 && !int.TryParse(tokens[5], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out dlc) && !remote)
            return (AscLineParseStatus.Malformed, null);
        if (dlc > 8) return (AscLineParseStatus.Malformed, null);
        var data = new byte[remote ? 0 : dlc];
        for (var i = 0; i < data.Length; i++)
        {
            if (tokens.Length <= 6 + i || tokens[6 + i].Length > 2 ||
                !byte.TryParse(tokens[6 + i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out data[i]))
                return (AscLineParseStatus.TruncatedPayload, null);
        }
        return (AscLineParseStatus.Parsed, new AscRecordedFrame(time, channel, id, extended, direction, remote, (byte)dlc, data));
    }
}
