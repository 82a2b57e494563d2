using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>Core interface defining a single, clean and decoupled abstract CAN bus channel instance.</summary> 
public interface ICanChannel : System.IAsyncDisposable
{
    CanDeviceDescriptor Device { get; }

    int ChannelIndex { get; }

    CanCapabilities Capabilities { get; }

    bool IsOpen { get; }

    /// <summary>
    /// IsOpen reports whether this call has succeeded and no close has followed.
    /// </summary>
    Task OpenAsync(CanChannelConfiguration configuration, System.Threading.CancellationToken cancellationToken);

    ValueTask SendAsync(CanFrame frame, System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// Yields received frames until cancellation.
    /// </summary>
    IAsyncEnumerable<CanFrame> ReadAllAsync(System.Threading.CancellationToken cancellationToken);

    Task ResetAsync(System.Threading.CancellationToken cancellationToken);

    Task CloseAsync(System.Threading.CancellationToken cancellationToken);
}
