/*
 * Tests the Vector XL integration on a machine without the XL library. Without it the factory
 * reports Missing, enumerates one DRIVER_REQUIRED placeholder, and still builds a channel from a
 * valid descriptor; that channel refuses CAN FD and sends before opening. ResolveCandidates is
 * driven with a table of fake probe results to show which library candidate wins. The port-session
 * tests run VectorPortSession against FakeApi, which records every driver call. This pins the
 * order of calls and shows that one driver open is shared between sessions.
 */
using Cytetec.Can;
using Cytetec.Hardware.Vector;

namespace Cytetec.Tests.Hardware;

public class VectorTests
{
    [Fact]
    public async Task Factory_WithoutXlLibrary_ReportsMissingAndDriverRequired()
    {
        ICanAdapterFactory factory = new VectorAdapterFactory();
        Assert.Equal(VendorApiState.Missing, ((IVendorSetupProvider)factory).CheckApiSetup().State);
        // The USB presence query needs cfgmgr32, absent here; discovery still ends in its placeholder.
        var placeholder = Assert.Single(await factory.EnumerateAsync(CancellationToken.None));
        Assert.Equal(("VECTOR", "DRIVER_REQUIRED", false, 0), (placeholder.VendorId, placeholder.DeviceId, placeholder.IsAvailable, placeholder.ChannelCount));
        Assert.Throws<InvalidOperationException>(() => factory.CreateChannel(placeholder));
        // A PEAK vendor id is refused even with an XL-style device id.
        Assert.Throws<ArgumentException>(() => factory.CreateChannel(new CanDeviceDescriptor("PEAK", "XL_CH2_4", "PCAN", 1, true, "Ready")));

        await using var channel = factory.CreateChannel(new CanDeviceDescriptor("VECTOR", "XL_CH3_4", "VN1630A Channel 3", 1, true, "Ready"));
        // CH3 in XL_CH3_4 becomes zero-based index 2.
        Assert.Equal(2, channel.ChannelIndex);
        await Assert.ThrowsAsync<NotSupportedException>(() => channel.OpenAsync(new CanChannelConfiguration(500_000, CanProtocol.CanFd)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => channel.SendAsync(CanFrame.Create(0x123, new byte[] { 1 })).AsTask());
    }

    [Fact]
    public void ResolveCandidates_FirstReadyWinsElseMostUsefulFailure()
    {
        // Paths missing from this table count as absent, because ResolveCandidates is given
        // ContainsKey as its existence check. Only the ready entry carries a handle, 7.
        var probes = new Dictionary<string, VectorDiscovery.CandidateProbe>
        {
            ["x86"] = new(VendorApiState.WrongArchitecture, "x86 image"),
            ["unsigned"] = new(VendorApiState.Unauthorized, "unsigned"),
            ["broken"] = new(VendorApiState.LoadFailed, "missing exports"),
            ["ok"] = new(VendorApiState.Ready, "loaded", 7),
        };
        var probed = new List<string>();
        // Resolve records every path actually probed, so the tests can see where resolution
        // stopped.
        VectorDiscovery.Resolution Resolve(params string[] paths) =>
            VectorDiscovery.ResolveCandidates(paths, probes.ContainsKey, p => { probed.Add(p); return probes[p]; });

        // ok is ready and comes before broken, so resolution stops there and broken is never
        // probed.
        var ready = Resolve("absent", "x86", "ok", "broken");
        Assert.Equal((VendorApiState.Ready, (nint)7), (ready.Setup.State, ready.Handle));
        Assert.DoesNotContain("broken", probed);

        // With no ready candidate, the worst outcome is reported whatever the list order.
        // LoadFailed outranks Unauthorized, which outranks WrongArchitecture, which outranks a
        // path that was not found.
        Assert.Equal(VendorApiState.LoadFailed, Resolve("x86", "broken", "unsigned").Setup.State);
        Assert.Equal(VendorApiState.Unauthorized, Resolve("x86", "unsigned").Setup.State);
        Assert.Equal(VendorApiState.WrongArchitecture, Resolve("absent", "x86").Setup.State);
        // A list of only absent paths gives Missing, a zero handle, and details naming each path
        // with "not found".
        var missing = Resolve("absent");
        Assert.Equal((VendorApiState.Missing, nint.Zero), (missing.Setup.State, missing.Handle));
        Assert.Contains("absent; not found", missing.Setup.Details);
    }

    [Fact]
    public void PortSessions_ShareOneDriverAndCloseInReverseOrder()
    {
        var api = new FakeApi();
        var runtime = new VectorRuntime(api);
        // Mask 0b0100 is port 4 and 0b1000 is port 8. Listen-only maps to SetOutput mode 0 and
        // normal mode to 1.
        using (VectorPortSession.Open(runtime, 0b0100, 500_000, listenOnly: true, default))
        using (VectorPortSession.Open(runtime, 0b1000, 250_000, listenOnly: false, default)) { }
        // The driver is opened once for both sessions and closed only after the last port. The
        // inner session is disposed first, so port 8 is deactivated and closed before port 4.
        Assert.Equal(new[]
        {
            "OpenDriver", "OpenPort 4", "SetBitrate 4 500000", "SetOutput 4 0", "Activate 4",
            "OpenPort 8", "SetBitrate 8 250000", "SetOutput 8 1", "Activate 8",
            "Deactivate 8", "ClosePort 8", "Deactivate 4", "ClosePort 4", "CloseDriver",
        }, api.Calls);
    }

    [Fact]
    public void PortSession_RefusesMultiBitMaskAndClosesPortWithoutInitPermission()
    {
        // Granted 0 clears every permission bit that OpenPort hands back, so the session gets no
        // init permission.
        var api = new FakeApi { Granted = 0 };
        var runtime = new VectorRuntime(api);
        // Two bits set in the mask is rejected before any driver call is made.
        Assert.Throws<ArgumentException>(() => VectorPortSession.Open(runtime, 0b0110, 500_000, true, default));
        Assert.Empty(api.Calls);
        Assert.Throws<IOException>(() => VectorPortSession.Open(runtime, 0b0100, 500_000, true, default));
        // Without init permission, the opened port is closed and the driver released before the
        // IOException escapes.
        Assert.Equal(new[] { "OpenDriver", "OpenPort 4", "ClosePort 4", "CloseDriver" }, api.Calls);
    }

    /// <summary>
    /// Records each API call as text and returns 0 from all of them. OpenPort writes the mask into
    /// the handle so later ClosePort entries name the port, and masks the requested permission with
    /// Granted, which defaults to all bits.
    /// </summary>
    private sealed class FakeApi : IVectorControlApi
    {
        public List<string> Calls { get; } = [];
        public ulong Granted { get; init; } = ulong.MaxValue;
        private int Log(string call) { Calls.Add(call); return 0; }
        public int OpenDriver() => Log("OpenDriver");
        public int CloseDriver() => Log("CloseDriver");
        public int GetDriverConfig(ref VectorNative.XLdriverConfig config) => Log("GetDriverConfig");
        public int OpenPort(ref int handle, ulong mask, ref ulong permission) { handle = (int)mask; permission &= Granted; return Log($"OpenPort {mask}"); }
        public int SetBitrate(int handle, ulong mask, uint bitrate) => Log($"SetBitrate {mask} {bitrate}");
        public int SetOutput(int handle, ulong mask, byte mode) => Log($"SetOutput {mask} {mode}");
        public int Activate(int handle, ulong mask) => Log($"Activate {mask}");
        public int Deactivate(int handle, ulong mask) => Log($"Deactivate {mask}");
        public int ClosePort(int handle) => Log($"ClosePort {handle}");
        public int Reset(int handle, ulong mask) => Log("Reset");
    }
}
