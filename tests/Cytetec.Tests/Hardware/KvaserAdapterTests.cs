/*
 * Checks the Kvaser factory on a machine without CANlib, along with the pure conversion helpers in
 * KvaserNative. Enumeration then yields a single placeholder device that cannot open a channel,
 * and descriptors from another vendor are refused. A real-looking descriptor still produces a
 * channel. That channel rejects CAN FD, unsupported bitrates and sends before opening, all before
 * any native call. The second test pins the bitrate constants, write flags and receive conversion
 * against CANlib's values.
 */
using Cytetec.Can;
using Cytetec.Hardware.Kvaser;

namespace Cytetec.Tests.Hardware;

public class KvaserAdapterTests
{
    [Fact]
    public async Task Factory_WithoutCanlib_ReportsDriverRequiredAndRefusesBadDescriptors()
    {
        ICanAdapterFactory factory = new KvaserAdapterFactory();
        Assert.Equal("KVASER", factory.VendorId);
        var device = Assert.Single(await factory.EnumerateAsync(CancellationToken.None));
        Assert.Equal(("DRIVER_REQUIRED", 0, false), (device.DeviceId, device.ChannelCount, device.IsAvailable));
        Assert.Equal(VendorApiState.Missing, ((IVendorSetupProvider)factory).CheckApiSetup().State);

        // The DRIVER_REQUIRED placeholder is only a status entry and can never become a channel.
        Assert.Throws<InvalidOperationException>(() => factory.CreateChannel(device));
        // Vendor id PEAK does not match KVASER, so the descriptor is refused even though its
        // device id looks valid.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(new CanDeviceDescriptor("PEAK", "KVASER_CH1", "x", 1, true, "Ready")));
        var ch2 = new CanDeviceDescriptor("KVASER", "KVASER_CH2", "Kvaser Leaf (channel 1)", 1, true, "Ready");
        // Passing 1 as the extra argument to CreateChannel is refused for this descriptor.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(ch2, 1));
        await using var channel = factory.CreateChannel(ch2);
        // CH2 in the device id maps to zero-based channel index 1.
        Assert.Equal(1, channel.ChannelIndex);
        // Bad configurations and closed sends are refused before CANlib is touched.
        await Assert.ThrowsAsync<NotSupportedException>(() => channel.OpenAsync(new CanChannelConfiguration(500_000, CanProtocol.CanFd)));
        // 800 kbit/s has no CANlib predefined bitrate, matching the MapBitrate refusal below.
        await Assert.ThrowsAsync<NotSupportedException>(() => channel.OpenAsync(new CanChannelConfiguration(800_000)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => channel.SendAsync(CanFrame.Create(0x100, new byte[] { 1 })).AsTask());
    }

    [Fact]
    public void BitrateAndFrameConversion_FollowCanlib()
    {
        // CANlib's predefined bitrates are negative constants: -1 is 1 Mbit/s, down to -4 for 125
        // kbit/s.
        Assert.Equal(-1, KvaserNative.MapBitrate(1_000_000));
        Assert.Equal(-2, KvaserNative.MapBitrate(500_000));
        Assert.Equal(-3, KvaserNative.MapBitrate(250_000));
        Assert.Equal(-4, KvaserNative.MapBitrate(125_000));
        Assert.Throws<NotSupportedException>(() => KvaserNative.MapBitrate(800_000));

        // 0x02 is CANlib's standard-id flag. An extended remote frame combines the extended flag
        // 0x04 with the remote flag 0x01, giving 0x05.
        Assert.Equal(0x02u, KvaserNative.WriteFlags(CanFrame.Create(0x100, new byte[] { 1 })));
        var remote = CanFrame.Create(0x1000, Array.Empty<byte>(), extended: true) with { IsRemoteFrame = true };
        Assert.Equal(0x05u, KvaserNative.WriteFlags(remote));

        // The DLC of 15 is clamped to the eight bytes present, and the time argument of 1234 is
        // scaled by 1000 into 1 234 000 microseconds.
        var frame = KvaserNative.ToFrame(7, 0x18DAF110, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 15, KvaserNative.Extended, 1234);
        Assert.Equal((CanDirection.Rx, CanProtocol.ClassicalCan, 0x18DAF110u, true, false), (frame.Direction, frame.Protocol, frame.Id, frame.IsExtendedId, frame.IsRemoteFrame));
        Assert.Equal(8, frame.Dlc);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, frame.Data.ToArray());
        Assert.Equal(1_234_000UL, frame.HardwareTimestampMicroseconds);
        frame.ValidateClassical();
        // A DLC of 2 trims the eight-byte buffer to two data bytes.
        var standard = KvaserNative.ToFrame(8, 0x7DF, new byte[8], 2, KvaserNative.Standard, 0);
        Assert.Equal((false, 2, 2), (standard.IsExtendedId, (int)standard.Dlc, standard.Data.Length));
        // A remote frame keeps its DLC of 4 but carries no data bytes.
        var received = KvaserNative.ToFrame(9, 0x123, new byte[8], 4, KvaserNative.Standard | KvaserNative.Rtr, 0);
        Assert.Equal((true, 4, 0), (received.IsRemoteFrame, (int)received.Dlc, received.Data.Length));
    }
}
