using System;
using System.Diagnostics;
using System.IO;

namespace Cytetec.Can;

/// <summary>Identifies the CAN media used by a transmitted frame.</summary>
public enum CanProtocol
{
    /// <summary>Classical CAN 2.0 with DLC <= 8.</summary>
    ClassicalCan = 0,
    /// <summary>CAN FD; not supported by this release.</summary>
    CanFd = 1,
}

/// <summary>Describes how a frame entered or left the adapter.</summary>
public enum CanDirection
{
    /// <summary>Frame was received from the CAN bus.</summary>
    Rx = 0,
    /// <summary>Frame was submitted for transmission on the CAN bus.</summary>
    Tx = 1,
}

/// <summary>An immutable physical CAN frame.</summary>
public sealed record CanFrame(
    /// <summary>Monotonic driver sequence number.</summary>
    long Sequence,
    /// <summary>Host monotonic timestamp ticks (<c>Stopwatch.GetTimestamp()</c>).</summary>
    long TimestampTicks,
    /// <summary>Physical CAN media.</summary>
    CanProtocol Protocol,
    /// <summary>CAN identifier.</summary>
    uint Id,
    /// <summary>True when <paramref name="Id"/> uses a 29-bit extended identifier.</summary>
    bool IsExtendedId,
    /// <summary>True for a remote transmission request (no payload bytes).</summary>
    bool IsRemoteFrame,
    /// <summary>True when the data phase used CAN FD rate switching.</summary>
    bool BitRateSwitch,
    /// <summary>True when the transceiver reported error-state indication.</summary>
    bool ErrorStateIndicator,
    /// <summary>Data length code.</summary>
    byte Dlc,
    /// <summary>Up-to-8 byte payload; empty for remote or DLC 0 frames.</summary>
    ReadOnlyMemory<byte> Data,
    /// <summary>Receive or transmit direction.</summary>
    CanDirection Direction)
{
    /// <summary>Host monotonic hardware offset when the driver supplied one.</summary>
    public ulong? HardwareTimestampMicroseconds { get; init; }

    /// <summary>
    /// Builds a Classical CAN transmit frame whose DLC equals the payload length. The sequence
    /// defaults to 0 for the channel to assign. A payload longer than 255 bytes throws
    /// OverflowException from the checked cast. A payload of 9 to 255 bytes passes the cast but
    /// fails validation.
    /// </summary>
    public static CanFrame Create(uint id, ReadOnlyMemory<byte> data, bool extended = false, long sequence = 0)
    {
        // The payload is copied with ToArray, so later changes to the caller's buffer do not alter
        // the frame.
        var frame = new CanFrame(sequence, Stopwatch.GetTimestamp(), CanProtocol.ClassicalCan, id, extended, false,
                                 false, false, checked((byte)data.Length), data.ToArray(), CanDirection.Tx);
        // Fail at the boundary instead of creating a frame a driver will later reject.
        frame.ValidateClassical();
        // Only frames that pass ValidateClassical are returned, so every frame from Create has a
        // valid identifier range and DLC.
        return frame;
    }

    /// <summary>Validates a frame for the Classical CAN profile.</summary>
    public void ValidateClassical()
    {
        // The checks run in this order: protocol, then identifier range, then length, then FD
        // flags. The first check that fails decides the exception type.
        if (Protocol != CanProtocol.ClassicalCan) throw new NotSupportedException("This release supports Classical CAN only.");
        // A standard identifier is 11 bits (at most 0x7FF) and an extended one is 29 bits (at most
        // 0x1FFFFFFF). For example, 0x800 is valid only when IsExtendedId is true.
        if (Id > (IsExtendedId ? 0x1FFFFFFFu : 0x7FFu)) throw new ArgumentOutOfRangeException(nameof(Id));
        // A remote frame may carry a DLC with an empty payload, so a remote frame with DLC 4 and
        // no data passes. A data frame must have DLC equal to Data.Length.
        if (Dlc > 8 || Data.Length > 8 || (!IsRemoteFrame && Dlc != Data.Length)) throw new ArgumentException("Invalid Classical CAN DLC/payload length.");
        // These flags have meaning only for CAN FD, so a Classical frame must have both cleared.
        if (BitRateSwitch || ErrorStateIndicator) throw new ArgumentException("FD flags are invalid for Classical CAN.");
    }
}

/// <summary>Static adapter/channel capabilities.</summary>
public sealed record CanCapabilities(bool ClassicalCan, bool CanFd, bool ExtendedIdentifiers, int ChannelCount);

/// <summary>Adapter-created hardware handle metadata, not project serial metadata.</summary>
public sealed record CanDeviceDescriptor(
    /// <summary>Short adapter/vendor identifier.</summary>
    string VendorId,
    /// <summary>Adapter-specific stable hardware handle; not a project serial number.</summary>
    string DeviceId,
    /// <summary>Human-readable name.</summary>
    string DisplayName,
    /// <summary>Number of assigned channel handles.</summary>
    int ChannelCount,
    /// <summary>True when a presently usable driver target exists.</summary>
    bool IsAvailable,
    /// <summary>Short stable status such as Ready.</summary>
    string Status)
{
    /// <summary>True only for the explicit virtual loopback adapter.</summary>
    public bool IsVirtual { get; init; }
}

/// <summary>CAN timing/mode configuration for a dedicated monitor channel.</summary>
public sealed record CanChannelConfiguration(
    /// <summary>Nominal bitrate in bit/s.</summary>
    uint Bitrate,
    /// <summary>Physical CAN media.</summary>
    CanProtocol Protocol = CanProtocol.ClassicalCan,
    /// <summary>True to monitor without acknowledging or transmitting bus traffic.</summary>
    bool ListenOnly = true);

/// <summary>Thrown when a bounded capture queue overflows before the consumer can record/stop.</summary>
public sealed class CanBufferOverflowException(string queue) : IOException($"CAN buffer overflow: {queue}. Capture is incomplete; reconnect before continuing.");
