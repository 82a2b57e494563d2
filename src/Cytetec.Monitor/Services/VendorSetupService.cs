using System.Runtime.InteropServices;
using Cytetec.Can;

namespace Cytetec.Monitor.Services;

/// <summary>Result of one vendor setup check; discovery waits until the vendor API can be used.</summary>
public sealed record VendorSetupSnapshot(VendorSetupProfile Profile, DriverSetup Driver, VendorApiSetup Api, DateTimeOffset CheckedAt)
{
    public bool BlocksDiscovery => Api.State != VendorApiState.Ready;
    /// <summary>True when a component is absent or of the wrong kind, rather than a check that failed.</summary>
    public bool NeedsInstallation => Api.State is VendorApiState.Missing or VendorApiState.NotDetected or VendorApiState.WrongArchitecture
        || Driver.State == DeviceDriverState.Missing;
    public string DriverText => Driver.State.ToString();
    public string ApiText => Api.State.ToString();
    public string Details => Driver.Details + Environment.NewLine + Api.Details;
}

/// <summary>
/// Checks the selected vendor's API through its factory and its device driver through the present
/// USB devices that carry the profile's vendor id (Windows only).
/// </summary>
public sealed class VendorSetupService : IVendorSetupService
{
    public Task<VendorSetupSnapshot> CheckAsync(ICanAdapterFactory factory, CancellationToken cancellationToken) => Task.Run(() =>
    {
        var profile = VendorSetupProfile.Find(factory.VendorId) ?? throw new ArgumentException("No setup profile for " + factory.VendorId + ".", nameof(factory));
        var api = factory is IVendorSetupProvider provider
            ? provider.CheckApiSetup()
            : new VendorApiSetup(VendorApiState.Unknown, factory.DisplayName + " reports no API check.");
        return new VendorSetupSnapshot(profile, CheckDriver(profile), api, DateTimeOffset.Now);
    }, cancellationToken);

    private static DriverSetup CheckDriver(VendorSetupProfile profile)
    {
        if (!OperatingSystem.IsWindows())
            return new(DeviceDriverState.Unknown, profile.DriverName + " can be checked on Windows only.");
        // 0x100 lists only present devices, as the Vector and ZLG parts query theirs.
        if (CmGetDeviceIdListSize(out var length, null, 0x100) != 0 || length < 2)
            return new(DeviceDriverState.Unknown, "Windows did not list its devices.");
        var buffer = new char[length];
        if (CmGetDeviceIdList(null, buffer, length, 0x100) != 0)
            return new(DeviceDriverState.Unknown, "Windows did not list its devices.");
        var states = new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Where(id => id.StartsWith(@"USB\" + profile.UsbVendor, StringComparison.OrdinalIgnoreCase))
            .Select(DeviceState).ToArray();
        if (states.Length == 0)
            return new(DeviceDriverState.Unknown, "No " + profile.Name + " USB device is connected.");
        if (states.Contains(DeviceDriverState.Ready))
            return new(DeviceDriverState.Ready, profile.DriverName + " is installed for the connected device.");
        if (states.Contains(DeviceDriverState.Missing))
            return new(DeviceDriverState.Missing, "The connected " + profile.Name + " device has no driver installed.");
        return new(DeviceDriverState.Error, "Windows reports a problem with the connected " + profile.Name + " device.");
    }

    private static DeviceDriverState DeviceState(string deviceId)
    {
        if (CmLocateDevNode(out var node, deviceId, 0) != 0 || CmGetDevNodeStatus(out var status, out var problem, node, 0) != 0)
            return DeviceDriverState.Unknown;
        // DN_HAS_PROBLEM (0x400) is clear on a working device; problems 1 (not configured) and 28
        // (failed install) mean no driver is installed.
        if ((status & 0x400) == 0) return DeviceDriverState.Ready;
        return problem is 1 or 28 ? DeviceDriverState.Missing : DeviceDriverState.Error;
    }

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern uint CmGetDeviceIdListSize(out uint length, string? filter, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_ListW", CharSet = CharSet.Unicode)]
    private static extern uint CmGetDeviceIdList(string? filter, [Out] char[] buffer, uint bufferLength, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern uint CmLocateDevNode(out uint node, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Status")]
    private static extern uint CmGetDevNodeStatus(out uint status, out uint problem, uint node, uint flags);
}

public interface IVendorSetupService
{
    /// <summary>
    /// Runs vendor setup checks with the given adapter factory; the token can cancel them.
    /// </summary>
    Task<VendorSetupSnapshot> CheckAsync(Cytetec.Can.ICanAdapterFactory factory, CancellationToken cancellationToken);
}
