/*
 * Lists PCAN USB channels and opens them as ICanChannel instances, and reports the state of
 * PCANBasic.dll through the vendor-setup interface. EnumerateAsync first asks PcanDiscovery
 * whether a verified library was loaded. It then probes channel indexes 0 through 15 and encodes
 * each channel it finds as a one-based DeviceId, which CreateChannel parses back into a zero-based
 * index. When the library is missing or no channel answers, it returns one unavailable placeholder
 * descriptor rather than an empty list.
 */
using Cytetec.Can;

namespace Cytetec.Hardware.Pcan;

/// <summary>
/// PEAK PCAN adapter factory.
/// Detects PCANBasic.dll at startup and reports it as driver-required when missing.
/// When PCANBasic.dll is present, discovers PCAN-USB channels via CAN_GetValue API.
/// </summary>
public sealed class PcanAdapterFactory : ICanAdapterFactory, IVendorSetupProvider
{
    /// <summary>
    /// Delegates to discovery, which scans the install locations again whenever no library has been
    /// loaded yet.
    /// </summary>
    public VendorApiSetup CheckApiSetup()
        => PcanDiscovery.CheckSetup();

    public string VendorId => "PEAK";
    public string DisplayName => "PEAK PCAN-Basic";

    public Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This call runs discovery and registers the DllImport resolver, so it must come before
        // any PcanNative call below.
        var driverAvailable = PcanNative.IsAvailable();

        var devices = new List<CanDeviceDescriptor>();

        if (!driverAvailable)
        {
            // This placeholder has IsAvailable false, so CreateChannel rejects it and throws this
            // status text.
            devices.Add(new CanDeviceDescriptor(
                VendorId,
                "DRIVER_REQUIRED",
                DisplayName + " (Driver Required)",
                0, false,
                "PCANBasic.dll is not installed. Please download and install the official PCAN-Basic driver from https://www.peak-system.com"));
            return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(devices);
        }

        // Driver present — try real device discovery
        for (var i = 0; i < 16; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var handle = PcanNative.UsbHandle(i);
            var status = PcanNative.GetValue(handle, PcanNative.ChannelConditionParameter, out var channelCondition, sizeof(uint));
            // A nonzero condition marks a present channel. Value 1 is reported as available and
            // any other nonzero value as occupied.
            if (status == PcanNative.Ok && channelCondition != PcanNative.ChannelUnavailable)
            {
                // For example, index 0 becomes "PCAN_USBBUS1", and CreateChannel turns that back
                // into index 0.
                var channelNumber = i + 1;
                devices.Add(new CanDeviceDescriptor(
                    VendorId,
                    $"PCAN_USBBUS{channelNumber}",
                    $"PCAN USB {channelNumber}",
                    ChannelCount: 1,
                    IsAvailable: channelCondition == 1u,
                    Status: channelCondition == 1u ? "Available USB channel" : "Channel occupied; close other applications first."));
            }
        }

        if (devices.Count == 0)
            devices.Add(new CanDeviceDescriptor(VendorId, "NO_DEVICE", DisplayName, 0, false, "Driver loaded; no USB CAN channel detected."));

        return Task.FromResult<IReadOnlyList<CanDeviceDescriptor>>(devices);
    }

    public ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex)
    {
        if (!device.IsAvailable)
            throw new InvalidOperationException(device.Status);

        if (channelIndex != 0 || device.VendorId != VendorId)
            throw new ArgumentException("Select one enumerated PCAN device/channel.");

        // Unavailable and non-PEAK descriptors were rejected above, so only enumerated USB IDs get
        // here. For example, "PCAN_USBBUS12" parses to 12 and becomes channel index 11.
        var oneBasedChannel = int.Parse(device.DeviceId["PCAN_USBBUS".Length..]);
        // Throws ArgumentOutOfRangeException before the channel is built when the parsed number is
        // outside 1..16.
        _ = PcanNative.UsbHandle(oneBasedChannel - 1);

        return new PcanChannel(device, oneBasedChannel - 1);
    }
}
