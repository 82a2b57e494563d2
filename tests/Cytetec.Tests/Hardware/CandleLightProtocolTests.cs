/*
 * Tests the candleLight protocol helpers, which the `using static` import lets the tests call
 * directly. They cover bit-timing selection at a 48 MHz clock, and frame serialization with an
 * optional four-byte timestamp read back by the parser. They also cover the rejection reasons for
 * packets the parser refuses, decoding of firmware error frames, and widening of the adapter's
 * 32-bit microsecond counter into a 64-bit timestamp.
 */
using Cytetec.Hardware.CandleLight;
using static Cytetec.Hardware.CandleLight.CandleLightProtocol;

namespace Cytetec.Tests.Hardware;

public class CandleLightProtocolTests
{
    // The bit-timing limits a candleLight STM32F0 adapter reports.
    private static readonly BitTimingConstants Limits = new(0, 48_000_000, 1, 16, 1, 8, 4, 1, 1024, 1);

    [Fact]
    public void CalculateBitTiming_At48MHz_PicksSixteenQuantaAndRefusesUnreachableRate()
    {
        // 48 MHz divided by each prescaler gives 16 quanta per bit. For example, 48 000 000 / 3 =
        // 16 MHz, which is 16 quanta at 1 Mbit/s, and 48 000 000 / 24 = 2 MHz, which is 16 quanta
        // at 125 kbit/s.
        foreach (var (bitrate, brp) in new[] { (1_000_000u, 3u), (500_000u, 6u), (250_000u, 12u), (125_000u, 24u) })
            Assert.Equal(new BitTiming(7, 6, 2, 1, brp), CalculateBitTiming(bitrate, Limits));
        // 48 000 000 / 33 333 is not a whole number, so no whole prescaler and quanta count lands
        // exactly on this rate; the call throws instead of returning a nearby rate.
        Assert.Throws<NotSupportedException>(() => CalculateBitTiming(33_333, Limits));
    }

    [Fact]
    public void Frame_RoundTripsWithTimestampAndTellsEchoFromReceived()
    {
        var wire = SerializeFrame(RxEchoId, 0x1ABCDE, true, false, 0, new byte[] { 1, 2, 3 });
        // The timestamp is appended after the serialized frame and the parse is told to expect it;
        // 0xFFFF_FFF0 comes back unchanged as a 64-bit value.
        Assert.True(TryParseFrame(wire.Concat(BitConverter.GetBytes(0xFFFF_FFF0u)).ToArray(), true, out var frame));
        Assert.Equal((RxEchoId, 0x1ABCDEu, true, false, (byte)3, 0xFFFF_FFF0ul), (frame.EchoId, frame.Id, frame.Extended, frame.Remote, frame.Dlc, frame.TimestampUs));
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Data);
        // Echo id 0 and a parse without a timestamp; the remote flag survives even though the
        // frame has no data.
        Assert.True(TryParseFrame(SerializeFrame(0, 0x123, false, true, 0, []), false, out var echo));
        Assert.Equal((0u, 0x123u, true, 0), (echo.EchoId, echo.Id, echo.Remote, echo.Data.Length));
    }

    [Fact]
    public void ShortOrMalformedPacket_IsRejectedWithReason()
    {
        var wire = SerializeFrame(RxEchoId, 0x123, false, false, 0, new byte[8]);
        // An eight-byte payload with no timestamp is too short once the parser expects the extra
        // four bytes.
        Assert.False(TryParseFrame(wire, true, out _));
        Assert.Equal("ShortFrame", ClassifyRejectedFrame(wire, true));
        // Byte 8 of this layout holds the DLC; 9 is above the classical maximum of 8, so the
        // packet is rejected as InvalidDlc even though its length fits.
        wire[8] = 9;
        Assert.False(TryParseFrame(wire, false, out _));
        Assert.Equal("InvalidDlc", ClassifyRejectedFrame(wire, false));
        // Only the first eight bytes are passed, so the byte at index 8 lies outside the span; the
        // id is still recovered and the DLC comes back null.
        ReadRawMetadata(wire.AsSpan(0, 8), false, out var id, out var dlc, out _);
        Assert.Equal((0x123u, (byte?)null), (id, dlc));
    }

    [Fact]
    public void FirmwareErrorFrame_IsReadAndNotParsedAsData()
    {
        var data = new byte[8];
        // The bits set in data[1] and data[5] are expected to read back as the three firmware
        // flags asserted below.
        data[1] = 0x01;
        data[5] = 0x09;
        var wire = SerializeFrame(RxEchoId, CanErrFlag, false, false, 0, data);
        Assert.False(TryParseFrame(wire, false, out _));
        Assert.Equal("CanErrorFrame", ClassifyRejectedFrame(wire, false));
        Assert.True(TryReadFirmwareError(wire, out var error));
        Assert.Equal((true, true, true), (error.UsbInOverflow, error.CanRxFail, error.LegacyRxOverflow));
        // The same payload under an ordinary id is not read as an error, so the error flag in the
        // id decides, not the data.
        Assert.False(TryReadFirmwareError(SerializeFrame(RxEchoId, 0x123, false, false, 0, data), out _));
    }

    [Fact]
    public void HardwareTimestampTracker_ExtendsAcrossThirtyTwoBitWrap()
    {
        var tracker = new HardwareTimestampTracker();
        Assert.Equal(0xFFFF_FFF0ul, tracker.Track(0xFFFF_FFF0u));
        // 0x10 is below the previous 0xFFFF_FFF0, so a wrap is counted and 2^32 is added.
        Assert.Equal(0x1_0000_0010ul, tracker.Track(0x10u));
        // 0x08 is only slightly below 0x10 and stays in the same wrap epoch, so a small step
        // backwards does not count as another wrap.
        Assert.Equal(0x1_0000_0008ul, tracker.Track(0x08u));
        tracker.Reset();
        // Reset drops the wrap count, so the same raw value maps back to itself.
        Assert.Equal(0x08ul, tracker.Track(0x08u));
    }
}
