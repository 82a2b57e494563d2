using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>Core interface defining a single, clean and decoupled abstract CAN bus channel instance.</summary> 
public interface ICanChannel : System.IAsyncDisposable
{
    CanDeviceDescriptor Device { get; }

    /// <summary>
    /// Zero-based for the virtual channel, which always reports 0.
    /// </summary>
    int ChannelIndex { get; }

    CanCapabilities Capabilities { get; }

    bool IsOpen { get; }

    /// <summary>
    /// IsOpen reports whether this call has succeeded and no close has followed.
    /// </summary>
    Task OpenAsync(CanChannelConfiguration configuration, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Sending requires an open channel; the virtual channel throws InvalidOperationException
    /// otherwise.
    /// </summary>
    ValueTask SendAsync(CanFrame frame, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// Yields received frames until cancellation. The virtual channel's stream ends only after
    /// dispose completes the queue, not on close.
    /// </summary>
    IAsyncEnumerable<CanFrame> ReadAllAsync(System.Threading.CancellationToken cancellationToken = default);

    Task ResetAsync(System.Threading.CancellationToken cancellationToken = default);

    Task CloseAsync(System.Threading.CancellationToken cancellationToken = default);
}
