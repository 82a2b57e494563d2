/*
 * Lists the CAN-capable channels from the XL driver configuration as descriptors whose id encodes
 * the channel index and mask. CreateChannel decodes that id into a VectorChannel. When the library
 * is unavailable, a single driver-required descriptor is returned, and its message depends on
 * whether Vector USB hardware is found.
 */
using System.Globalization;
using Cytetec.Can;

namespace Cytetec.Hardware.Vector;

/// <summary>
/// Vector XL adapter factory. Lists the CAN channels of the XL driver configuration, one
/// descriptor per channel; reports driver-required when vxlapi64.dll is unavailable.
/// </summary>
public sealed class VectorAdapterFactory : ICanAdapterFactory, IVendorSetupProvider
{
    public VendorApiSetup CheckApiSetup() => VectorDiscovery.CheckSetup();

    public string VendorId => "VECTOR";
    public string DisplayName => "Vector XL Driver Library";

    public Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var devices = new List<CanDeviceDescriptor>();
        if (!VectorNative.IsAvailable())
        {
            devices.Add(new CanDeviceDescriptor(VendorId, "DRIVER_REQUIRED", DisplayName + " (Driver Required)", 0, false,
                (IsVectorUsbDevicePresent() ? "Vector USB hardware is connected, but the" : "The") +
                " 64-bit Vector XL Driver Library is not installed. Install the Vector driver and XL Driver Library from https://www.vector.com"));
            return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(devices);
        }

        var runtime = VectorRuntime.Shared;
        // The shared runtime is held only for the enumeration and is disposed by the using block.
        using (runtime.Acquire())
        {
            var config = new VectorNative.XLdriverConfig();
            VectorRuntime.EnsureSuccess(runtime.Api.GetDriverConfig(ref config), "xlGetDriverConfig");
            // The loop stops at the configuration's fixed channel maximum even if channelCount
            // reports more. Channels without CAN capability get no descriptor.
            for (var i = 0; i < Math.Min(config.channelCount, VectorNative.XLdriverConfig.ChannelCountMaximum); i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var channel = config.GetChannel(i);
                if ((channel.ChannelBusCapabilities & VectorNative.XL_BUS_ACTIVE_CAP_CAN) == 0) continue;
                // CreateChannel reads the channel index and the driver's channel mask back from the id;
                // the id counts from 1, so the recording label of the first channel reads CH1.
                devices.Add(new CanDeviceDescriptor(VendorId, $"XL_CH{channel.ChannelIndex + 1}_{channel.ChannelMask:X}", channel.Name, 1, true,
                    "Vector CAN channel; operated with Classical CAN frames.")
                { IsVirtual = channel.HardwareType == VectorNative.XL_HWTYPE_VIRTUAL });
            }
        }

        // An empty driver configuration, or one with no CAN-capable channel, yields the NO_DEVICE
        // placeholder.
        if (devices.Count == 0)
            devices.Add(new CanDeviceDescriptor(VendorId, "NO_DEVICE", DisplayName, 0, false, "Driver loaded; no CAN channel in the Vector driver configuration."));
        return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(devices);
    }

    public ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex)
    {
        if (!device.IsAvailable)
            throw new InvalidOperationException(device.Status);
        if (channelIndex != 0 || device.VendorId != VendorId)
            throw new ArgumentException("Select one enumerated Vector channel.");
        var parts = device.DeviceId.Split('_');
        // For example, "XL_CH3_4" splits into "XL", "CH3" and "4". The index is 3 - 1 = 2, and the
        // mask is parsed from hex as 0x4, matching the :X format used when listing.
        return new VectorChannel(device, int.Parse(parts[1][2..], CultureInfo.InvariantCulture) - 1,
            ulong.Parse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>cfgmgr32 exists only on Windows; elsewhere presence stays unknown.</summary>
    private static bool IsVectorUsbDevicePresent()
    {
        // A false result from the query and a missing cfgmgr32 both count as no hardware. Only the
        // wording of the driver-required message depends on this.
        try { return VectorNative.TryGetVectorUsbDevicePresence(out var present) && present; }
        catch (DllNotFoundException) { return false; }
    }
}
