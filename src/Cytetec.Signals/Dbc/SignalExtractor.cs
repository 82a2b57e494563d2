using Cytetec.Dbc.Models;

namespace Cytetec.Dbc.Parsers;

/// <summary>Thrown when a signal's bits lie past the end of the payload.</summary>
public sealed class SignalPayloadTooShortException : Exception
{
    public SignalPayloadTooShortException() : base("The payload is too short for the signal.") { }
}

public static class SignalExtractor
{
    /// <summary>
    /// Reads a signal's raw bits. Intel (@1) counts up from the start bit; Motorola (@0) starts at the
    /// most significant bit and runs down through each byte into bit 7 of the next.
    /// </summary>
    public static long ExtractRaw(ReadOnlySpan<byte> data, DbcSignal signal)
    {
        ulong raw = 0;
        var bit = signal.StartBit;
        for (var i = 0; i < signal.Length; i++)
        {
            if (bit / 8 >= data.Length) throw new SignalPayloadTooShortException();
            var value = (ulong)(data[bit / 8] >> (bit % 8)) & 1;
            if (signal.ByteOrder == DbcByteOrder.Intel) { raw |= value << i; bit++; }
            else { raw = (raw << 1) | value; bit = bit % 8 == 0 ? bit + 15 : bit - 1; }
        }
        if (signal.IsSigned && signal.Length is > 0 and < 64 && (raw >> (signal.Length - 1) & 1) != 0) raw |= ulong.MaxValue << signal.Length;
        return (long)raw;
    }
}
