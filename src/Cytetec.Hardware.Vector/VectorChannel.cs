/*
 * Drives one channel of the Vector XL driver. OpenAsync opens a VectorPortSession for channelMask
 * and starts a background poll loop. The loop turns received CAN data events into CanFrame values,
 * writes them to a bounded frame channel, and ReadAllAsync hands out that channel's reader.
 * SendAsync builds one XL transmit event per frame on the same session handle. CloseAsync cancels
 * and awaits the loop before disposing the session, so the loop has stopped before the handle goes
 * away. A failed loop leaves _framesFaulted set so the next OpenAsync starts a fresh frame
 * channel.
 */
using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Hardware.Vector;

/// <summary>One Vector XL CAN channel, opened through VectorPortSession on the shared driver.</summary>
internal sealed class VectorChannel(CanDeviceDescriptor device, int channelIndex, ulong channelMask) : ICanChannel, IAsyncDisposable
{
    /// <summary>
    /// The receive loop is the only writer and uses TryWrite, so a full buffer ends the channel
    /// with an overflow error.
    /// </summary>
    private Channel<CanFrame> _frames = Channel.CreateBounded<CanFrame>(FrameOptions);
    /// <summary>
    /// Capacity is 4096 frames. SingleReader is false because several ReadAllAsync callers may
    /// drain the same channel, and each frame then reaches only one of them.
    /// </summary>
    private static readonly BoundedChannelOptions FrameOptions =
        new(4096) { SingleReader = false, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait };
    /// <summary>Set when the receive loop completed the frame channel with its error.</summary>
    private bool _framesFaulted;

    /// <summary>
    /// Set by OpenAsync and cleared by CloseAsync; SendAsync, ResetAsync and Receive all use its
    /// Handle.
    /// </summary>
    private VectorPortSession? _session;
    private CancellationTokenSource? _receiveCancellation;
    private Task? _receiveTask;
    /// <summary>
    /// Increased with Interlocked once per received frame, so the first frame after construction
    /// gets 1; reopening does not reset it.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Copied from the configuration at open; while it is set SendAsync refuses to transmit.
    /// </summary>
    private bool _listenOnly;

    public CanDeviceDescriptor Device { get; } = device;
    public int ChannelIndex { get; } = channelIndex;
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Fixed for every instance: classical CAN with extended identifiers, no CAN FD, one channel.
    /// </summary>
    public CanCapabilities Capabilities { get; } = new(ClassicalCan: true, CanFd: false, ExtendedIdentifiers: true, ChannelCount: 1);

    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
    {
        // Both checks run before any session opens, so a rejected call leaves the channel as it
        // was.
        if (configuration.Protocol != CanProtocol.ClassicalCan)
            throw new NotSupportedException("The Vector adapter supports Classical CAN only.");
        if (IsOpen)
            throw new InvalidOperationException("Vector channel is already open.");
        // If opening the session throws, IsOpen stays false and no receive loop starts.
        _session = VectorPortSession.Open(VectorRuntime.Shared, channelMask, configuration.Bitrate, configuration.ListenOnly, cancellationToken);
        _listenOnly = configuration.ListenOnly;
        IsOpen = true;
        // A loop that failed completed the frame channel, so the reopened channel starts a new one.
        if (_framesFaulted) { _frames = Channel.CreateBounded<CanFrame>(FrameOptions); _framesFaulted = false; }
        _receiveCancellation = new CancellationTokenSource();
        // CancellationToken.None keeps Task.Run from skipping the loop; stopping it goes only
        // through _receiveCancellation.
        _receiveTask = Task.Run(() => ReceiveLoop(_receiveCancellation.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public unsafe ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        if (!IsOpen || _session is null)
            throw new InvalidOperationException("Vector channel is closed.");
        cancellationToken.ThrowIfCancellationRequested();
        frame.ValidateClassical();
        if (_listenOnly)
            throw new InvalidOperationException("Cannot send in listen-only mode.");

        var xlEvent = new VectorNative.XlEvent { Tag = VectorNative.XL_TRANSMIT_MSG };
        // The extended flag is ORed into the identifier, the same bit Receive removes again with
        // ~XL_CAN_EXT_MSG_ID.
        xlEvent.TagData.Msg.Id = frame.Id | (frame.IsExtendedId ? VectorNative.XL_CAN_EXT_MSG_ID : 0);
        xlEvent.TagData.Msg.Flags = frame.IsRemoteFrame ? VectorNative.XL_CAN_MSG_FLAG_REMOTE_FRAME : (ushort)0;
        xlEvent.TagData.Msg.Dlc = frame.Dlc;
        // The event holds 8 data bytes; Span.CopyTo throws ArgumentException if the frame's data
        // is longer than that.
        frame.Data.Span.CopyTo(new Span<byte>(xlEvent.TagData.Msg.Data, 8));
        uint count = 1;
        VectorRuntime.EnsureSuccess(VectorNative.xlCanTransmit(_session.Handle, channelMask, ref count, ref xlEvent), "xlCanTransmit");
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Reads whichever frame channel is current at call time. An enumeration started before a loop
    /// failure ends with that loop's exception, and after a reopen a new call is needed to see new
    /// frames.
    /// </summary>
    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken)
        => _frames.Reader.ReadAllAsync(cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A closed channel ignores the reset instead of throwing.
        if (IsOpen) _session?.Reset();
        return Task.CompletedTask;
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        if (!IsOpen) return;
        // Cleared first so SendAsync rejects frames while the loop is shutting down.
        IsOpen = false;
        _receiveCancellation?.Cancel();
        if (_receiveTask is not null)
        {
            // The loop must finish before the session is disposed below, because Receive reads the
            // session handle.
            try { await _receiveTask; }
            catch (OperationCanceledException) when (_receiveCancellation?.IsCancellationRequested == true) { }
        }
        // Disposing the session deactivates the channel, closes the port and releases the driver.
        try { _session?.Dispose(); }
        finally { _session = null; _receiveCancellation?.Dispose(); _receiveCancellation = null; _receiveTask = null; }
    }

    private async Task ReceiveLoop(CancellationToken cancellationToken)
    {
        // Any other exception, including one from EnsureSuccess or the overflow, completes the
        // frame channel with it and ends the loop; _framesFaulted then tells the next OpenAsync to
        // replace the channel.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var status = Receive(out var frame);
                // An empty driver queue is polled again after 1 ms. Cancelling during the delay
                // throws OperationCanceledException, which the first catch swallows.
                if (status == VectorNative.XL_ERR_QUEUE_IS_EMPTY) { await Task.Delay(1, cancellationToken); continue; }
                VectorRuntime.EnsureSuccess(status, "xlReceive");
                // Events that are not CAN data come back with a null frame and are skipped.
                if (frame is not null && !_frames.Writer.TryWrite(frame))
                    throw new CanBufferOverflowException(Device.DisplayName);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { _framesFaulted = true; _frames.Writer.TryComplete(ex); }
    }

    /// <summary>Reads one event; frame stays null for events that are not CAN data messages.</summary>
    private unsafe int Receive(out CanFrame? frame)
    {
        frame = null;
        uint count = 1;
        var xlEvent = new VectorNative.XlEvent();
        // Statuses other than XL_SUCCESS, XL_ERR_QUEUE_IS_EMPTY among them, return unchanged for
        // ReceiveLoop to handle.
        var status = VectorNative.xlReceive(_session!.Handle, ref count, ref xlEvent);
        var msg = xlEvent.TagData.Msg;
        // Receipts of our own sends are skipped: the session publishes its own Tx copy.
        if (status != VectorNative.XL_SUCCESS || count == 0 || xlEvent.Tag != VectorNative.XL_RECEIVE_MSG || !VectorNative.IsCanDataMessage(msg.Flags)
            || (msg.Flags & (VectorNative.XL_CAN_MSG_FLAG_TX_COMPLETED | VectorNative.XL_CAN_MSG_FLAG_TX_REQUEST)) != 0)
            return status;
        var extended = (msg.Id & VectorNative.XL_CAN_EXT_MSG_ID) != 0;
        var remote = (msg.Flags & VectorNative.XL_CAN_MSG_FLAG_REMOTE_FRAME) != 0;
        // DLC values above 8 are capped: a DLC of 12 gives a length of 8 and copies 8 data bytes.
        var length = (byte)Math.Min(msg.Dlc, (ushort)8);
        // A remote frame keeps its DLC as length but carries an empty data array. The frame gets a
        // host Stopwatch timestamp, and the driver's time is converted to microseconds: 2,500,000
        // ns becomes 2500.
        frame = new CanFrame(Interlocked.Increment(ref _sequence), System.Diagnostics.Stopwatch.GetTimestamp(), CanProtocol.ClassicalCan,
            msg.Id & ~VectorNative.XL_CAN_EXT_MSG_ID, extended, remote,
            false, false, length, new ReadOnlySpan<byte>(msg.Data, remote ? 0 : length).ToArray(), CanDirection.Rx)
        {
            // The XL driver stamps events in nanoseconds.
            HardwareTimestampMicroseconds = xlEvent.TimeStamp / 1000
        };
        return status;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync(CancellationToken.None);
        // Completes the writer so ReadAllAsync enumerations end. If the loop already completed it
        // with an error, TryComplete returns false and that error stays.
        _frames.Writer.TryComplete();
    }
}
