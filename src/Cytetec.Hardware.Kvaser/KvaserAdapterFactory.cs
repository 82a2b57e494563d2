/*
 * Exposes CANlib channels to the adapter layer. EnumerateAsync turns the channel count into
 * descriptors with one-based "KVASER_CH" ids, and CreateChannel turns a chosen descriptor back
 * into a zero-based KvaserChannel. Library lookup goes through KvaserDiscovery. Placeholder
 * descriptors stand in when the library is missing or no channel is found.
 */
using Cytetec.Can;

namespace Cytetec.Hardware.Kvaser;

/// <summary>
/// Kvaser CANlib adapter factory. Reports driver-required while canlib32.dll is missing;
/// otherwise lists one descriptor per CANlib channel.
/// </summary>
public sealed class KvaserAdapterFactory : ICanAdapterFactory, IVendorSetupProvider
{
    public VendorApiSetup CheckApiSetup() => KvaserDiscovery.CheckSetup();

    public string VendorId => "KVASER";
    public string DisplayName => "Kvaser CANlib";

    public Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var devices = new List<CanDeviceDescriptor>();
        if (!KvaserDiscovery.IsAvailable)
        {
            devices.Add(new CanDeviceDescriptor(VendorId, "DRIVER_REQUIRED", DisplayName + " (Driver Required)", 0, false,
                "canlib32.dll is not installed. Please download and install the official Kvaser driver from https://kvaser.com"));
            return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(devices);
        }

        // The library is initialized before the count is asked for. A failing count leaves the
        // list empty, which falls through to the NO_DEVICE entry below.
        KvaserNative.InitializeLibrary();
        if (KvaserNative.GetNumberOfChannels(out var count) == KvaserNative.Ok)
        {
            // Device ids are one-based (KVASER_CH1 is CANlib channel 0), so the recording label reads CH1.
            for (var i = 0; i < count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                devices.Add(new CanDeviceDescriptor(VendorId, $"KVASER_CH{i + 1}", KvaserNative.ChannelName(i), 1, true, "Available CANlib channel"));
            }
        }

        if (devices.Count == 0)
            devices.Add(new CanDeviceDescriptor(VendorId, "NO_DEVICE", DisplayName, 0, false, "Driver loaded; no Kvaser CAN channel detected."));
        return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(devices);
    }

    public ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex)
    {
        // Placeholder descriptors are refused here, with the descriptor's status as the exception
        // message.
        if (!device.IsAvailable)
            throw new InvalidOperationException(device.Status);
        if (channelIndex != 0 || device.VendorId != VendorId)
            throw new ArgumentException("Select one enumerated Kvaser channel.");
        // The index comes back out of the id: "KVASER_CH3" gives 3 - 1 = 2, the CANlib channel
        // number.
        return new KvaserChannel(device, int.Parse(device.DeviceId["KVASER_CH".Length..]) - 1);
    }
}
