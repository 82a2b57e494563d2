/*
 * Runs one CANlib channel. OpenAsync opens the handle, sets the bitrate, output mode and bus-on,
 * then starts a polling receive task. That task turns each message into an Rx frame and queues it
 * in a bounded channel, which callers read through ReadAllAsync. SendAsync and ResetAsync call
 * CANlib directly on the open handle. CloseAsync cancels and awaits the receive task before taking
 * the bus off and closing the handle. A receive failure or a full queue completes the frame
 * channel with the error, and the next open replaces it.
 */
using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Hardware.Kvaser;

internal sealed class KvaserChannel(CanDeviceDescriptor device, int channelIndex) : ICanChannel, IAsyncDisposable
{
    /// <summary>The receive loop is the only writer; TryWrite on a full buffer ends the channel with an overflow error.</summary>
    private Channel<CanFrame> _frames = Channel.CreateBounded<CanFrame>(FrameOptions);
    /// <summary>
    /// Wait mode never blocks here, because the loop uses TryWrite, which returns false once 4096
    /// frames are waiting.
    /// </summary>
    private static readonly BoundedChannelOptions FrameOptions =
        new(4096) { SingleReader = false, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait };
    /// <summary>Set when the receive loop completed the frame channel with its error.</summary>
    private bool _framesFaulted;

    private CancellationTokenSource? _receiveCancellation;
    private Task? _receiveTask;
    private int _handle = -1;
    /// <summary>
    /// This counter is not reset on reopen, so sequence numbers keep rising across sessions of one
    /// instance.
    /// </summary>
    private long _sequence;
    private bool _listenOnly;

    public CanDeviceDescriptor Device { get; } = device;
    public int ChannelIndex { get; } = channelIndex;
    public bool IsOpen { get; private set; }
    public CanCapabilities Capabilities { get; } = new(ClassicalCan: true, CanFd: false, ExtendedIdentifiers: true, ChannelCount: 1);

    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (configuration.Protocol != CanProtocol.ClassicalCan)
            throw new NotSupportedException("The Kvaser adapter supports Classical CAN only.");
        if (IsOpen)
            throw new InvalidOperationException("Kvaser channel is already open.");

        // The bitrate is mapped first, so an unsupported bitrate throws before the library or any
        // channel is touched.
        var bitrate = KvaserNative.MapBitrate(configuration.Bitrate);
        KvaserNative.InitializeLibrary();
        var handle = KvaserNative.OpenChannel(ChannelIndex, KvaserNative.OpenAcceptVirtual);
        if (handle < 0)
            throw new IOException($"Kvaser canOpenChannel failed with status {handle}.");
        var status = KvaserNative.SetBusParams(handle, bitrate, 0, 0, 0, 0, 0);
        // Each step runs only while the previous one returned Ok, so status holds the first
        // failure.
        if (status == KvaserNative.Ok)
            status = KvaserNative.SetBusOutputControl(handle, configuration.ListenOnly ? KvaserNative.DriverSilent : KvaserNative.DriverNormal);
        if (status == KvaserNative.Ok)
            status = KvaserNative.BusOn(handle);
        if (status != KvaserNative.Ok)
        {
            // On any setup failure the handle is closed so nothing stays open. The close result is
            // dropped so that the setup status is the one reported.
            _ = KvaserNative.Close(handle);
            throw new IOException($"Kvaser channel setup failed with status {status}.");
        }

        _handle = handle;
        IsOpen = true;
        _listenOnly = configuration.ListenOnly;
        // A loop that failed completed the frame channel, so the reopened channel starts a new one.
        if (_framesFaulted) { _frames = Channel.CreateBounded<CanFrame>(FrameOptions); _framesFaulted = false; }
        _receiveCancellation = new CancellationTokenSource();
        // IsOpen and the handle are set before the loop starts, because the loop reads _handle on
        // every poll.
        _receiveTask = Task.Run(() => ReceiveLoop(_receiveCancellation.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        if (!IsOpen)
            throw new InvalidOperationException("Kvaser channel is closed.");
        cancellationToken.ThrowIfCancellationRequested();
        frame.ValidateClassical();
        if (_listenOnly)
            throw new InvalidOperationException("Cannot send in listen-only mode.");

        // canWrite gets a fixed 8-byte array. Bytes past the frame's data stay zero, and the DLC
        // says how many count.
        var data = new byte[8];
        frame.Data.Span.CopyTo(data);
        var status = KvaserNative.Write(_handle, (int)frame.Id, data, frame.Dlc, KvaserNative.WriteFlags(frame));
        if (status != KvaserNative.Ok)
            throw new IOException($"Kvaser transmit failed with status {status}.");
        return ValueTask.CompletedTask;
    }

    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken)
        => _frames.Reader.ReadAllAsync(cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsOpen)
            return Task.CompletedTask;
        var status = KvaserNative.ResetBus(_handle);
        if (status != KvaserNative.Ok)
            throw new IOException($"Kvaser reset failed with status {status}.");
        return Task.CompletedTask;
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        if (!IsOpen) return;
        IsOpen = false;
        // The loop is cancelled and awaited before bus-off and close, so no canRead runs against a
        // handle being closed.
        _receiveCancellation?.Cancel();
        if (_receiveTask is not null)
        {
            try { await _receiveTask; }
            catch (OperationCanceledException) when (_receiveCancellation?.IsCancellationRequested == true) { }
        }
        _ = KvaserNative.BusOff(_handle);
        _ = KvaserNative.Close(_handle);
        _handle = -1;
        _receiveCancellation?.Dispose(); _receiveCancellation = null; _receiveTask = null;
    }

    private async Task ReceiveLoop(CancellationToken cancellationToken)
    {
        var data = new byte[8];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var status = KvaserNative.Read(_handle, out var id, data, out var dlc, out var flags, out var time);
                // Reads are polled without blocking. NoMessage means the queue is empty, so the
                // loop sleeps 1 ms and tries again. A cancelled delay throws
                // OperationCanceledException, which the matching catch below swallows.
                if (status == KvaserNative.NoMessage)
                {
                    await Task.Delay(1, cancellationToken);
                    continue;
                }
                // Any other failure, such as a removed device, ends the read stream.
                if (status != KvaserNative.Ok)
                    throw new IOException($"Kvaser device was lost or receive failed (status {status}).");
                // Error frames are dropped and never queued.
                if ((flags & KvaserNative.ErrorFrame) != 0) continue;

                var frame = KvaserNative.ToFrame(Interlocked.Increment(ref _sequence), id, data, dlc, flags, time);
                // A full queue ends reading: the overflow exception reaches the general catch,
                // which marks the channel faulted and completes it with that error.
                if (!_frames.Writer.TryWrite(frame))
                    throw new CanBufferOverflowException(Device.DisplayName);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { _framesFaulted = true; _frames.Writer.TryComplete(ex); }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync(CancellationToken.None);
        // Completing without an error lets a reader's ReadAllAsync finish normally. If the loop
        // already completed the channel with its error, this call has no effect.
        _frames.Writer.TryComplete();
    }
}
