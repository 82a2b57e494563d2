/*
 * Checks the identifier ranges that CanFrame.Create accepts and the inconsistent frames that
 * ValidateClassical rejects.
 */
using Cytetec.Can;

namespace Cytetec.Tests.Can;

public class CanFrameTests
{
    [Fact]
    public void Create_AcceptsStandardAndExtendedIdentifierRanges()
    {
        // The DLC comes from the payload length, and a created frame is marked Tx.
        var frame = CanFrame.Create(0x7FF, new byte[] { 1, 2, 3 }, sequence: 42);
        Assert.Equal(3, frame.Dlc);
        Assert.Equal(42, frame.Sequence);
        Assert.Equal(CanDirection.Tx, frame.Direction);
        // 0x800 is one past the largest 11-bit id, so it is accepted only with extended set.
        Assert.Throws<ArgumentOutOfRangeException>(() => CanFrame.Create(0x800, Array.Empty<byte>()));
        Assert.True(CanFrame.Create(0x800, Array.Empty<byte>(), extended: true).IsExtendedId);
        // 0x20000000 is one past the largest 29-bit id.
        Assert.Throws<ArgumentOutOfRangeException>(() => CanFrame.Create(0x20000000, Array.Empty<byte>(), extended: true));
    }

    [Fact]
    public void ValidateClassical_RejectsBadLengthsFdFlagsAndProtocol()
    {
        // Nine payload bytes exceed classical CAN's eight.
        Assert.Throws<ArgumentException>(() => CanFrame.Create(0x100, new byte[9]));
        var frame = CanFrame.Create(0x100, new byte[] { 1, 2 });
        // The copy's DLC of 3 no longer matches its two data bytes.
        Assert.Throws<ArgumentException>(() => (frame with { Dlc = 3 }).ValidateClassical());
        // These two flags exist only in CAN FD, so a classical frame carrying either is refused.
        Assert.Throws<ArgumentException>(() => (frame with { BitRateSwitch = true }).ValidateClassical());
        Assert.Throws<ArgumentException>(() => (frame with { ErrorStateIndicator = true }).ValidateClassical());
        // Even a consistent frame is refused once its protocol says CAN FD, and with a different
        // exception type.
        Assert.Throws<NotSupportedException>(() => (frame with { Protocol = CanProtocol.CanFd }).ValidateClassical());
        // A remote frame carries its DLC without payload bytes.
        (frame with { IsRemoteFrame = true, Dlc = 4, Data = ReadOnlyMemory<byte>.Empty }).ValidateClassical();
        // Even without payload, a remote frame's DLC must stay within the classical range.
        Assert.Throws<ArgumentException>(() => (frame with { IsRemoteFrame = true, Dlc = 9, Data = ReadOnlyMemory<byte>.Empty }).ValidateClassical());
    }
}
