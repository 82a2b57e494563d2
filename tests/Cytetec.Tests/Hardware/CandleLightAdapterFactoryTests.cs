/*
 * Checks that a CandleLight enumeration that fails returns a single unavailable placeholder device
 * with a status message instead of throwing. It also checks that CreateChannel refuses that
 * placeholder, a device from another vendor and a channel index the device does not have.
 */
using Cytetec.Can;
using Cytetec.Hardware.CandleLight;

namespace Cytetec.Tests.Hardware;

public class CandleLightAdapterFactoryTests
{
    [Fact]
    public async Task EnumerateAsync_WithoutSetupApi_ReturnsUnavailableEnumerationError()
    {
        ICanAdapterFactory factory = new CandleLightAdapterFactory();
        var device = Assert.Single(await factory.EnumerateAsync(CancellationToken.None));
        // The failure is reported as device data, so callers can show the status text like any
        // other device.
        Assert.Equal(("CANDLELIGHT", "ENUMERATION_ERROR", false), (device.VendorId, device.DeviceId, device.IsAvailable));
        Assert.StartsWith("CandleLight enumeration failed:", device.Status);
        Assert.Throws<InvalidOperationException>(() => factory.CreateChannel(device));
        // A channel descriptor kept from before this failed enumeration names no present adapter.
        Assert.Throws<InvalidOperationException>(() => factory.CreateChannel(device with { DeviceId = "GSUSB_0", ChannelCount = 1, IsAvailable = true }));
    }

    [Fact]
    public void CreateChannel_RefusesForeignVendorAndOtherChannelIndex()
    {
        ICanAdapterFactory factory = new CandleLightAdapterFactory();
        // A descriptor from another vendor is refused with ArgumentException, even though it is
        // marked available.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(new CanDeviceDescriptor("PEAK", "GSUSB_0", "x", 1, true, "Ready")));
        // Index 1 is refused because the descriptor declares only one channel.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(new CanDeviceDescriptor("CANDLELIGHT", "GSUSB_0", "x", 1, true, "Ready"), 1));
    }
}
