namespace Cytetec.Hardware.CandleLight;

/// <summary>One gs_usb interface found by enumeration: the path CandleLightNative.Open opens, the
/// USB instance ID it belongs to and its friendly name.</summary>
internal sealed record CandleLightDeviceInfo(string DevicePath, string InstanceId, string Name);
