/*
 * Checks the PCAN factory on a machine without PCAN-Basic, plus the lookup tables in PcanNative.
 * Enumeration yields only a DRIVER_REQUIRED placeholder. Descriptors are checked for vendor and
 * channel range, and the bitrate and handle helpers are pinned to PCAN-Basic's published values.
 */
using Cytetec.Can;
using Cytetec.Hardware.Pcan;

namespace Cytetec.Tests.Hardware;

public class PcanAdapterTests
{
    [Fact]
    public async Task Factory_WithoutPcanBasic_ReportsDriverRequiredAndRefusesBadDescriptors()
    {
        ICanAdapterFactory factory = new PcanAdapterFactory();
        var device = Assert.Single(await factory.EnumerateAsync(CancellationToken.None));
        Assert.Equal(("DRIVER_REQUIRED", 0, false), (device.DeviceId, device.ChannelCount, device.IsAvailable));
        Assert.Equal(VendorApiState.Missing, ((IVendorSetupProvider)factory).CheckApiSetup().State);

        Assert.Throws<InvalidOperationException>(() => factory.CreateChannel(device));
        // Vendor ZLG is refused even though the device id is a valid PCAN name.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(new CanDeviceDescriptor("ZLG", "PCAN_USBBUS1", "x", 1, true, "Ready")));
        var usb3 = new CanDeviceDescriptor("PEAK", "PCAN_USBBUS3", "PCAN USB 3", 1, true, "Ready");
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(usb3, 1));
        // PCAN_USBBUS3 is one-based in its name and becomes channel index 2.
        Assert.Equal(2, factory.CreateChannel(usb3).ChannelIndex);
        // Bus 17 lies past the sixteen USB handles UsbHandle accepts, so creation throws out of
        // range.
        Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateChannel(usb3 with { DeviceId = "PCAN_USBBUS17" }));
    }

    [Fact]
    public void MapBitrateAndUsbHandle_FollowThePcanBasicTables()
    {
        // These are PCAN-Basic's BTR0/BTR1 baud-rate words; 83 333 bit/s has no entry and throws.
        Assert.Equal(0x001C, PcanNative.MapBitrate(500_000));
        Assert.Equal(0x0014, PcanNative.MapBitrate(1_000_000));
        Assert.Equal(0x031C, PcanNative.MapBitrate(125_000));
        Assert.Throws<NotSupportedException>(() => PcanNative.MapBitrate(83_333));

        // The handle table jumps between index 7 and index 8: USB buses 1 to 8 use 0x51 to 0x58,
        // while buses 9 to 16 use 0x509 to 0x510. Both ends of each run are pinned here, and -1
        // and 16 are refused.
        Assert.Equal(0x0051, PcanNative.UsbHandle(0));
        Assert.Equal(0x0058, PcanNative.UsbHandle(7));
        Assert.Equal(0x0509, PcanNative.UsbHandle(8));
        Assert.Equal(0x0510, PcanNative.UsbHandle(15));
        Assert.Throws<ArgumentOutOfRangeException>(() => PcanNative.UsbHandle(16));
        Assert.Throws<ArgumentOutOfRangeException>(() => PcanNative.UsbHandle(-1));
    }
}
