/*
 * Wraps a device descriptor with display text; ToString returns the same text.
 */
using Cytetec.Can;

namespace Cytetec.Monitor.ViewModels;

public sealed record DeviceChoice(CanDeviceDescriptor Device)
{
    public string Display => Device.DisplayName + (Device.IsAvailable ? "" : " · Unavailable");
    public override string ToString() => Display;
}
