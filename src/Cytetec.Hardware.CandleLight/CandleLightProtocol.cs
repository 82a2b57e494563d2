/*
 * Encodes and decodes the payloads exchanged with a CandleLight USB CAN adapter: vendor control
 * requests, bit-timing setup, and classic CAN frames. Capabilities read by ParseBitTimingConstants
 * are the limits CalculateBitTiming searches within, and SerializeBitTiming turns its result into
 * a control payload. Received buffers go to TryParseFrame; buffers it rejects can be named by
 * ClassifyRejectedFrame or decoded by TryReadFirmwareError. Every multi-byte field is
 * little-endian and goes through Read32 or Write32.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Cytetec.Hardware.CandleLight;

internal static class CandleLightProtocol
{
    internal const ushort OpenMokoVendorId = 0x1D50;
    internal const ushort GsUsbProductId = 0x606F;
    // bmRequestType of a vendor request to an interface: host to device, and device to host.
    internal const byte BmRequestOutVendorInterface = 0x41;
    internal const byte BmRequestInVendorInterface = 0xC1;
    internal const byte RequestHostFormat = 0;
    internal const byte RequestBitTiming = 1;
    internal const byte RequestMode = 2;
    internal const byte RequestBtConst = 4;
    internal const byte RequestDeviceConfig = 5;
    internal const uint HostByteOrder = 0x0000BEEF;
    /// <summary>
    /// Values for the first (mode) field of SerializeMode. ModeStart and ModeListenOnly are both 1
    /// but belong to different fields.
    /// </summary>
    internal const uint ModeReset = 0;
    internal const uint ModeStart = 1;
    /// <summary>
    /// Bits for the second (flags) field of SerializeMode.
    /// </summary>
    internal const uint ModeListenOnly = 1 << 0;
    internal const uint ModeHardwareTimestamp = 1 << 4;
    /// <summary>
    /// Capability bits, at the same positions as the matching mode flags.
    /// </summary>
    internal const uint FeatureListenOnly = 1 << 0;
    internal const uint FeatureHardwareTimestamp = 1 << 4;
    internal const uint RxEchoId = 0xFFFF_FFFF;
    /// <summary>
    /// The top three bits of the 32-bit wire id carry these flags. The masks below strip them to
    /// leave an 11-bit standard or 29-bit extended id.
    /// </summary>
    internal const uint CanEffFlag = 0x8000_0000;
    internal const uint CanRtrFlag = 0x4000_0000;
    internal const uint CanErrFlag = 0x2000_0000;
    internal const byte FlagOverflow = 1 << 0;
    internal const uint CanSffMask = 0x0000_07FF;
    internal const uint CanEffMask = 0x1FFF_FFFF;
    /// <summary>
    /// Frame layout: echo id at 0, wire id at 4, DLC at 8, channel at 9, flags byte at 10, data at
    /// 12 to 19. With timestamps enabled, a 32-bit timestamp follows at 20.
    /// </summary>
    internal const int ClassicFrameLength = 20;
    internal const int ClassicTimestampFrameLength = 24;

    /// <summary>
    /// Ten uint32 fields, in the order they appear in the capability response.
    /// </summary>
    internal readonly record struct BitTimingConstants(
        uint Feature,
        uint Clock,
        uint Tseg1Min,
        uint Tseg1Max,
        uint Tseg2Min,
        uint Tseg2Max,
        uint SjwMax,
        uint BrpMin,
        uint BrpMax,
        uint BrpIncrement);

    internal readonly record struct BitTiming(
        uint PropSeg,
        uint PhaseSeg1,
        uint PhaseSeg2,
        uint Sjw,
        uint Brp);

    /// <summary>
    /// Needs 10 × 4 = 40 bytes, and any bytes past 40 are ignored.
    /// </summary>
    internal static BitTimingConstants ParseBitTimingConstants(ReadOnlySpan<byte> value)
    {
        if (value.Length < 40)
        {
            throw new InvalidDataException("CandleLight returned a short bit-timing capability response.");
        }

        return new BitTimingConstants(
            BinaryPrimitives.ReadUInt32LittleEndian(value[..4]),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(4, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(8, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(12, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(16, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(20, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(24, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(28, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(32, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(36, 4)));
    }

    /// <summary>
    /// Tries each prescaler and keeps the one whose sample point lands closest to 87.5%. Example:
    /// with Clock 48,000,000, bitrate 500,000 and brp 6, quanta = 16, tseg2 = 2, tseg1 = 13, which
    /// splits into phase1 6 and prop 7. The sample point is 14/16 = 0.875, so the error is 0.
    /// </summary>
    internal static BitTiming CalculateBitTiming(uint bitrate, BitTimingConstants limits)
    {
        if (bitrate == 0 || limits.Clock == 0 || limits.BrpIncrement == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bitrate), "Invalid CandleLight bitrate capabilities.");
        }

        BitTiming? best = null;
        double bestError = double.MaxValue;

        for (var brp = limits.BrpMin; brp <= limits.BrpMax; brp += limits.BrpIncrement)
        {
            // Casting brp to double makes the product a double, so bitrate * brp cannot overflow
            // uint.
            var quanta = limits.Clock / (bitrate * (double)brp);
            var rounded = (uint)Math.Round(quanta);
            // Only prescalers giving an exact whole number of quanta are accepted. Below 3 quanta
            // there is no room for sync, tseg1 and tseg2.
            if (rounded < 3 || Math.Abs(quanta - rounded) > 1e-9)
            {
                continue;
            }

            const double samplePoint = 0.875;
            // One quantum goes to the sync segment, and tseg1 and tseg2 share the rest.
            var intermediate = rounded - 1;
            var tseg2 = (uint)Math.Round(rounded * (1 - samplePoint));
            // Clamping can push tseg1 out of range, and the check below then skips this prescaler.
            tseg2 = Math.Clamp(tseg2, limits.Tseg2Min, limits.Tseg2Max);
            var tseg1 = intermediate - tseg2;
            if (tseg1 < limits.Tseg1Min || tseg1 > limits.Tseg1Max)
            {
                continue;
            }

            var phase1 = Math.Max(1u, tseg1 / 2);
            var prop = tseg1 - phase1;
            // Moves one quantum from phase1 so the propagation segment is never zero.
            if (prop == 0)
            {
                prop = 1;
                phase1 = tseg1 - 1;
            }

            // SJW is 1 unless the device reports a maximum of 0.
            var sjw = Math.Min(1u, limits.SjwMax);
            // The achieved sample point is (sync + tseg1) / quanta.
            var error = Math.Abs((1 + tseg1) / (double)rounded - samplePoint);
            // A strict comparison means ties keep the earlier, smaller prescaler.
            if (error < bestError)
            {
                best = new BitTiming(prop, phase1, tseg2, sjw, brp);
                bestError = error;
            }

            // Stops before brp += BrpIncrement would pass BrpMax or wrap around uint.
            if (brp > limits.BrpMax - limits.BrpIncrement)
            {
                break;
            }
        }

        // best stays null when no prescaler gave whole quanta within the segment limits.
        return best ?? throw new NotSupportedException($"CandleLight cannot represent bitrate {bitrate:N0} with the device timing limits.");
    }

    /// <summary>
    /// Five uint32 fields make 20 bytes, which happens to match ClassicFrameLength.
    /// </summary>
    internal static byte[] SerializeBitTiming(BitTiming value)
    {
        var buffer = new byte[ClassicFrameLength];
        Write32(buffer, 0, value.PropSeg);
        Write32(buffer, 4, value.PhaseSeg1);
        Write32(buffer, 8, value.PhaseSeg2);
        Write32(buffer, 12, value.Sjw);
        Write32(buffer, 16, value.Brp);
        return buffer;
    }

    /// <summary>
    /// Mode goes at offset 0 and flags at offset 4, for example SerializeMode(ModeStart,
    /// ModeHardwareTimestamp).
    /// </summary>
    internal static byte[] SerializeMode(uint mode, uint flags)
    {
        var buffer = new byte[8];
        Write32(buffer, 0, mode);
        Write32(buffer, 4, flags);
        return buffer;
    }

    internal static byte[] SerializeHostFormat()
    {
        var buffer = new byte[4];
        Write32(buffer, 0, HostByteOrder);
        return buffer;
    }

    /// <summary>
    /// Builds a 20-byte frame without the timestamp tail.
    /// </summary>
    internal static byte[] SerializeFrame(
        uint echoId,
        uint id,
        bool extended,
        bool remote,
        byte channel,
        ReadOnlySpan<byte> data)
    {
        if (data.Length > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(data));
        }

        var frame = new byte[ClassicFrameLength];
        // id is ORed in without masking, so it must already fit the 11-bit or 29-bit range.
        var wireId = id | (extended ? CanEffFlag : 0u) | (remote ? CanRtrFlag : 0u);
        Write32(frame, 0, echoId);
        Write32(frame, 4, wireId);
        frame[8] = checked((byte)data.Length);
        frame[9] = channel;
        // The flags byte, byte 11 and any unused data bytes stay zero from the new array.
        data.CopyTo(frame.AsSpan(12));
        return frame;
    }

    /// <summary>
    /// Id has the flag bits stripped. Data is empty for remote frames, and TimestampUs is null when
    /// timestamps are off.
    /// </summary>
    internal readonly record struct ParsedFrame(
        uint EchoId,
        uint Id,
        bool Extended,
        bool Remote,
        byte Dlc,
        byte[] Data,
        ulong? TimestampUs);

    internal static bool TryParseFrame(
        ReadOnlySpan<byte> value,
        bool timestampEnabled,
        out ParsedFrame frame)
    {
        frame = default;
        var expectedLength = timestampEnabled ? ClassicTimestampFrameLength : ClassicFrameLength;
        if (value.Length < expectedLength)
        {
            return false;
        }

        var echoId = Read32(value[0..4]);
        var rawId = Read32(value.Slice(4, 4));
        var dlc = value[8];
        // CAN error frames are rejected here and left to TryReadFirmwareError.
        if (dlc > 8 || (rawId & CanErrFlag) != 0)
        {
            return false;
        }

        // Remote frames carry no payload, so Data is empty even when the DLC is nonzero.
        var dataLength = (rawId & CanRtrFlag) == 0 ? dlc : 0;
        var timestamp = timestampEnabled ? (ulong?)Read32(value.Slice(ClassicFrameLength, 4)) : null;
        frame = new ParsedFrame(
            echoId,
            rawId & ((rawId & CanEffFlag) != 0 ? CanEffMask : CanSffMask),
            (rawId & CanEffFlag) != 0,
            (rawId & CanRtrFlag) != 0,
            dlc,
            value.Slice(12, dataLength).ToArray(),
            timestamp);
        return true;
    }

    /// <summary>
    /// Checks in the same order as TryParseFrame: length, then the error flag, then the DLC.
    /// "InvalidFrame" is returned only when none of these checks fail.
    /// </summary>
    internal static string ClassifyRejectedFrame(ReadOnlySpan<byte> value, bool timestampEnabled)
    {
        var expectedLength = timestampEnabled ? ClassicTimestampFrameLength : ClassicFrameLength;
        if (value.Length < expectedLength)
        {
            return "ShortFrame";
        }

        if ((Read32(value.Slice(4, 4)) & CanErrFlag) != 0)
        {
            return "CanErrorFrame";
        }

        return value[8] > 8
            ? "InvalidDlc"
            : "InvalidFrame";
    }

    /// <summary>
    /// Reads whichever fields fit in a buffer that may be short, giving null for each one that does
    /// not. canId keeps its flag bits.
    /// </summary>
    internal static void ReadRawMetadata(
        ReadOnlySpan<byte> value,
        bool timestampEnabled,
        out uint? canId,
        out byte? dlc,
        out uint? timestampUs)
    {
        canId = value.Length < 8 ? null : Read32(value.Slice(4, 4));
        dlc = value.Length < 9 ? null : value[8];
        timestampUs = timestampEnabled && value.Length >= ClassicTimestampFrameLength
            ? Read32(value.Slice(ClassicFrameLength, 4))
            : null;
    }

    /// <summary>
    /// The flags byte sits at offset 10, and the result is null when the buffer has 10 bytes or
    /// fewer.
    /// </summary>
    internal static byte? ReadRawFlags(ReadOnlySpan<byte> value) =>
        value.Length > 10 ? value[10] : null;

    internal readonly record struct FirmwareError(
        byte[] Data,
        bool UsbInOverflow,
        bool CanRxFail,
        bool LegacyRxOverflow);

    /// <summary>
    /// Requires a full 20-byte frame with the error flag set and a DLC of at least 8. It then maps
    /// bits 3 and 0 of data byte 5 and bit 0 of data byte 1 to the three flags.
    /// </summary>
    internal static bool TryReadFirmwareError(ReadOnlySpan<byte> value, out FirmwareError error)
    {
        error = default;
        if (value.Length < ClassicFrameLength ||
            (Read32(value.Slice(4, 4)) & CanErrFlag) == 0 ||
            value[8] < 8)
        {
            return false;
        }

        var data = value.Slice(12, 8).ToArray();
        error = new FirmwareError(
            data,
            (data[5] & 0x08) != 0,
            (data[5] & 0x01) != 0,
            (data[1] & 0x01) != 0);
        return true;
    }

    private static uint Read32(ReadOnlySpan<byte> value) =>
        BinaryPrimitives.ReadUInt32LittleEndian(value);

    /// <summary>
    /// Slice throws if offset + 4 goes past the end of the span.
    /// </summary>
    private static void Write32(Span<byte> value, int offset, uint data) =>
        BinaryPrimitives.WriteUInt32LittleEndian(value.Slice(offset, 4), data);
}
