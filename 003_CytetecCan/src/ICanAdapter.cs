using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>Setup state of a vendor API.</summary>
public enum VendorApiState
{
    /// <summary>
    /// A usable vendor API; the other states describe why one cannot be used.
    /// </summary>
    Ready,
    Unauthorized,
    Missing,
    Unknown,
}

/// <summary>Vendor API setup state with details.</summary>
public sealed record VendorApiSetup(VendorApiState State, string Details);

/// <summary>Stable project-neutral adapter behavior. Every lifetime/transfer method honors cancellation.</summary>
public interface ICanAdapter
{
    /// <summary>Passively lists devices and capabilities without opening/resetting a channel.</summary>
    IAsyncEnumerable<CanDeviceDescriptor> DiscoverAsync(CancellationToken cancellationToken = default);
}

/// <summary>One exclusively owned, non-blocking CAN channel instance.</summary>
public interface ICanChannel : IAsyncDisposable
{
    /// <summary>
    /// Zero-based for the virtual channel, which always reports 0.
    /// </summary>
    int ChannelIndex { get; }
    bool IsOpen { get; }
    Task OpenAsync(CanChannelConfiguration configuration, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sending requires an open channel; the virtual channel throws InvalidOperationException
    /// otherwise.
    /// </summary>
    ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default);
    /// <summary>
    /// The virtual channel's stream ends only after dispose completes the queue, not on close.
    /// </summary>
    IAsyncEnumerable<CanFrame> ReadAllAsync(CancellationToken cancellationToken = default);
    Task ResetAsync(CancellationToken cancellationToken = default);
    Task CloseAsync(CancellationToken cancellationToken = default);
}
