/*
 * Enumerates WinUSB gs_usb adapters through CandleLightNative and turns each one into an available
 * descriptor, or returns a single unavailable placeholder when none are found or enumeration
 * throws. Each enumeration replaces the devices held in the shared registry. CreateChannel maps a
 * descriptor back to its device through that registry, so a channel can only be created for a
 * device found by the most recent EnumerateAsync call.
 */
using Cytetec.Can;

namespace Cytetec.Hardware.CandleLight;

public sealed class CandleLightAdapterFactory : ICanAdapterFactory
{
    /// <summary>
    /// Joined to the interface path to form DeviceId; CreateChannel strips exactly this many
    /// leading characters to recover the path.
    /// </summary>
    private const string EnumerationDeviceIdPrefix = "GSUSB_";
    /// <summary>
    /// Each adapter exposes a single channel, so only index 0 is accepted.
    /// </summary>
    private const int CanChannelIndex = 0;

    public string VendorId => "CANDLELIGHT";
    public string DisplayName => "Cytetec CAN Adapter";

    public Task<IReadOnlyList<CanDeviceDescriptor>> EnumerateAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; the native enumeration after it runs synchronously
        // and the result is wrapped in a completed task.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var devices = CandleLightNative.EnumerateDevices();
            // With no devices, one unavailable "NO_DEVICE" placeholder is returned instead of an
            // empty list. For example, two devices are named Cytetec_CH0 and Cytetec_CH1 in
            // enumeration order.
            IReadOnlyList<CanDeviceDescriptor> descriptors = devices.Count == 0
                ? [new(VendorId, "NO_DEVICE", DisplayName, 0, false,
                    "No WinUSB gs_usb device found. Connect a CANable with CandleLight firmware and bind interface 0 to WinUSB.")]
                : devices.Select((device, index) => new CanDeviceDescriptor(
                    VendorId,
                    EnumerationDeviceIdPrefix + device.DevicePath,
                    $"Cytetec_CH{index}",
                    1,
                    true,
                    $"Cytetec Channel available.")).ToArray();
            // Each descriptor names its device by interface path, so it finds that device in
            // any later enumeration.
            CandleLightDeviceRegistry.Update(devices);
            return Task.FromResult(descriptors);
        }
        catch (Exception ex)
        {
            // Clearing the registry on failure makes CreateChannel refuse descriptors from earlier
            // enumerations.
            CandleLightDeviceRegistry.Update([]);
            IReadOnlyList<CanDeviceDescriptor> descriptors =
            [
                new(VendorId, "ENUMERATION_ERROR", DisplayName, 0, false, $"CandleLight enumeration failed: {ex.Message}")
            ];
            return Task.FromResult(descriptors);
        }
    }

    public ICanChannel CreateChannel(CanDeviceDescriptor device, int channelIndex)
    {
        // Placeholder descriptors have IsAvailable false, so their status message becomes the
        // exception text.
        if (!device.IsAvailable)
        {
            throw new InvalidOperationException(device.Status);
        }
        if (device.VendorId != VendorId || channelIndex != CanChannelIndex)
        {
            throw new ArgumentException("Select one enumerated CandleLight channel.");
        }
        // DeviceId is "GSUSB_{interface path}". A descriptor whose device is absent from the
        // most recent enumeration is refused rather than opening another adapter.
        var info = CandleLightDeviceRegistry.Get(device.DeviceId[EnumerationDeviceIdPrefix.Length..])
            ?? throw new InvalidOperationException("This CandleLight adapter is no longer connected. Refresh devices and select it again.");
        return new CandleLightChannel(device, info);
    }
}
