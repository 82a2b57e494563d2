/*
 * Driver status for a device: Ready, Missing, Unknown or Error.
 */
namespace Cytetec.Monitor.Services;

public enum DeviceDriverState
{
    Ready,
    Missing,
    Unknown,
    Error
}
