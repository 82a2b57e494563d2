/*
 * Immutable record bundling frame rows with counts of unique IDs and view evictions, and whether
 * an ID limit was reached.
 */
namespace Cytetec.Monitor.Models;

public sealed record BufferSnapshot(
    IReadOnlyList<FrameRow> Rows,
    int UniqueIds,
    bool IdLimitReached,
    long ViewEvictions);
