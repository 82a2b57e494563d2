/*
 * Tests DbcSignalDecoder against a small inline database. One message mixes Intel and Motorola,
 * signed and unsigned, scaled and range-limited signals, and another is multiplexed. Frames go in
 * either directly through DecodeFrame or through a channel reader after Start. Results are read
 * from GetSnapshot, where each signal carries a raw value, a physical value, a unit, a value
 * description and a quality. The channel tests check that quality turns to Timeout once no frame
 * arrives within the freshness window, and that disposal stays quiet after the channel ended in an
 * error.
 */
using System.Threading.Channels;
using Cytetec.Can;
using Cytetec.Dbc.Parsers;
using Cytetec.Signals;
using Cytetec.Signals.Models;

namespace Cytetec.Tests.Signals;

public class DbcSignalDecoderTests
{
    const string Dbc = """
BO_ 256 Mixed: 8 ECU
 SG_ IntelU : 0|12@1+ (0.5,10) [10|100] "V" ECU
 SG_ IntelS : 12|12@1- (1,0) [0|0] "" ECU
 SG_ MotoU : 31|16@0+ (1,0) [0|65535] "" ECU
 SG_ MotoS : 47|8@0- (2,0) [-10|10] "" ECU
 SG_ MotoMid : 19|12@0+ (1,0) [0|0] "" ECU
 SG_ Tail : 56|8@1+ (1,0) [0|0] "" ECU
BO_ 512 Muxed: 8 ECU
 SG_ Mux M : 0|8@1+ (1,0) [0|0] "" ECU
 SG_ SigA m0 : 8|8@1+ (1,0) [0|0] "" ECU
 SG_ SigB m1 : 8|8@1- (1,0) [0|0] "" ECU
VAL_ 256 MotoU 4660 "Magic" ;
""";

    static readonly byte[] Mixed = { 0xC8, 0xE0, 0xFF, 0x12, 0x34, 0xFB, 0x00, 0x07 };

    /// <summary>
    /// Each call takes a new snapshot, so reads after another DecodeFrame see the updated values.
    /// </summary>
    static SignalValue Get(DbcSignalDecoder decoder, string name)
    {
        Assert.True(decoder.GetSnapshot().TryGetSignal(name, out var value));
        return value!;
    }

    [Fact]
    public async Task DecodeFrame_IntelMotorolaSignedScaledRangedAndShortPayloads()
    {
        await using var decoder = new DbcSignalDecoder(DbcParser.Parse(Dbc));
        decoder.DecodeFrame(CanFrame.Create(0x100, Mixed));
        // 200 * 0.5 + 10 = 110 lies past [10|100].
        Assert.Equal((110.0, SignalQuality.OutOfRange, "V"), (Get(decoder, "IntelU").PhysicalValue, Get(decoder, "IntelU").Quality, Get(decoder, "IntelU").Unit));
        // Equal limits [0|0] mean no range check.
        Assert.Equal((-2L, SignalQuality.Good), (Get(decoder, "IntelS").RawValue, Get(decoder, "IntelS").Quality));
        // MotoU has factor 1 and offset 0, so its physical value equals the raw 4660, which VAL_
        // maps to "Magic".
        Assert.Equal((4660.0, "Magic"), (Get(decoder, "MotoU").PhysicalValue, Get(decoder, "MotoU").ValueDescription));
        // -10 sits exactly on the lower limit of [-10|10] and still counts as Good, so the limits
        // are inclusive.
        Assert.Equal((-10.0, SignalQuality.Good), (Get(decoder, "MotoS").PhysicalValue, Get(decoder, "MotoS").Quality));
        // Starts mid-byte: bits 19..16 of byte 2, then all of byte 3.
        Assert.Equal(0xF12L, Get(decoder, "MotoMid").RawValue);
        Assert.Equal(7.0, Get(decoder, "Tail").PhysicalValue);

        // Tail occupies bits 56..63, which lie in the missing eighth byte, while MotoS fits inside
        // the first seven bytes and keeps decoding.
        decoder.DecodeFrame(CanFrame.Create(0x100, Mixed.AsMemory(0, 7)));
        Assert.Equal(SignalQuality.InvalidLength, Get(decoder, "Tail").Quality);
        Assert.Equal(SignalQuality.Good, Get(decoder, "MotoS").Quality);
    }

    [Fact]
    public async Task DecodeFrame_MultiplexedSignalsOnlyForTheirMuxValue()
    {
        await using var decoder = new DbcSignalDecoder(DbcParser.Parse(Dbc));
        // Mux value 0 selects SigA. SigB has never been decoded, so it stays Initial.
        decoder.DecodeFrame(CanFrame.Create(0x200, new byte[] { 0, 5 }));
        Assert.Equal((5.0, SignalQuality.Good), (Get(decoder, "SigA").PhysicalValue, Get(decoder, "SigA").Quality));
        Assert.Equal(SignalQuality.Initial, Get(decoder, "SigB").Quality);

        // Mux value 1 selects SigB, and 0xFE read as a signed 8-bit value is -2. SigA is left at
        // its last value instead of being cleared.
        decoder.DecodeFrame(CanFrame.Create(0x200, new byte[] { 1, 0xFE }));
        Assert.Equal(-2.0, Get(decoder, "SigB").PhysicalValue);
        Assert.Equal(5.0, Get(decoder, "SigA").PhysicalValue);
    }

    [Fact]
    public async Task Start_DecodesFromTheChannelThenTimesOutAfterTheFreshnessWindow()
    {
        // 100 ms freshness window: a signal with no new frame for longer than that is reported as
        // Timeout.
        await using var decoder = new DbcSignalDecoder(DbcParser.Parse(Dbc), TimeSpan.FromMilliseconds(100));
        var channel = Channel.CreateUnbounded<CanFrame>();
        decoder.Start(channel.Reader);
        channel.Writer.TryWrite(CanFrame.Create(0x100, Mixed));
        await Until(() => Get(decoder, "MotoS").Quality == SignalQuality.Good);
        await Until(() => Get(decoder, "MotoS").Quality == SignalQuality.Timeout);
        // Timeout changes only the quality; the last physical value is kept.
        Assert.Equal(-10.0, Get(decoder, "MotoS").PhysicalValue);
    }

    [Fact]
    public async Task DisposeAsync_AfterTheChannelCompletedWithAnError_DoesNotThrow()
    {
        var decoder = new DbcSignalDecoder(DbcParser.Parse(Dbc));
        var channel = Channel.CreateUnbounded<CanFrame>();
        channel.Writer.TryWrite(CanFrame.Create(0x100, Mixed));
        // The channel ends with an error right after one frame, so the reader loop sees the fault
        // as soon as that frame is consumed.
        channel.Writer.TryComplete(new InvalidOperationException("session faulted"));
        decoder.Start(channel.Reader);
        await Until(() => Get(decoder, "MotoS").Quality == SignalQuality.Good);
        await Task.Delay(100);
        // Passes as long as disposal does not rethrow the channel's completion error.
        await decoder.DisposeAsync();
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls up to 250 times at 20 ms, about 5 s, then asserts, so a condition that never holds
        // fails instead of hanging.
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }
}
