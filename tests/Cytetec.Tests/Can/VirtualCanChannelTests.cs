/*
 * Checks that the loopback channel returns each sent frame as an Rx frame, with sequence numbers
 * counting from 1 in send order, and that a closed channel refuses to send.
 */
using Cytetec.Can;

namespace Cytetec.Tests.Can;

public class VirtualCanChannelTests
{
    [Fact]
    public async Task Loopback_TurnsSentFrameIntoReceivedFrame_AndClosedChannelRefusesSend()
    {
        await using ICanChannel channel = new VirtualCanChannel();
        await channel.OpenAsync(new CanChannelConfiguration(500_000));
        await channel.SendAsync(CanFrame.Create(0x123, new byte[] { 0xAA }));
        await channel.SendAsync(CanFrame.Create(0x124, new byte[] { 0xBB }));

        await using var frames = channel.ReadAllAsync().GetAsyncEnumerator();
        Assert.True(await frames.MoveNextAsync());
        // Only the direction changes on the way back. The id stays the same, and this first frame
        // gets sequence 1.
        Assert.Equal((0x123u, CanDirection.Rx, 1L), (frames.Current.Id, frames.Current.Direction, frames.Current.Sequence));
        Assert.True(await frames.MoveNextAsync());
        Assert.Equal(2L, frames.Current.Sequence);

        await channel.CloseAsync();
        // Closing is enough, and no dispose is needed, for SendAsync to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await channel.SendAsync(CanFrame.Create(0x1, Array.Empty<byte>())));
    }
}
