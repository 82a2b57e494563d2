using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>Creates channel objects from an identified vendor device descriptor.</summary>
public interface ICanAdapterFactory
{
    string VendorId { get; }

    string DisplayName { get; }

    /// <summary>
    /// Returns one descriptor per channel; an unusable driver or no channel gives one unavailable
    /// placeholder instead.
    /// </summary>
    Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// channelIndex selects a channel of the device and defaults to 0, the only one a per-channel
    /// descriptor has.
    /// </summary>
    ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex = 0);
}
