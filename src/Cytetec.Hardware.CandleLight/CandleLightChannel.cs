using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Channels;
using Cytetec.Can;

namespace Cytetec.Hardware.CandleLight;

/// <summary>
/// Channel 0 of one gs_usb adapter, opened through WinUSB. Received frames go to a bounded queue;
/// the device's echoes of our own sends are dropped, because the session publishes its own Tx copy.
/// </summary>
internal sealed class CandleLightChannel(CanDeviceDescriptor device, CandleLightDeviceInfo info) : ICanChannel
{
    private const int SlotCount = 4;
    /// <summary>
    /// "Overlapped" keeps SlotCount reads queued on the bulk-in pipe; "Sync" (set through the
    /// CYTETEC_CANDLELIGHT_READ_MODE variable) reads one transfer at a time. The telemetry file
    /// names the mode, so the two read paths can be compared.
    /// </summary>
    private static readonly string ReadMode =
        Environment.GetEnvironmentVariable("CYTETEC_CANDLELIGHT_READ_MODE") == "Sync" ? "Sync" : "Overlapped";

    private Channel<CanFrame> _frames = Channel.CreateBounded<CanFrame>(FrameOptions);
    private static readonly BoundedChannelOptions FrameOptions =
        new(4096) { SingleReader = false, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait };
    private readonly HardwareTimestampTracker _tracker = new();
    private CandleLightUsbDevice? _device;
    private CandleLightTelemetrySession? _telemetry;
    private CancellationTokenSource? _stop;
    private Task? _receiveTask;
    private long _sequence;
    private bool _listenOnly;
    private bool _timestamps;
    private bool _readFailed;

    public CanDeviceDescriptor Device { get; } = device;
    public int ChannelIndex => 0;
    public CanCapabilities Capabilities { get; } = new(ClassicalCan: true, CanFd: false, ExtendedIdentifiers: true, ChannelCount: 1);
    public bool IsOpen { get; private set; }

    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (configuration.Protocol != CanProtocol.ClassicalCan)
            throw new NotSupportedException("The CandleLight adapter supports Classical CAN only.");
        if (IsOpen)
            throw new InvalidOperationException("CandleLight channel is already open.");

        var usb = CandleLightNative.Open(info);
        try
        {
            usb.ControlOut(CandleLightProtocol.RequestHostFormat, 0, CandleLightProtocol.SerializeHostFormat());
            // Read as in the gs_usb start-up sequence; only channel 0 is used, so its content is
            // not needed.
            _ = usb.ControlIn(CandleLightProtocol.RequestDeviceConfig, 0, 12);
            var limits = CandleLightProtocol.ParseBitTimingConstants(usb.ControlIn(CandleLightProtocol.RequestBtConst, 0, 40));
            usb.ControlOut(CandleLightProtocol.RequestBitTiming, 0,
                CandleLightProtocol.SerializeBitTiming(CandleLightProtocol.CalculateBitTiming(configuration.Bitrate, limits)));
            _timestamps = (limits.Feature & CandleLightProtocol.FeatureHardwareTimestamp) != 0;
            var flags = (configuration.ListenOnly ? CandleLightProtocol.ModeListenOnly : 0) |
                        (_timestamps ? CandleLightProtocol.ModeHardwareTimestamp : 0);
            _telemetry = new CandleLightTelemetrySession(usb.BulkInMaxPacketSize, ReadMode);
            usb.ControlOut(CandleLightProtocol.RequestMode, 0, CandleLightProtocol.SerializeMode(CandleLightProtocol.ModeStart, flags));
        }
        catch
        {
            usb.Dispose();
            throw;
        }

        _device = usb;
        _listenOnly = configuration.ListenOnly;
        // A loop that failed completed the frame channel, so the reopened channel starts a new one.
        if (_readFailed) _frames = Channel.CreateBounded<CanFrame>(FrameOptions);
        _readFailed = false;
        _tracker.Reset();
        _stop = new CancellationTokenSource();
        var stop = _stop.Token;
        IsOpen = true;
        // The reads block, so the loop gets its own thread.
        _receiveTask = Task.Factory.StartNew(() => ReceiveLoop(usb, stop), TaskCreationOptions.LongRunning);
        return Task.CompletedTask;
    }

    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        if (!IsOpen)
            throw new InvalidOperationException("CandleLight channel is closed.");
        cancellationToken.ThrowIfCancellationRequested();
        frame.ValidateClassical();
        if (_listenOnly)
            throw new InvalidOperationException("Cannot send in listen-only mode.");
        // Echo id 0 differs from RxEchoId, so the device's echo of this frame is told apart from
        // bus traffic.
        _device!.Write(CandleLightProtocol.SerializeFrame(0, frame.Id, frame.IsExtendedId, frame.IsRemoteFrame, 0, frame.Data.Span));
        return ValueTask.CompletedTask;
    }

    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken = default)
        => _frames.Reader.ReadAllAsync(cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken = default)
        => Task.FromException(new NotSupportedException("Reconnect to reset."));

    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        if (!IsOpen) return;
        IsOpen = false;
        var usb = _device!;
        _stop!.Cancel();
        // A read submitted just after an abort would wait for data that never comes, so the abort
        // repeats until the loop has ended.
        do usb.AbortRead();
        while (await Task.WhenAny(_receiveTask!, Task.Delay(100, CancellationToken.None)) != _receiveTask);
        try
        {
            usb.ControlOut(CandleLightProtocol.RequestMode, 0, CandleLightProtocol.SerializeMode(CandleLightProtocol.ModeReset, 0));
        }
        // After the read stream has failed (usually a lost device), a failing stop is expected.
        catch (IOException) when (_readFailed) { }
        finally
        {
            usb.Dispose();
            _device = null;
            await _telemetry!.DisposeAsync();
            _stop.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { await CloseAsync(CancellationToken.None); }
        finally { _frames.Writer.TryComplete(); }
    }

    private void ReceiveLoop(CandleLightUsbDevice usb, CancellationToken stop)
    {
        try
        {
            if (ReadMode == "Sync") SyncReadLoop(usb);
            else OverlappedReadLoop(usb);
        }
        // Close aborts the pipe, which fails the pending read.
        catch (Exception) when (stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _readFailed = true;
            _frames.Writer.TryComplete(ex);
        }
    }

    private void SyncReadLoop(CandleLightUsbDevice usb)
    {
        var buffer = new byte[usb.BulkInMaxPacketSize];
        var lastDone = Stopwatch.GetTimestamp();
        for (long sequence = 1; ; sequence++)
        {
            var submitted = Stopwatch.GetTimestamp();
            var length = usb.Read(buffer);
            Process(buffer, length, 0, sequence, submitted, submitted - lastDone);
            lastDone = Stopwatch.GetTimestamp();
        }
    }

    private void OverlappedReadLoop(CandleLightUsbDevice usb)
    {
        var slots = new List<OverlappedIoSlot>();
        var transferred = new int[SlotCount];
        long sequence = 0;
        try
        {
            for (var i = 0; i < SlotCount; i++)
            {
                slots.Add(new OverlappedIoSlot(i, usb.BulkInMaxPacketSize));
                Submit(slots[i]);
            }
            // Transfers on one pipe complete in submission order, so the slots are reaped in turn.
            for (var i = 0; ; i = (i + 1) % SlotCount)
            {
                var slot = slots[i];
                if (slot.IoOutstanding)
                {
                    if (!usb.GetOverlappedResult(slot.OverlappedPtr, out transferred[i], true, out var error)) throw ReadFailure(error);
                    slot.IoOutstanding = false;
                }
                Process(slot.Buffer, transferred[i], slot.SlotId, slot.SubmissionSequence, slot.SubmitTicks, 0);
                Submit(slot);
            }
        }
        finally
        {
            // Reads still queued are aborted and reaped before their memory is freed.
            foreach (var slot in slots)
            {
                if (slot.IoOutstanding)
                {
                    usb.AbortRead();
                    usb.GetOverlappedResult(slot.OverlappedPtr, out _, true, out _);
                }
                slot.Dispose();
            }
        }

        void Submit(OverlappedIoSlot slot)
        {
            slot.Prepare(++sequence, Stopwatch.GetTimestamp());
            if (usb.StartReadPipe(slot.BufferPtr, slot.Buffer.Length, slot.OverlappedPtr, out transferred[slot.SlotId], out var error)) return;
            if (error != CandleLightNative.ErrorIoPending) throw ReadFailure(error);
            slot.IoOutstanding = true;
        }
    }

    private static IOException ReadFailure(int error) => new(error == CandleLightNative.ErrorDeviceNotConnected
        ? "CandleLight USB device was disconnected."
        : $"CandleLight USB read failed: {new Win32Exception(error).Message}");

    /// <summary>
    /// Handles one bulk-in transfer: a bus frame is queued, an echo is dropped, and a firmware error
    /// or rejected packet is only recorded.
    /// </summary>
    private void Process(byte[] buffer, int length, int slotId, long sequence, long submitted, long interRead)
    {
        var done = Stopwatch.GetTimestamp();
        var packet = buffer.AsSpan(0, length);
        CandleLightProtocol.ReadRawMetadata(packet, _timestamps, out var rawId, out var rawDlc, out var rawTimestamp);
        var parsed = CandleLightProtocol.TryParseFrame(packet, _timestamps, out var frame);
        var isError = CandleLightProtocol.TryReadFirmwareError(packet, out var error);
        var hardwareTimestamp = parsed ? _tracker.Track(frame.TimestampUs) : null;
        var received = parsed && frame.EchoId == CandleLightProtocol.RxEchoId;
        var queued = received && _frames.Writer.TryWrite(new CanFrame(Interlocked.Increment(ref _sequence), done,
            CanProtocol.ClassicalCan, frame.Id, frame.Extended, frame.Remote, false, false, frame.Dlc, frame.Data, CanDirection.Rx)
        {
            HardwareTimestampMicroseconds = hardwareTimestamp
        });
        var processed = Stopwatch.GetTimestamp();
        _telemetry!.Record(sequence, slotId, submitted, done, length, queued ? 1 : 0, hardwareTimestamp,
            parsed ? "Completed" : CandleLightProtocol.ClassifyRejectedFrame(packet, _timestamps),
            processedTicks: processed, rawCanId: rawId, rawDlc: rawDlc, rawHardwareTimestampUs: rawTimestamp,
            rawFlags: CandleLightProtocol.ReadRawFlags(packet), publishTicks: queued ? processed : 0,
            backlogCount: _frames.Reader.Count, interReadTicks: interRead, rawErrorData: isError ? error.Data : null,
            usbInOverflow: error.UsbInOverflow, canRxFail: error.CanRxFail, legacyRxOverflow: error.LegacyRxOverflow,
            errorFrameCount: isError ? 1 : 0);
        if (received && !queued)
            throw new CanBufferOverflowException(Device.DisplayName);
    }
}
