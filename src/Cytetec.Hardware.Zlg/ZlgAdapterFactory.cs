/*
 * Discovers ZLG ZCAN hardware and runs one Classical CAN channel on it. Enumeration opens every
 * catalog model at every probed index, reads its device info, emits one descriptor per hardware
 * channel and closes the device again. It returns a single unavailable placeholder when the SDK or
 * any device is missing. CreateChannel turns a chosen descriptor back into an address and a
 * ZlgChannel. OpenAsync opens, configures and starts the channel, allocates a native receive
 * buffer and starts a background loop that fills a bounded frame channel for ReadAllAsync.
 * CloseAsync stops that loop before freeing the native handles and buffer it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Cytetec.Can;

namespace Cytetec.Hardware.Zlg;

/// <summary>Factory for ZLG ZCAN x64 hardware.</summary>
public sealed class ZlgAdapterFactory : ICanAdapterFactory
{
    /// <summary>
    /// Every descriptor carries this vendor id, and CreateChannel rejects descriptors whose id
    /// differs.
    /// </summary>
    public string VendorId => "ZLG";
    public string DisplayName => "ZLG ZCAN x64";

    public Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once here and again before each open attempt in the probe loop.
        cancellationToken.ThrowIfCancellationRequested();
        bool sdkAvailable = ZlgNative.IsAvailable();
        if (!sdkAvailable)
            return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>([
                new CanDeviceDescriptor(VendorId, "DRIVER_REQUIRED", DisplayName + " (Driver Required)", 0, false,
                    "ZLG x64 SDK is unavailable. " + ZlgZcanDiscovery.FailureReason + " Install the applicable official USB driver and required native runtimes; ZCANPRO/CANTest applications are not required.")
            ]);

        var descriptors = new List<CanDeviceDescriptor>();
        if (sdkAvailable)
        {
            // Probing is a full grid of model times index, so two models with a probe count of
            // four make eight OpenDevice attempts; an index that fails to open is skipped.
            foreach (ZlgDeviceModel model in ZlgDeviceCatalog.GetProbeModels())
            {
                for (uint deviceIndex = 0; deviceIndex < ZlgDeviceCatalog.MaximumProbedDeviceCount; deviceIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The device is opened only to read its info and is closed in the finally
                    // block, so enumeration holds no handle and OpenAsync must open it again.
                    nint device = ZlgNative.OpenDevice(model.DeviceType, deviceIndex, 0);
                    if (device == ZlgNative.InvalidHandle) continue;
                    try
                    {
                        (uint infoStatus, int actualChannels, string deviceName) = ZlgNative.ReadDeviceInfo(device);
                        // When the info read succeeds and reports, say, 2 channels, 2 descriptors
                        // are made; a failed status or a count of 0 falls back to the catalog's
                        // channel count.
                        int channels = infoStatus == ZlgNative.StatusOk && actualChannels > 0 ? actualChannels : model.ChannelCount;
                        string name = string.IsNullOrWhiteSpace(deviceName) ? model.DisplayName : deviceName;
                        // Each descriptor stands for exactly one hardware channel, whose device
                        // type, index and channel number are encoded in the device id.
                        for (int channel = 0; channel < channels; channel++)
                            descriptors.Add(new CanDeviceDescriptor(VendorId, ZlgDeviceCatalog.FormatDeviceId(model.DeviceType, deviceIndex, channel),
                                $"{name} #{deviceIndex} CH{channel}", 1, true,
                                model.UsesCanFdController
                                    ? "ZCAN CAN FD controller; currently operated with Classical CAN frames."
                                    : "ZCAN Classical CAN controller."));
                    }
                    finally { ZlgNative.CloseDevice(device); }
                }
            }
        }

        // Ensures the returned list is never empty, so callers always get at least a status entry
        // to show.
        if (descriptors.Count == 0)
            descriptors.Add(new CanDeviceDescriptor(VendorId, "NO_DEVICE", DisplayName + " (No Device Connected)", 0, false,
                !sdkAvailable && ZlgNative.IsPresentUsbDevice(ZlgDeviceCatalog.UsbCanFd200UHardwareIdPrefix)
                    ? "USBCANFD-200U USB detected, but the x64 ZCAN runtime is unavailable. " + ZlgZcanDiscovery.FailureReason
                    : "No supported ZLG hardware channel could be opened. Check USB connection, official driver, x64 plugin dependencies (USBCAN-II may require VC++ 2008 x64 MFC and VC++ 2013 x64), SDK path and whether another application owns the device."));
        return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(descriptors);
    }

    public ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex)
    {
        // An unavailable descriptor is rejected with its own Status text as the message.
        if (!device.IsAvailable) throw new InvalidOperationException(device.Status);
        // The hardware channel comes from the device id, so the only accepted channelIndex is 0.
        if (channelIndex != 0 || device.VendorId != VendorId)
            throw new ArgumentException("Select one enumerated ZLG channel.");
        ZlgDeviceAddress address = ZlgDeviceCatalog.ParseDeviceId(device.DeviceId);
        return new ZlgChannel(device, address, ZlgDeviceCatalog.Get(address.DeviceType));
    }
}

/// <summary>
/// One hardware channel, used in the order open, then send, read or reset, then close; it may be
/// reopened after close.
/// </summary>
internal sealed class ZlgChannel : ICanChannel, IAsyncDisposable
{
    private readonly ZlgDeviceAddress _address;
    private readonly ZlgDeviceModel _model;
    /// <summary>
    /// Capacity is 4096 frames. The receive loop uses TryWrite rather than waiting, so a full
    /// channel faults the loop with CanBufferOverflowException instead of blocking it.
    /// </summary>
    private System.Threading.Channels.Channel<CanFrame> _frames = System.Threading.Channels.Channel.CreateBounded<CanFrame>(FrameOptions);
    /// <summary>
    /// SingleWriter holds because only the receive loop writes; readers may be many, and they
    /// compete for frames rather than each getting every frame.
    /// </summary>
    private static readonly System.Threading.Channels.BoundedChannelOptions FrameOptions =
        new(4096) { SingleReader = false, SingleWriter = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait };
    /// <summary>Set when the receive loop completed the frame channel with its error.</summary>
    private bool _framesFaulted;
    private CancellationTokenSource? _receiveCancellation;
    private Task? _receiveTask;
    private nint _deviceHandle;
    private nint _channelHandle;
    /// <summary>
    /// Native array of 256 ReceiveData entries. It is allocated only after StartCAN succeeds and is
    /// freed by ReleaseNativeHandles.
    /// </summary>
    private nint _receiveBufferPtr;
    /// <summary>
    /// Grows across reopens and is incremented atomically, so received frames are numbered from 1
    /// without repeats for the life of the object.
    /// </summary>
    private long _sequence;
    private bool _listenOnly;

    public ZlgChannel(CanDeviceDescriptor device, ZlgDeviceAddress address, ZlgDeviceModel model)
    {
        Device = device;
        _address = address;
        _model = model;
    }

    public CanDeviceDescriptor Device { get; }
    public int ChannelIndex => _address.ChannelIndex;
    /// <summary>
    /// Reports Classical CAN only, even for CAN FD controller models, matching what OpenAsync and
    /// SendAsync accept.
    /// </summary>
    public CanCapabilities Capabilities => new(
        ClassicalCan: true,
        CanFd: false,
        ExtendedIdentifiers: true,
        ChannelCount: 1);
    public bool IsOpen { get; private set; }

    public Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (IsOpen) throw new InvalidOperationException("ZCAN channel is already open.");
        _listenOnly = configuration.ListenOnly;
        if (configuration.Protocol != CanProtocol.ClassicalCan)
            throw new NotSupportedException("This ZCAN adapter milestone enables Classical CAN only; CAN FD frame transmission remains locked.");
        (byte timing0, byte timing1) = ZlgNative.MapClassicalBitrate(configuration.Bitrate);

        // From here on, any failure goes to the catch block, which releases whatever handles were
        // obtained.
        _deviceHandle = ZlgNative.OpenDevice(_address.DeviceType, _address.DeviceIndex, 0);
        if (_deviceHandle == ZlgNative.InvalidHandle)
            throw new IOException($"ZCAN could not open {_model.DisplayName} device #{_address.DeviceIndex}. Verify USB connection and ZLG driver installation.");
        try
        {
            // For example, channel 1 on a classical model at 500000 writes "500000" to
            // "1/baud_rate"; FD controller models take the arbitration rate path instead.
            // Invariant culture keeps the number free of separators.
            string baudPath = _model.UsesCanFdController
                ? $"{_address.ChannelIndex}/canfd_abit_baud_rate"
                : $"{_address.ChannelIndex}/baud_rate";
            if (ZlgNative.SetAsciiValue(_deviceHandle, baudPath, configuration.Bitrate.ToString(CultureInfo.InvariantCulture)) != ZlgNative.StatusOk)
                throw new IOException($"ZCAN rejected bitrate {_address.ChannelIndex}/{configuration.Bitrate}.");
            // Only the classical config uses the mapped timing bytes; the FD controller config
            // takes just the listen-only flag and relies on the ASCII bitrate set above.
            var initConfig = _model.UsesCanFdController
                ? ZlgNative.ChannelInitConfig.CreateCanFdController(configuration.ListenOnly)
                : ZlgNative.ChannelInitConfig.CreateClassical(timing0, timing1, configuration.ListenOnly);
            // The checked cast throws on a negative channel index, and that exception still
            // reaches the cleanup catch.
            _channelHandle = ZlgNative.InitCan(_deviceHandle, checked((uint)_address.ChannelIndex), ref initConfig);
            if (_channelHandle == ZlgNative.InvalidHandle)
                throw new IOException($"ZCAN InitCAN failed for {_model.DisplayName} CH{_address.ChannelIndex}.");
            // Drops frames buffered before start, so the first frames read belong to this session.
            ZlgNative.ClearBuffer(_channelHandle);
            uint status = ZlgNative.StartCan(_channelHandle);
            if (status != ZlgNative.StatusOk) throw new IOException($"ZCAN StartCAN failed with status 0x{status:X8}.");
            _receiveBufferPtr = Marshal.AllocHGlobal(256 * Marshal.SizeOf<ZlgNative.ReceiveData>());
            IsOpen = true;
            // A loop that failed completed the frame channel, so the reopened channel starts a new
            // one.
            if (_framesFaulted) { _frames = System.Threading.Channels.Channel.CreateBounded<CanFrame>(FrameOptions); _framesFaulted = false; }
            _receiveCancellation = new CancellationTokenSource();
            // Started with CancellationToken.None so the task always runs; it ends only through
            // its own token or an exception.
            _receiveTask = Task.Run(() => ReceiveLoopAsync(_receiveCancellation.Token), CancellationToken.None);
            return Task.CompletedTask;
        }
        catch
        {
            // Releases in reverse order and leaves IsOpen false, so a later CloseAsync sees
            // nothing to do.
            ReleaseNativeHandles();
            throw;
        }
    }

    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken)
    {
        // Checks run from cheapest state checks to frame validation; listen-only is rejected
        // before any native call.
        if (!IsOpen || _channelHandle == ZlgNative.InvalidHandle) throw new InvalidOperationException("ZCAN channel is closed.");
        cancellationToken.ThrowIfCancellationRequested();
        frame.ValidateClassical();
        if (_listenOnly) throw new InvalidOperationException("Cannot send in listen-only mode.");
        if (frame.Protocol != CanProtocol.ClassicalCan || frame.Data.Length > 8)
            throw new NotSupportedException("The active ZCAN channel accepts Classical CAN frames up to 8 bytes.");
        // For example, a standard id of 0x800 is rejected here, and an extended id of 0x20000000
        // by the next check.
        if (!frame.IsExtendedId && frame.Id > 0x7FFu)
            throw new ArgumentOutOfRangeException(nameof(frame), "A standard CAN identifier must be 0x000-0x7FF.");
        if (frame.Id > 0x1FFFFFFFu)
            throw new ArgumentOutOfRangeException(nameof(frame), "An extended CAN identifier must be 0x00000000-0x1FFFFFFF.");

        var transmit = new ZlgNative.TransmitData
        {
            Frame = ZlgNative.CanFrame.From(frame),
            TransmitType = ZlgNative.TransmitNormal
        };
        // The return value is the number of frames accepted; anything but 1 is reported with the
        // channel's error code when that can be read.
        uint accepted = ZlgNative.Transmit(_channelHandle, ref transmit, 1);
        if (accepted != 1)
            throw new IOException($"ZCAN transmit failed; accepted {accepted} of 1 frame(s){ReadErrorSuffix()}.");
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Bound to the current frame channel. After close, an enumeration keeps waiting; after a loop
    /// fault it throws that fault; after a faulted reopen, old enumerations stay on the old
    /// channel.
    /// </summary>
    public IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken) => _frames.Reader.ReadAllAsync(cancellationToken);

    public Task ResetAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Closed channels make reset a silent no-op rather than an error.
        if (!IsOpen || _channelHandle == ZlgNative.InvalidHandle) return Task.CompletedTask;
        uint status = ZlgNative.ResetCan(_channelHandle);
        if (status != ZlgNative.StatusOk) throw new IOException($"ZCAN reset failed with status 0x{status:X8}.");
        status = ZlgNative.StartCan(_channelHandle);
        if (status != ZlgNative.StatusOk) throw new IOException($"ZCAN restart after reset failed with status 0x{status:X8}.");
        return Task.CompletedTask;
    }

    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        // After a failed open both conditions hold, so close returns without touching state.
        if (!IsOpen && _deviceHandle == ZlgNative.InvalidHandle)
            return;
        // Cleared first so SendAsync and ResetAsync refuse while teardown runs.
        IsOpen = false;
        _receiveCancellation?.Cancel();
        if (_receiveTask is not null)
        {
            try
            {
                // The loop reads the receive buffer and channel handle, so it must finish before
                // ReleaseNativeHandles frees them.
                await _receiveTask;
            }
            catch (OperationCanceledException) when (_receiveCancellation?.IsCancellationRequested == true)
            {
            }
        }
        _receiveCancellation?.Dispose();
        _receiveCancellation = null;
        _receiveTask = null;
        // The frame channel is not completed here, so readers keep waiting after close. Only
        // DisposeAsync, or a failed receive loop, completes it.
        ReleaseNativeHandles();
    }

    /// <summary>
    /// Polls the driver in batches of up to 256 frames, converts each to CanFrame and writes it to
    /// the frame channel. Any error other than its own cancellation completes that channel with the
    /// error.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        int elementSize = Marshal.SizeOf<ZlgNative.ReceiveData>();
        // Poll USB presence on the dedicated receive loop, not the UI thread.
        long nextPresenceCheck = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Stops quietly if the handles were released under it.
                if (_receiveBufferPtr == IntPtr.Zero || _channelHandle == ZlgNative.InvalidHandle) break;
                uint count = ZlgNative.Receive(_channelHandle, _receiveBufferPtr, 256, 50);
                // uint.MaxValue is treated as a driver error code rather than a frame count.
                if (count == uint.MaxValue)
                    throw new IOException("ZCAN receive failed" + ReadErrorSuffix() + ".");
                if (count > 256)
                    throw new IOException("ZCAN returned an invalid receive count.");
                if (count == 0)
                {
                    long now = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Presence polling is done only for device types 41 and 4 and only while idle,
                    // at most every quarter second, because Frequency / 4 timestamp ticks equal
                    // 250 ms.
                    if ((_address.DeviceType == 41u || _address.DeviceType == 4u)
                        && now >= nextPresenceCheck)
                    {
                        nextPresenceCheck = now + System.Diagnostics.Stopwatch.Frequency / 4;
                        // An unknown presence result is ignored; only a definite absence ends the
                        // loop as a disconnect.
                        if (ZlgNative.TryGetUsbDevicePresence(
                                _address.DeviceType == 4u
                                    ? ZlgDeviceCatalog.UsbCan2HardwareIdPrefix
                                    : ZlgDeviceCatalog.UsbCanFd200UHardwareIdPrefix,
                                out bool present) && !present)
                        {
                            throw new IOException(_model.DisplayName + " USB device was disconnected.");
                        }
                    }
                    // The short delay avoids spinning, and its cancellation is caught below as a
                    // normal stop.
                    await Task.Delay(1, cancellationToken);
                    continue;
                }
                int frameCount = (int)Math.Min(count, 256u);
                for (int index = 0; index < frameCount; index++)
                {
                    var data = Marshal.PtrToStructure<ZlgNative.ReceiveData>(_receiveBufferPtr + index * elementSize);
                    ZlgNative.CanFrame raw = data.Frame;
                    // The low four DLC bits are capped at 8, so a DLC of 0x0F yields 8 data bytes.
                    int length = Math.Min(raw.DataLengthCode & 0x0F, 8);
                    bool extended = (raw.CanId & ZlgNative.ExtendedFrameFlag) != 0;
                    bool remote = (raw.CanId & ZlgNative.RemoteFrameFlag) != 0;
                    // Masks strip the extended and remote flag bits so only the identifier
                    // remains.
                    uint id = raw.CanId & (extended ? ZlgNative.ExtendedIdMask : ZlgNative.StandardIdMask);
                    long sequence = Interlocked.Increment(ref _sequence);
                    var frame = new CanFrame(
                        sequence,
                        System.Diagnostics.Stopwatch.GetTimestamp(),
                        CanProtocol.ClassicalCan,
                        id,
                        extended,
                        remote,
                        false,
                        false,
                        (byte)length,
                        raw.GetPayload(length),
                        CanDirection.Rx)
                    {
                        HardwareTimestampMicroseconds = data.TimestampMicroseconds
                    };
                    if (!_frames.Writer.TryWrite(frame))
                        throw new CanBufferOverflowException(Device.DisplayName);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Set before completing the channel so the next OpenAsync knows to build a fresh one.
            // IsOpen and the native handles stay as they are until CloseAsync.
            _framesFaulted = true;
            _frames.Writer.TryComplete(exception);
        }
    }

    private string ReadErrorSuffix()
    {
        // Empty when there is no channel handle or the error read fails, so the caller's message
        // simply ends without a code.
        if (_channelHandle == ZlgNative.InvalidHandle) return string.Empty;
        return ZlgNative.ReadChannelErrorInfo(_channelHandle, out var error) == ZlgNative.StatusOk
            ? $"; channel error 0x{error.ErrorCode:X8}"
            : string.Empty;
    }

    private void ReleaseNativeHandles()
    {
        // Each step checks and clears its own handle, so repeated calls are harmless.
        if (_receiveBufferPtr != IntPtr.Zero) { Marshal.FreeHGlobal(_receiveBufferPtr); _receiveBufferPtr = IntPtr.Zero; }
        if (_channelHandle != ZlgNative.InvalidHandle) { ZlgNative.ResetCan(_channelHandle); _channelHandle = ZlgNative.InvalidHandle; }
        if (_deviceHandle != ZlgNative.InvalidHandle) { ZlgNative.CloseDevice(_deviceHandle); _deviceHandle = ZlgNative.InvalidHandle; }
        IsOpen = false;
    }

    public async ValueTask DisposeAsync()
    {
        // Completing without an error ends readers' enumerations normally; when the loop already
        // faulted the channel, this TryComplete has no effect.
        await CloseAsync(CancellationToken.None);
        _frames.Writer.TryComplete();
    }
}

/// <summary>
/// Parsed from a descriptor's device id and stored by ZlgChannel for reopening the device.
/// </summary>
internal readonly record struct ZlgDeviceAddress(uint DeviceType, uint DeviceIndex, int ChannelIndex);
