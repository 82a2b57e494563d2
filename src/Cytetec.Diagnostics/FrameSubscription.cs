using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Diagnostics;

public sealed class FrameSubscription : IDisposable
{
    private readonly Action<Guid> _remove;
    internal Guid Id { get; } = Guid.NewGuid();
    internal ChannelWriter<CanFrame> Writer { get; }
    public ChannelReader<CanFrame> Reader { get; }
    internal Func<CanFrame, bool> Filter { get; }

    internal FrameSubscription(int capacity, Action<Guid> remove, Func<CanFrame, bool> filter)
    {
        _remove = remove;
        Filter = filter;
        // A writer is offered only frames matching its immutable filter. Drop
        // mode would silently make selective diagnostics lossy. In wait mode a
        // full buffer makes TryWrite fail, so the session can end the subscription.
        var channel = Channel.CreateBounded<CanFrame>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });
        Reader = channel.Reader;
        Writer = channel.Writer;
    }

    public void Dispose()
    {
        // Removing the subscription first stops Publish offering it new frames before the writer
        // completes. Both calls tolerate repeats.
        _remove(Id);
        Writer.TryComplete();
    }
}
