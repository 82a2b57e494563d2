using System.Collections.Generic;
using System.Linq;
using Cytetec.Can;

namespace Cytetec.Monitor.Services;

/// <summary>Formats the number of available channels; Vector channels are split into hardware and virtual ones.</summary>
public static class ChannelDiscoverySummary
{
    public static string Format(string vendorId, IEnumerable<CanDeviceDescriptor> devices)
    {
        var available = devices.Where(device => device.IsAvailable).ToArray();
        // Only VECTOR devices report a split between hardware and virtual channels; other vendors
        // get a plain count.
        if (vendorId != "VECTOR")
            return $"{available.Length} available channel(s).";
        var virtualCount = available.Count(device => device.IsVirtual);
        return $"{available.Length - virtualCount} hardware CAN channel(s), " +
               $"{virtualCount} virtual CAN channel(s) (not vehicle interfaces).";
    }
}
