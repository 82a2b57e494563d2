/*
 * Loops transmitted frames back as received frames in memory, with no hardware involved. OpenAsync
 * sets a flag that SendAsync requires. SendAsync restamps each frame with a new sequence, a new
 * timestamp and Rx direction, then queues it. ReadAllAsync yields queued frames in order. Closing
 * clears the flag, and disposal also completes the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>
/// Portable explicit loopback channel. It is used by CI and development so normal test runs
/// require neither a vendor SDK nor a physical CAN probe; it remains isolated from hardware code.
/// </summary>
public sealed class VirtualCanChannel : ICanChannel
{
    /// <summary>
    /// Unbounded, so sends never wait for a reader and unread frames stay queued.
    /// </summary>
    readonly Channel<CanFrame> _frames = Channel.CreateUnbounded<CanFrame>();
    long _sequence;
    public CanDeviceDescriptor Device { get; } = new CanDeviceDescriptor("VIRTUAL", "LOOPBACK", "Virtual CAN Loopback", 1, true, "Ready");
    public CanCapabilities Capabilities { get; } = new CanCapabilities(true, true, true, 1);
    public int ChannelIndex => 0;
    public bool IsOpen { get; private set; }

    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The configuration is not read; opening only sets the flag.
        IsOpen = true;
        return Task.CompletedTask;
    }

    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        if (!IsOpen) throw new InvalidOperationException("Virtual CAN is closed.");
        cancellationToken.ThrowIfCancellationRequested();
        // Sequences count 1, 2, 3 across sent frames, and the with copy leaves the caller's frame
        // unchanged.
        var received = frame with { Sequence = Interlocked.Increment(ref _sequence), TimestampTicks = Stopwatch.GetTimestamp(), Direction = CanDirection.Rx };
        return _frames.Writer.WriteAsync(received, cancellationToken);
    }

    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken) => _frames.Reader.ReadAllAsync(cancellationToken);
    public Task ResetAsync(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return Task.CompletedTask; }
    public Task CloseAsync(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); IsOpen = false; return Task.CompletedTask; }
    /// <summary>
    /// Completing the writer lets readers drain the remaining frames and then finish.
    /// </summary>
    public async ValueTask DisposeAsync() { await CloseAsync(CancellationToken.None); _frames.Writer.TryComplete(); }
}
