/*
 * Turns DBC text into a DbcDatabase in a single pass over its lines. ParseFile picks the text
 * encoding, and Parse walks the lines with a small amount of state: the last BO_ message that SG_
 * lines attach to, a raw-id lookup that later VAL_ and CM_ lines use to find signals, and a flag
 * for the indented NS_ block. Lines it does not support are only logged, but a statement it must
 * understand and cannot read stops parsing with a FormatException. Finally it hashes the text so a
 * loaded database can be identified.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Cytetec.Dbc.Models;

namespace Cytetec.Dbc.Parsers;

/// <summary>
/// Reads VERSION, NS_, BS_, BU_, BO_, SG_, VAL_ and CM_ SG_; every other statement is skipped with a
/// Diagnostics entry. A BO_, SG_ or VERSION line that cannot be read throws, naming the line.
/// </summary>
public static class DbcParser
{
    private static readonly Regex VersionRx = new(@"^VERSION\s+""([^""]*)""");
    private static readonly Regex MessageRx = new(@"^BO_\s+(\d+)\s+(\w+)\s*:\s*(\d+)");
    /// <summary>
    /// Groups: 1 name, 2 multiplexer mark (M, or mN with an optional trailing M), 3 the N, 4 start
    /// bit, 5 length, 6 byte order, 7 sign, 8 and 9 factor and offset, 10 and 11 minimum and
    /// maximum, 12 unit. Any receivers after the unit are not matched. For example, SG_ Speed :
    /// 0|16@1+ (0.1,0) [0|6553.5] "km/h" gives StartBit 0, Length 16, Intel, unsigned and Factor
    /// 0.1.
    /// </summary>
    private static readonly Regex SignalRx = new(@"^SG_\s+(\w+)(?:\s+(M|m(\d+)M?))?\s*:\s*(\d+)\|(\d+)@([01])([+-])\s*\(([^,]+),([^)]+)\)\s*\[([^|]+)\|([^\]]+)\]\s*""([^""]*)""");
    // A quote inside a string is written \".
    private const string Quoted = @"""((?:[^""\\]|\\.)*)""";
    /// <summary>
    /// A quote preceded by a backslash is not counted, so an escaped quote inside a comment does
    /// not hide the real end of the string when lines are joined.
    /// </summary>
    private static readonly Regex UnescapedQuoteRx = new(@"(?<!\\)""");
    /// <summary>
    /// Group 3 holds every value and text pair up to the closing semicolon. A text that itself
    /// contains a quote makes the whole line fail to match.
    /// </summary>
    private static readonly Regex ValueRx = new(@"^VAL_\s+(\d+)\s+(\w+)((?:\s+-?\d+\s+""[^""]*"")*)\s*;");
    private static readonly Regex ValuePairRx = new(@"(-?\d+)\s+""([^""]*)""");
    private static readonly Regex CommentRx = new(@"^CM_\s+SG_\s+(\d+)\s+(\w+)\s+" + Quoted + @"\s*;");

    /// <summary>Reads UTF-8, or Windows-1252/Latin-1 as DBC editors often save, when the file is not UTF-8.</summary>
    public static DbcDatabase ParseFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The strict decoder throws on bytes that are not valid UTF-8, which sends the file to
        // Latin-1. Latin-1 can decode any byte, so the second attempt cannot fail on decoding.
        // Only the decoder error is caught, so a FormatException from Parse still reaches the
        // caller. The BOM is trimmed so the first keyword is still recognised.
        try { return Parse(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF')); }
        catch (DecoderFallbackException) { return Parse(Encoding.Latin1.GetString(bytes)); }
    }

    public static DbcDatabase Parse(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var messages = new List<DbcMessage>();
        // Keyed by the id exactly as written in the file, including bit 31, because VAL_ and CM_
        // lines refer to messages that way. If two BO_ lines share an id, the later one wins here,
        // but both stay in messages.
        var byRawId = new Dictionary<uint, DbcMessage>();
        var diagnostics = new List<string>();
        string? version = null;
        // The most recent BO_ message. Every SG_ line is added to it.
        DbcMessage? current = null;
        var inNamespaces = false;
        for (var i = 0; i < lines.Length; i++)
        {
            // Taken before any joining, so an error inside a string that spans several lines names
            // the line where the string starts.
            var lineNumber = i + 1;
            var line = lines[i].Trim();
            // NS_ lists its symbols on the indented lines that follow it.
            if (inNamespaces && (line.Length == 0 || char.IsWhiteSpace(lines[i][0]))) continue;
            // The first line that is not indented ends the NS_ block and is then parsed as usual.
            inNamespaces = false;
            if (line.Length == 0) continue;
            // A string may run over several lines (CM_ texts): join lines until the quotes pair up.
            while (UnescapedQuoteRx.Count(line) % 2 != 0 && i + 1 < lines.Length) line += "\n" + lines[++i];
            // The colon is also a separator, so "BU_:" still yields the keyword BU_.
            var keyword = line.Split(' ', '\t', ':')[0];
            try
            {
                switch (keyword)
                {
                    case "VERSION":
                        version = Expect(VersionRx, line).Groups[1].Value;
                        break;
                    case "NS_":
                        inNamespaces = true;
                        break;
                    case "BS_":
                    case "BU_":
                        break;
                    case "BO_":
                    {
                        var m = Expect(MessageRx, line);
                        var rawId = uint.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        // Current is cleared before the pseudo-message check, so the SG_ lines
                        // under VECTOR__INDEPENDENT_SIG_MSG are reported as outside a message
                        // instead of being added to the previous one.
                        current = null;
                        if (m.Groups[2].Value == "VECTOR__INDEPENDENT_SIG_MSG") { diagnostics.Add($"Line {lineNumber}: skipped the VECTOR__INDEPENDENT_SIG_MSG pseudo-message"); break; }
                        // Only the low 29 bits are kept as the id. For example, raw 2147484672
                        // (0x80000400) gives Id 0x400 with IsExtended true.
                        current = new DbcMessage { Id = rawId & 0x1FFFFFFF, IsExtended = (rawId & 0x80000000) != 0, Name = m.Groups[2].Value };
                        messages.Add(current);
                        byRawId[rawId] = current;
                        break;
                    }
                    case "SG_":
                    {
                        var m = Expect(SignalRx, line);
                        // The match comes before the check, so a malformed SG_ line throws even
                        // when there is no message for it.
                        if (current is null) { diagnostics.Add($"Line {lineNumber}: skipped signal {m.Groups[1].Value} outside a message"); break; }
                        var mux = m.Groups[2].Value;
                        current.SignalList.Add(new DbcSignal
                        {
                            Name = m.Groups[1].Value,
                            MultiplexerType = mux == "M" ? DbcMultiplexerType.Multiplexer : mux.Length > 0 ? DbcMultiplexerType.MultiplexedSignal : DbcMultiplexerType.None,
                            MultiplexerValue = m.Groups[3].Success ? long.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0,
                            StartBit = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture),
                            Length = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture),
                            ByteOrder = m.Groups[6].Value == "1" ? DbcByteOrder.Intel : DbcByteOrder.Motorola,
                            IsSigned = m.Groups[7].Value == "-",
                            Factor = Number(m.Groups[8].Value),
                            Offset = Number(m.Groups[9].Value),
                            Minimum = Number(m.Groups[10].Value),
                            Maximum = Number(m.Groups[11].Value),
                            Unit = m.Groups[12].Value
                        });
                        break;
                    }
                    case "VAL_":
                    {
                        // Match is used here rather than Expect, so a malformed VAL_ line only
                        // adds a diagnostic and does not stop parsing.
                        var m = ValueRx.Match(line);
                        var signal = m.Success ? FindSignal(byRawId, m.Groups[1].Value, m.Groups[2].Value) : null;
                        if (signal is null) { diagnostics.Add($"Line {lineNumber}: skipped VAL_ for no known signal"); break; }
                        // A raw value listed twice keeps its later text. A second VAL_ line for
                        // the same signal adds to the existing entries rather than replacing them.
                        foreach (Match pair in ValuePairRx.Matches(m.Groups[3].Value))
                            signal.ValueDescriptions[long.Parse(pair.Groups[1].Value, CultureInfo.InvariantCulture)] = pair.Groups[2].Value;
                        break;
                    }
                    case "CM_":
                    {
                        // Only signal comments match. CM_ lines for messages, nodes or the whole
                        // file fail the regex and are logged as skipped.
                        var m = CommentRx.Match(line);
                        var signal = m.Success ? FindSignal(byRawId, m.Groups[1].Value, m.Groups[2].Value) : null;
                        if (signal is null) { diagnostics.Add($"Line {lineNumber}: skipped a comment not on a known signal"); break; }
                        // Only escaped quotes are unescaped. A comment joined from several lines
                        // keeps its line breaks.
                        signal.Comment = m.Groups[3].Value.Replace("\\\"", "\"");
                        break;
                    }
                    default:
                        diagnostics.Add($"Line {lineNumber}: skipped {keyword}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // This wraps every failure, including Expect's FormatException and an overflow
                // from an id that is too large for uint, and adds the line number. Parsing stops
                // at the first such line.
                throw new FormatException($"DBC line {lineNumber}: {ex.Message}", ex);
            }
        }
        // The hash covers the text as passed in, before line endings are normalised, encoded as
        // UTF-8. For a file read as Latin-1 it is therefore the hash of the re-encoded text, not
        // of the file's bytes. The hex is uppercase.
        var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        return new DbcDatabase(messages, version, sha256, diagnostics);
    }

    private static Match Expect(Regex regex, string line)
    {
        var m = regex.Match(line);
        return m.Success ? m : throw new FormatException("cannot read \"" + line + "\"");
    }

    /// <summary>
    /// Float accepts a sign, a decimal point, an exponent and the surrounding spaces the regex
    /// groups can capture. The invariant culture makes "0.1" always mean one tenth.
    /// </summary>
    private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the first signal of that name in the message, or null when either the id or the name
    /// is unknown.
    /// </summary>
    private static DbcSignal? FindSignal(Dictionary<uint, DbcMessage> byRawId, string rawId, string name) =>
        byRawId.GetValueOrDefault(uint.Parse(rawId, CultureInfo.InvariantCulture))?.Signals.FirstOrDefault(s => s.Name == name);
}
