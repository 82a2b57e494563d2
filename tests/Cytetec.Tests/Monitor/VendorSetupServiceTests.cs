/*
 * Checks what the vendor setup service reports for the PEAK adapter factory: the check blocks
 * discovery and asks for installation. The driver state is Unknown, the API is Missing, and the
 * details mention Windows only.
 */
using Cytetec.Can;
using Cytetec.Hardware.Pcan;
using Cytetec.Monitor.Services;

namespace Cytetec.Tests.Monitor;

public class VendorSetupServiceTests
{
    [Fact]
    public async Task PcanCheck_WithoutDriverOrApi_BlocksDiscoveryAndNeedsInstallation()
    {
        var snapshot = await new VendorSetupService().CheckAsync(new PcanAdapterFactory(), CancellationToken.None);

        Assert.Equal("PEAK", snapshot.Profile.Id);
        Assert.True(snapshot.BlocksDiscovery);
        Assert.True(snapshot.NeedsInstallation);
        // Both enum states and their display texts are checked together as tuples, so a state and
        // its text cannot drift apart.
        Assert.Equal((DeviceDriverState.Unknown, VendorApiState.Missing), (snapshot.Driver.State, snapshot.Api.State));
        Assert.Equal(("Unknown", "Missing"), (snapshot.DriverText, snapshot.ApiText));
        Assert.Contains("Windows only", snapshot.Details);
    }
}
