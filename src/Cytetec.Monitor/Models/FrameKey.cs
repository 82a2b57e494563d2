/*
 * Record struct with value equality: keys sharing an Id but differing in Extended, Remote or
 * Direction compare unequal.
 */
using Cytetec.Can;

namespace Cytetec.Monitor.Models;

public readonly record struct FrameKey(
    uint Id,
    bool Extended,
    bool Remote,
    CanDirection Direction);
