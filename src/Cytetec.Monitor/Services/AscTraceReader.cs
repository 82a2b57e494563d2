/*
 * Reads an ASC CAN trace file line by line and hands each line to AscTraceParser.ParseLine.
 * AnalyzeFileAsync makes one pass that builds summary statistics. ReadFramesAsync streams only the
 * successfully parsed frames. LoadAllFramesAsync collects that stream into a list. A channel
 * filter of zero or less keeps every channel; a positive value keeps only frames on that channel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cytetec.Monitor.Services;

public static class AscTraceReader
{
    /// <summary>
    /// Tallies each parse status, the filtered frame count, the distinct IDs, the timestamp range
    /// and the first parsable "date" header. The whole file is read, so the cost grows with the
    /// file's length.
    /// </summary>
    public static async Task<AscTraceFileMetadata> AnalyzeFileAsync(
        string filePath,
        int channelFilter = 0,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("ASC trace file not found.", filePath);
        }

        // FileShare.ReadWrite lets the file be read while another stream still has it open for
        // writing.
        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 65536, FileOptions.SequentialScan);
        await using (fileStream.ConfigureAwait(false))
        {
            using var reader = new StreamReader(fileStream);

            long totalFrames = 0;
            long parsedFrames = 0;
            long skippedLines = 0;
            long malformedLines = 0;
            long truncatedFrames = 0;
            long unsupportedLines = 0;
            // These start at the extreme opposite values so that the first matching frame replaces
            // both.
            double minTimestamp = double.MaxValue;
            double maxTimestamp = double.MinValue;
            DateTime? startDate = null;
            var uniqueIds = new HashSet<uint>();
            var channels = new HashSet<int>();

            string? line;
            while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
            {
                // Only the first date line that parses sets startDate. If a date line fails to
                // parse, later date lines are still tried. The line still goes on to ParseLine
                // below.
                if (!startDate.HasValue && line.StartsWith("date ", StringComparison.OrdinalIgnoreCase))
                {
                    string dateText = line.Substring(5).Trim();
                    string[] formats = new[]
                    {
                        "ddd MMM d hh:mm:ss tt yyyy",
                        "ddd MMM dd hh:mm:ss tt yyyy",
                        "ddd MMM d HH:mm:ss yyyy",
                        "ddd MMM dd HH:mm:ss yyyy",
                        "ddd MMM  d hh:mm:ss tt yyyy",
                        "ddd MMM  d HH:mm:ss yyyy",
                        "yyyy-MM-dd HH:mm:ss",
                        "yyyy-MM-ddTHH:mm:ss"
                    };

                    // The exact formats are tried first, including the double-space day padding.
                    // General invariant-culture parsing is the fallback.
                    if (DateTime.TryParseExact(dateText, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate) ||
                        DateTime.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
                    {
                        startDate = parsedDate;
                    }
                }

                var result = AscTraceParser.ParseLine(line);
                switch (result.Status)
                {
                    case AscLineParseStatus.Parsed:
                        parsedFrames++;
                        var frame = result.Frame!;
                        // Channels and parsedFrames count every parsed frame before the filter is
                        // applied, so the metadata lists channels that were filtered out.
                        channels.Add(frame.Channel);

                        if (channelFilter <= 0 || frame.Channel == channelFilter)
                        {
                            totalFrames++;
                            uniqueIds.Add(frame.Id);
                            if (frame.TimestampSeconds < minTimestamp) minTimestamp = frame.TimestampSeconds;
                            if (frame.TimestampSeconds > maxTimestamp) maxTimestamp = frame.TimestampSeconds;
                        }
                        break;
                    case AscLineParseStatus.SkippedHeaderOrComment:
                        skippedLines++;
                        break;
                    case AscLineParseStatus.Malformed:
                        malformedLines++;
                        break;
                    case AscLineParseStatus.TruncatedPayload:
                        truncatedFrames++;
                        break;
                    case AscLineParseStatus.UnsupportedDirection:
                    case AscLineParseStatus.CanFdNotSupported:
                        unsupportedLines++;
                        break;
                }
            }

            // For example, matching timestamps of 1.5 s and 4.0 s give a duration of 2.5. With no
            // matching frames the duration is 0, and the sentinels below are reset to 0.
            double duration = (totalFrames > 0 && maxTimestamp >= minTimestamp) ? (maxTimestamp - minTimestamp) : 0.0;
            if (minTimestamp == double.MaxValue) minTimestamp = 0.0;
            if (maxTimestamp == double.MinValue) maxTimestamp = 0.0;

            return new AscTraceFileMetadata(
                filePath,
                totalFrames,
                parsedFrames,
                skippedLines,
                malformedLines,
                truncatedFrames,
                unsupportedLines,
                duration,
                minTimestamp,
                maxTimestamp,
                startDate,
                uniqueIds.OrderBy(id => id).ToList(),
                channels.OrderBy(c => c).ToList());
        }
    }

    /// <summary>
    /// The iterator body runs lazily, so the missing-file exception surfaces on the first
    /// MoveNextAsync, not when the method is called. [EnumeratorCancellation] also honours a token
    /// supplied through WithCancellation.
    /// </summary>
    public static async IAsyncEnumerable<AscRecordedFrame> ReadFramesAsync(
        string filePath,
        int channelFilter = 0,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("ASC trace file not found.", filePath);
        }

        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 65536, FileOptions.SequentialScan);
        await using (stream.ConfigureAwait(false))
        {
            using var reader = new StreamReader(stream);

            string? line;
            while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
            {
                var result = AscTraceParser.ParseLine(line);
                // Header, malformed, truncated and unsupported lines are dropped without any count
                // or error.
                if (result.Status == AscLineParseStatus.Parsed && result.Frame != null)
                {
                    if (channelFilter <= 0 || result.Frame.Channel == channelFilter)
                    {
                        yield return result.Frame;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Buffers every matching frame in memory, so a large trace produces a correspondingly large
    /// list.
    /// </summary>
    public static async Task<List<AscRecordedFrame>> LoadAllFramesAsync(
        string filePath,
        int channelFilter = 0,
        CancellationToken cancellationToken = default)
    {
        var list = new List<AscRecordedFrame>();
        await foreach (var frame in ReadFramesAsync(filePath, channelFilter, cancellationToken).ConfigureAwait(false))
        {
            list.Add(frame);
        }
        return list;
    }
}
