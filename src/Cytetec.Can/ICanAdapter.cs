using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>Vendor API setup state with details.</summary>
public sealed record VendorApiSetup(VendorApiState State, string Details);

/// <summary>Stable project-neutral adapter behavior. Every lifetime/transfer method honors cancellation.</summary>
public interface ICanAdapter
{
    /// <summary>Passively lists devices and capabilities without opening/resetting a channel.</summary>
    IAsyncEnumerable<CanDeviceDescriptor> DiscoverAsync(CancellationToken cancellationToken = default);
}
