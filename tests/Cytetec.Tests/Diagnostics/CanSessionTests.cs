/*
 * Exercises CanSession over a loopback channel. It checks that subscribers see both the Tx copy of
 * a sent frame and its Rx loopback, that statistics count them, that disposing the session closes
 * the channel and completes subscribers, that a read stream ending on its own faults the session,
 * and that a full subscriber ends alone with an overflow.
 */
using Cytetec.Can;
using Cytetec.Diagnostics;

namespace Cytetec.Tests.Diagnostics;

public class CanSessionTests
{
    /// <summary>
    /// Connects and opens the channel in one call. Only listen-only mode varies between tests.
    /// </summary>
    static Task<CanSession> Connect(ICanChannel channel, bool listenOnly = false) =>
        CanSession.ConnectAsync(channel, new CanChannelConfiguration(500_000, ListenOnly: listenOnly));

    [Fact]
    public async Task Subscribers_SeeSentAndReceivedFrames_AndDisposeClosesChannel()
    {
        ICanChannel channel = new VirtualCanChannel();
        var session = await Connect(channel);
        var subscription = session.Subscribe();

        await session.SendAsync(CanFrame.Create(0x321, new byte[] { 1, 2 }));

        // The pump may publish the looped-back copy before SendAsync publishes its own.
        var frames = new[] { await subscription.Reader.ReadAsync(), await subscription.Reader.ReadAsync() };
        var sent = Assert.Single(frames, f => f.Direction == CanDirection.Tx);
        var received = Assert.Single(frames, f => f.Direction == CanDirection.Rx);
        Assert.Equal((0x321u, 0x321u), (sent.Id, received.Id));
        // Publish order may vary, but the sequence numbers still put the send before its loopback.
        Assert.True(received.Sequence > sent.Sequence);
        Assert.Equal((1L, 1L), (session.Statistics.Received, session.Statistics.Transmitted));

        await session.DisposeAsync();
        Assert.False(channel.IsOpen);
        Assert.Equal(ConnectionState.Closed, session.State);
        // The await would throw if the subscription had ended with an error, so this confirms it
        // completed normally.
        await subscription.Reader.Completion;
    }

    [Fact]
    public async Task ListenOnly_RefusesSend()
    {
        await using var session = await Connect(new VirtualCanChannel(), listenOnly: true);
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await session.SendAsync(CanFrame.Create(0x1, new byte[] { 1 })));
    }

    [Fact]
    public async Task ReadStreamEndingUnexpectedly_FaultsSessionAndCompletesSubscribersWithError()
    {
        ICanChannel channel = new VirtualCanChannel();
        await using var session = await Connect(channel);
        var subscription = session.Subscribe();

        // Disposing the channel under the session ends its read stream without the session asking
        // for it.
        await channel.DisposeAsync();

        await Assert.ThrowsAsync<IOException>(() => subscription.Reader.Completion);
        Assert.Equal(ConnectionState.Faulted, session.State);
        // A faulted session refuses new subscribers.
        Assert.Throws<InvalidOperationException>(() => session.Subscribe());
    }

    [Fact]
    public async Task FullSubscriber_EndsWithOverflowAndIsCounted()
    {
        await using var session = await Connect(new VirtualCanChannel());
        var subscription = session.Subscribe(capacity: 1);

        // Nothing reads while two sends publish their Tx copies, so the second cannot fit.
        await session.SendAsync(CanFrame.Create(0x10, new byte[] { 1 }));
        await session.SendAsync(CanFrame.Create(0x11, new byte[] { 2 }));

        // The reader first yields the frame it holds, then its completion rethrows the overflow.
        await Assert.ThrowsAsync<CanBufferOverflowException>(async () =>
        {
            await foreach (var _ in subscription.Reader.ReadAllAsync()) { }
        });
        Assert.Equal(1, session.Statistics.SubscriptionOverflows);
        // The overflow ends only that subscription and leaves the session usable.
        Assert.NotEqual(ConnectionState.Faulted, session.State);
    }
}
