/*
 * Extends a 32-bit microsecond counter to 64 bits by counting wraparounds.
 */
namespace Cytetec.Hardware.CandleLight;

internal sealed class HardwareTimestampTracker
{
    private uint _lastRaw;
    private ulong _epoch;
    private bool _initialized;
    public ulong? Track(ulong? rawUs) => rawUs.HasValue ? Track((uint)rawUs.Value) : null;
    public ulong Track(uint rawUs)
    {
        if (!_initialized) { _lastRaw = rawUs; _epoch = 0; _initialized = true; return rawUs; }
        // A drop larger than half the range counts as a wrap, for example 0xFFFFFF00 then 0x100
        // returns 0x1_0000_0100.
        if (rawUs < _lastRaw && _lastRaw - rawUs > 0x80000000U) _epoch += 1UL << 32;
        _lastRaw = rawUs;
        return _epoch | rawUs;
    }
    public void Reset() { _initialized = false; _lastRaw = 0; _epoch = 0; }
}
