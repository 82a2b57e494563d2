using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cytetec.Can;

/// <summary>Creates channel objects from an identified vendor device descriptor.</summary>
public interface ICanAdapterFactory
{
    string VendorId { get; }

    string DisplayName { get; }

    /// <summary>
    /// Returns one descriptor per channel, each with its own ChannelIndex.
    /// </summary>
    Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// channelIndex is passed separately from device.ChannelIndex; the shown code does not tie the
    /// two together.
    /// </summary>
    ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex = 0);
}
