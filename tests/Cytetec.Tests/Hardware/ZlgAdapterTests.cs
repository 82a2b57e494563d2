/*
 * Checks the ZLG factory on a machine without zlgcan, along with the helpers that build native SDK
 * structures. Device ids have the form type:index:channel; they round-trip through the catalog,
 * and malformed forms throw. The classical init config is written to raw bytes to pin its 36-byte
 * layout. The native frame conversion is checked for the id flag bits and for how the payload is
 * packed.
 */
using System.Runtime.InteropServices;
using Cytetec.Can;
using Cytetec.Hardware.Zlg;

namespace Cytetec.Tests.Hardware;

public class ZlgAdapterTests
{
    [Fact]
    public async Task Factory_WithoutZlgcan_ReportsDriverRequiredAndRefusesBadDescriptors()
    {
        ICanAdapterFactory factory = new ZlgAdapterFactory();
        var device = Assert.Single(await factory.EnumerateAsync(CancellationToken.None));
        Assert.Equal(("DRIVER_REQUIRED", 0, false), (device.DeviceId, device.ChannelCount, device.IsAvailable));

        Assert.Throws<InvalidOperationException>(() => factory.CreateChannel(device));
        // A PEAK vendor id is refused even with a well-formed ZLG device id.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(new CanDeviceDescriptor("PEAK", "41:0:1", "x", 1, true, "Ready")));
        var channel1 = new CanDeviceDescriptor("ZLG", "41:0:1", "USBCANFD-200U #0 CH1", 1, true, "Ready");
        // The third field of the id is used directly as the channel index.
        Assert.Equal(1, factory.CreateChannel(channel1).ChannelIndex);
        // Device type 99 is not in the catalog, so creation throws NotSupportedException rather
        // than a format error.
        Assert.Throws<NotSupportedException>(() => factory.CreateChannel(channel1 with { DeviceId = "99:0:0" }));
    }

    [Fact]
    public void DeviceId_RoundTripsAndRejectsMalformedIds()
    {
        Assert.Equal("41:2:1", ZlgDeviceCatalog.FormatDeviceId(41, 2, 1));
        var address = ZlgDeviceCatalog.ParseDeviceId("41:2:1");
        Assert.Equal((41u, 2u, 1), (address.DeviceType, address.DeviceIndex, address.ChannelIndex));
        // The rejected forms are: too few fields, a non-numeric type, a negative channel, and too
        // many fields.
        foreach (var bad in new[] { "41:2", "x:0:0", "4:0:-1", "4:0:0:0" })
            Assert.Throws<FormatException>(() => ZlgDeviceCatalog.ParseDeviceId(bad));
    }

    [Fact]
    public void ClassicalInitConfig_PlacesTimingAndModeInTheSdkLayout()
    {
        // Each bitrate maps to a pair of timing bytes; 83 333 bit/s has no entry and throws.
        Assert.Equal(((byte)0x00, (byte)0x1C), ZlgNative.MapClassicalBitrate(500_000));
        Assert.Equal(((byte)0x03, (byte)0x1C), ZlgNative.MapClassicalBitrate(125_000));
        Assert.Throws<NotSupportedException>(() => ZlgNative.MapClassicalBitrate(83_333));

        // ValidateAbi runs first so a mismatched struct size fails here, before the byte-offset
        // checks below.
        ZlgNative.ValidateAbi();
        var config = ZlgNative.ChannelInitConfig.CreateClassical(0x01, 0x1C, listenOnly: true);
        var bytes = new byte[Marshal.SizeOf<ZlgNative.ChannelInitConfig>()];
        MemoryMarshal.Write(bytes, in config);
        Assert.Equal(36, bytes.Length);
        Assert.Equal(0u, BitConverter.ToUInt32(bytes, 0));
        Assert.Equal(uint.MaxValue, BitConverter.ToUInt32(bytes, 8));
        // Bytes 17 and 18 hold the two timing arguments in the order given, and listen-only puts a
        // 1 at byte 19.
        Assert.Equal(new byte[] { 0, 0x01, 0x1C, 1 }, bytes[16..20]);
        Assert.Equal(0, ZlgNative.ChannelInitConfig.CreateClassical(0x01, 0x1C, listenOnly: false).ClassicalMode);
    }

    [Fact]
    public void NativeFrame_PacksFlagsAndPayloadAndReadsThemBack()
    {
        var frame = CanFrame.Create(0x1ABCDEF, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, extended: true);
        var native = ZlgNative.CanFrame.From(frame);
        Assert.Equal(0x80000000u | 0x1ABCDEF, native.CanId);
        Assert.Equal(8, native.DataLengthCode);
        // The first four payload bytes are packed little-endian, so 01 02 03 04 reads as
        // 0x04030201.
        Assert.Equal(0x04030201u, native.DataLow);
        Assert.Equal(frame.Data.ToArray(), native.GetPayload(8));

        var remote = ZlgNative.CanFrame.From(frame with { Id = 0x123, IsExtendedId = false, IsRemoteFrame = true, Data = new byte[] { 9 } });
        Assert.Equal(0x40000000u | 0x123, remote.CanId);
        // GetPayload returns the requested length, zero-padded past the one byte supplied.
        Assert.Equal(new byte[] { 9, 0 }, remote.GetPayload(2));
    }
}
