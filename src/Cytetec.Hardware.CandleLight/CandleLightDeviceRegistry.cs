/*
 * Keeps the device list from the latest enumeration, shared across threads under one lock. Update
 * replaces the whole list, and Get finds a device by path, ignoring case.
 */
namespace Cytetec.Hardware.CandleLight;

internal static class CandleLightDeviceRegistry
{
    private static readonly object Gate = new();
    private static IReadOnlyList<CandleLightDeviceInfo> _devices = [];

    internal static void Update(IReadOnlyList<CandleLightDeviceInfo> devices)
    {
        lock (Gate)
        {
            // ToArray copies the list, so later changes to the caller's list do not alter the
            // stored devices.
            _devices = devices.ToArray();
        }
    }

    internal static CandleLightDeviceInfo? Get(string devicePath)
    {
        lock (Gate)
        {
            return _devices.FirstOrDefault(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
        }
    }
}
