/*
 * Tests the DBC parser two ways: on the built-in demo database and on a hand-written file saved in
 * Latin-1 with CRLF line endings. The demo checks cover message lookup by ID and frame format,
 * value tables, comments, signal layout, scaling and a stable content hash. The file checks cover
 * multiplexing, escaped and multi-line comments, and diagnostics for skipped sections. A malformed
 * signal line must throw a FormatException whose message names its line.
 */
using System.Security.Cryptography;
using System.Text;
using Cytetec.Dbc.Models;
using Cytetec.Dbc.Parsers;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Signals;

public class DbcParserTests
{
    [Fact]
    public void Parse_DemoDbc_ReadsMessagesSignalsExtendedIdValuesAndComments()
    {
        var db = DbcParser.Parse(DemoVehicleDbc.Content);
        Assert.Equal(5, db.Messages.Count);
        Assert.Equal(13, db.SignalCount);
        Assert.Equal("1.0", db.Version);
        Assert.Empty(db.Diagnostics);

        // The lookup also matches on the frame format, so the same numeric ID asked for as a
        // standard frame finds nothing.
        var ccvs = db.FindMessage(0x18FEF100, isExtended: true);
        Assert.Equal("CCVS_CruiseControl", ccvs?.Name);
        Assert.Null(db.FindMessage(0x18FEF100, isExtended: false));
        Assert.Null(db.FindMessage(0x281, isExtended: false));

        var dash = db.FindMessage(640, false)!;
        var gear = dash.Signals.Single(s => s.Name == "GearState");
        Assert.Equal("Park", gear.GetValueDescription(3));
        // A raw value with no VAL_ entry gives null, not an empty string.
        Assert.Null(gear.GetValueDescription(4));
        // A signal declared with "" as its unit reads back as an empty string, not null.
        Assert.Equal("", gear.Unit);
        Assert.Equal("Current vehicle speed displayed on instrument cluster", dash.Signals[0].Comment);

        var torque = db.FindMessage(384, false)!.Signals[1];
        // In 16|16@1- the @1 gives Intel order and the - makes the signal signed; (0.1,...) is the
        // factor and [-500|500] the limits.
        Assert.Equal((16, 16, DbcByteOrder.Intel, true, 0.1, -500.0, 500.0), (torque.StartBit, torque.Length, torque.ByteOrder, torque.IsSigned, torque.Factor, torque.Minimum, torque.Maximum));
        // -125 * 0.1 + 0 = -12.5, checked to nine decimal places.
        Assert.Equal(-12.5, torque.RawToPhysical(-125), 9);

        // The hash is over the UTF-8 bytes of the text, written as uppercase hex, and parsing the
        // same text twice gives the same value.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DemoVehicleDbc.Content))), db.Sha256);
        Assert.Equal(db.Sha256, DbcParser.Parse(DemoVehicleDbc.Content).Sha256);
    }

    [Fact]
    public void ParseFile_ReadsRealFileSectionsSkipsOthersAndNamesABadLine()
    {
        // VERSION "" gives an empty version, and m2M marks a signal that is multiplexed on mux
        // value 2.
        const string text = "VERSION \"\"\n\nNS_ :\n\tNS_DESC_\n\tCM_\n\tBA_DEF_\n\nBS_:\n\nBU_: ECU\n\n" +
            "BO_ 256 Body: 8 ECU\n SG_ Mode M : 7|4@0+ (1,0) [0|15] \"\" ECU\n SG_ Level m2M : 11|12@0- (0.5,-1.5) [0|0] \"°C\" ECU\n\n" +
            "BO_ 3221225472 VECTOR__INDEPENDENT_SIG_MSG: 0 Vector__XXX\n SG_ Orphan : 0|8@1+ (1,0) [0|0] \"\" Vector__XXX\n\n" +
            "CM_ SG_ 256 Level \"first line\nsecond line\";\nCM_ SG_ 256 Mode \"say \\\"hi\\\"\";\nCM_ BO_ 256 \"message note\";\n" +
            "BA_DEF_ BO_ \"GenMsgCycleTime\" INT 0 10000;\nVAL_TABLE_ Modes 0 \"Off\" ;\nVAL_ 256 Mode 2 \"Level shown\" ;\n";
        var folder = Path.Combine(AppContext.BaseDirectory, "dbc-fixtures");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "body.dbc");
        // Saved as Windows-1252/Latin-1, as DBC editors often do.
        File.WriteAllText(path, text.Replace("\n", "\r\n"), Encoding.Latin1);

        // The file is Latin-1 with CRLF, yet "°C" and the comment split across two lines must come
        // back as the original characters with a bare LF.
        var db = DbcParser.ParseFile(path);
        var body = Assert.Single(db.Messages);
        Assert.Equal(2, db.SignalCount);
        Assert.Equal("", db.Version);
        var mode = body.Signals[0];
        var level = body.Signals[1];
        Assert.Equal((DbcMultiplexerType.Multiplexer, DbcByteOrder.Motorola), (mode.MultiplexerType, mode.ByteOrder));
        Assert.Equal((DbcMultiplexerType.MultiplexedSignal, 2L, true, -1.5, "°C"), (level.MultiplexerType, level.MultiplexerValue, level.IsSigned, level.Offset, level.Unit));
        Assert.Equal("say \"hi\"", mode.Comment);
        Assert.Equal("first line\nsecond line", level.Comment);
        Assert.Equal("Level shown", mode.GetValueDescription(2));
        // Pseudo-message, its signal, the message comment, BA_DEF_ and VAL_TABLE_.
        Assert.Equal(5, db.Diagnostics.Count);
        Assert.Contains(db.Diagnostics, d => d.Contains("BA_DEF_"));

        // @2 is neither of the byte-order codes @0 and @1, so the signal on the third line is
        // rejected.
        var bad = Assert.Throws<FormatException>(() => DbcParser.Parse("VERSION \"1\"\nBO_ 1 M: 8 ECU\n SG_ S : 0|8@2+ (1,0) [0|0] \"\" ECU\n"));
        Assert.Contains("line 3", bad.Message);
    }
}
