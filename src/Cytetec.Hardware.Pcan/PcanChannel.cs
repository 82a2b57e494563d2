/*
 * Wraps one PCAN USB channel. OpenAsync sets the mode and bitrate, initializes the hardware and
 * starts a background receive loop; SendAsync writes classical frames straight to the driver;
 * CloseAsync stops the loop and uninitializes. The loop polls the driver queue, turns messages
 * into CanFrame records and pushes them into a bounded in-memory channel that ReadAllAsync
 * exposes. A driver error, an error frame, a full buffer or a device that stays unavailable across
 * two health probes ends the loop. The loop then completes that channel with the exception, so
 * readers see the failure, and the next successful open replaces the faulted channel.
 */
using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Hardware.Pcan;

internal sealed class PcanChannel(CanDeviceDescriptor device, int channelIndex) : ICanChannel, IAsyncDisposable
{
    /// <summary>
    /// Replaced when the channel reopens after a fault, so readers that called ReadAllAsync earlier
    /// keep the old, completed channel.
    /// </summary>
    private Channel<CanFrame> _frames = Channel.CreateBounded<CanFrame>(FrameOptions);
    /// <summary>
    /// The receive loop writes with TryWrite, which returns false instead of waiting once 4096
    /// frames are buffered; the loop then throws CanBufferOverflowException.
    /// </summary>
    private static readonly BoundedChannelOptions FrameOptions = new(4096)
    {
        SingleReader = false,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.Wait
    };
    /// <summary>Set when the receive loop completed the frame channel with its error.</summary>
    private bool _framesFaulted;

    private CancellationTokenSource? _receiveCancellation;
    private Task? _receiveTask;
    private long _sequence;
    private bool _listenOnly;
    /// <summary>
    /// Set by the receive loop once it judges the device disconnected, which lets CloseAsync ignore
    /// a failed uninitialize.
    /// </summary>
    private bool _deviceLost;
    private ushort Handle => PcanNative.UsbHandle(ChannelIndex);

    public CanDeviceDescriptor Device { get; } = device;
    public int ChannelIndex { get; } = channelIndex;
    public bool IsOpen { get; private set; }
    public CanCapabilities Capabilities { get; } = new(ClassicalCan: true, CanFd: false, ExtendedIdentifiers: true, ChannelCount: 1);

    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (configuration.Protocol != CanProtocol.ClassicalCan)
            throw new NotSupportedException("The first PCAN adapter milestone supports Classical CAN. CAN FD will use CAN_InitializeFD in a later adapter revision.");

        if (IsOpen)
            throw new InvalidOperationException("PCAN channel is already open.");

        var pcanBitrate = PcanNative.MapBitrate(configuration.Bitrate);
        uint modeValue = configuration.ListenOnly ? 1U : 0U;
        // The mode is written before CAN_Initialize. If this fails, the method throws before
        // initialization, so nothing needs undoing.
        var modeStatus = PcanNative.SetValue(Handle, 8, ref modeValue, sizeof(uint));
        if (modeStatus != PcanNative.Ok)
            throw new IOException($"PCAN listen-only configuration failed: 0x{modeStatus:X8}.");

        var status = PcanNative.Initialize(Handle, pcanBitrate, 0, 0, 0);
        if (status != PcanNative.Ok)
        {
            // On a failed initialize the channel is uninitialized first, with that call's own
            // status discarded, and then the error is reported.
            _ = PcanNative.Uninitialize(Handle);
            throw new IOException($"PCAN initialize failed with status 0x{status:X8}.");
        }

        IsOpen = true;
        // Stored only once the open has succeeded, so a failed open leaves the flag SendAsync reads.
        _listenOnly = configuration.ListenOnly;
        _deviceLost = false;
        // A loop that failed completed the frame channel, so the reopened channel starts a new one.
        if (_framesFaulted) { _frames = Channel.CreateBounded<CanFrame>(FrameOptions); _framesFaulted = false; }
        _receiveCancellation = new CancellationTokenSource();
        // The loop is started without a start token and is stopped only through
        // _receiveCancellation, which CloseAsync cancels.
        _receiveTask = Task.Run(() => ReceiveLoop(_receiveCancellation.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        if (!IsOpen)
            throw new InvalidOperationException("PCAN channel is closed.");

        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs before the listen-only and 8-byte checks, so an invalid frame fails
        // validation even on a listen-only channel.
        frame.ValidateClassical();
        if (_listenOnly)
            throw new InvalidOperationException("Cannot send in listen-only mode.");

        if (frame.Protocol != CanProtocol.ClassicalCan || frame.Data.Length > 8)
            throw new NotSupportedException("This PCAN channel currently accepts Classical CAN frames up to 8 bytes.");

        var message = new PcanNative.Message
        {
            Id = frame.Id,
            Type = (byte)((frame.IsExtendedId ? PcanNative.Extended : PcanNative.Standard) |
                          (frame.IsRemoteFrame ? PcanNative.Rtr : 0)),
            Length = (byte)frame.Data.Length,
            Data = new byte[8]
        };
        // The marshalled array always holds 8 bytes, and Length tells the driver how many are
        // used. For example, a 3-byte payload leaves Data[3..7] zero.
        frame.Data.Span.CopyTo(message.Data);

        var status = PcanNative.Write(Handle, ref message);
        if (status != PcanNative.Ok)
            throw new IOException($"PCAN transmit failed with status 0x{status:X8}.");

        return ValueTask.CompletedTask;
    }

    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken)
        => _frames.Reader.ReadAllAsync(cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsOpen)
            return Task.CompletedTask;

        var status = PcanNative.Reset(Handle);
        if (status != PcanNative.Ok)
            throw new IOException($"PCAN reset failed with status 0x{status:X8}.");
        return Task.CompletedTask;
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        if (!IsOpen) return;
        // Cleared before any await, so SendAsync rejects frames and a repeated CloseAsync returns
        // at once while shutdown proceeds.
        IsOpen = false;

        _receiveCancellation?.Cancel();
        if (_receiveTask is not null)
        {
            // The loop catches its own exceptions, so a failure reaches readers through the frame
            // channel rather than through this await.
            try { await _receiveTask; }
            catch (OperationCanceledException) when (_receiveCancellation?.IsCancellationRequested == true) { }
        }

        // Runs only after the loop has finished, so no Read is issued on a released handle.
        var status = PcanNative.Uninitialize(Handle);
        try
        {
            // A failed uninitialize is thrown only when the device was not flagged as lost. The
            // finally block resets the loop state either way.
            if (status != PcanNative.Ok && !_deviceLost)
                throw new IOException($"PCAN uninitialize failed with status 0x{status:X8}.");
        }
        finally
        {
            _receiveCancellation?.Dispose(); _receiveCancellation = null; _receiveTask = null;
            _deviceLost = false;
        }
    }

    private async Task ReceiveLoop(CancellationToken cancellationToken)
    {
        // Event.WaitOne(0) only indicates that a frame exists; QueueEmpty remains
        // the expected state once the queue is drained. Poll the queue instead.
        var nextHealthProbe = System.Diagnostics.Stopwatch.GetTimestamp();
        // Counts probes in a row that found the device unavailable. A successful read or a healthy
        // probe resets it to zero.
        var consecutiveUnavailableChecks = 0;
        // Any exception except the cancellation that CloseAsync requests sets _framesFaulted and
        // completes the frame channel with that error. Readers then receive the error, and the
        // next OpenAsync creates a fresh channel.
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var status = PcanNative.Read(Handle, out var message, out var timestamp);
                if (status == PcanNative.QueueEmpty)
                {
                    var now = System.Diagnostics.Stopwatch.GetTimestamp();
                    if (now >= nextHealthProbe)
                    {
                        var controllerStatus = PcanNative.GetStatus(Handle);
                        var conditionStatus = PcanNative.GetValue(
                            Handle,
                            PcanNative.ChannelConditionParameter,
                            out var channelCondition,
                            sizeof(uint));

                        if (PcanNative.IsDeviceUnavailable(
                            controllerStatus, conditionStatus, channelCondition))
                        {
                            consecutiveUnavailableChecks++;
                            // Two failing probes are needed, so a disconnect is reported about a
                            // quarter second after it is first seen.
                            if (consecutiveUnavailableChecks >= 2)
                            {
                                _deviceLost = true;
                                throw new IOException(
                                    $"PCAN USB device was disconnected (CAN_GetStatus=0x{controllerStatus:X8}, " +
                                    $"CHANNEL_CONDITION status=0x{conditionStatus:X8}, value={channelCondition}).");
                            }
                        }
                        else
                        {
                            consecutiveUnavailableChecks = 0;
                        }

                        // Probes run at most every Stopwatch.Frequency / 4 ticks, which is 250 ms.
                        // They run only while the queue is empty, so a busy bus is never probed.
                        nextHealthProbe = now + System.Diagnostics.Stopwatch.Frequency / 4;
                    }

                    await Task.Delay(1, cancellationToken);
                    continue;
                }

                if (status != PcanNative.Ok) throw new IOException($"PCAN receive failed: 0x{status:X8}.");
                consecutiveUnavailableChecks = 0;
                // A type byte with either of its two upper bits set is treated as an error or
                // status frame, and the loop ends.
                if ((message.Type & 0xC0) != 0) throw new IOException("PCAN reported an error/status frame.");

                // The payload copy is capped at 8 bytes, while the frame still records the length
                // the driver reported.
                var length = Math.Min(message.Length, (byte)8);
                var payload = message.Data.Take(length).ToArray();
                // The hardware timestamp puts the overflow word above the 32-bit millisecond
                // count, multiplies by 1000 and adds the microseconds. For example, overflow 0,
                // millis 1500 and micros 250 give 1,500,250.
                var frame = new CanFrame(Interlocked.Increment(ref _sequence), System.Diagnostics.Stopwatch.GetTimestamp(), CanProtocol.ClassicalCan,
                    message.Id, (message.Type & PcanNative.Extended) != 0, (message.Type & PcanNative.Rtr) != 0,
                    false, false, message.Length, payload, CanDirection.Rx)
                {
                    HardwareTimestampMicroseconds = (((ulong)timestamp.MillisOverflow << 32) | timestamp.Millis) * 1000UL + timestamp.Micros
                };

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
        // Completes the readers normally. After a fault the channel is already completed, and this
        // call has no effect.
        _frames.Writer.TryComplete();
    }
}
