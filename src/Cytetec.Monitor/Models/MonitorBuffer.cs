/*
 * Keeps two bounded, lock-guarded views of received CAN frames for display. Add records each frame
 * twice: once as the newest entry per key (identifier, extended flag, remote flag, direction),
 * tracking count, period and changed-byte mask, and once in a ring of arrival order that drops its
 * oldest item when full. Snapshot copies one view under the lock, then filters, sorts and formats
 * rows outside it. The same capacity caps distinct identifiers, per-key entries and trace length,
 * and Clear resets all counters.
 */
using Cytetec.Can;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Cytetec.Monitor.Models;

public sealed class MonitorBuffer(int capacity = 2048)
{
    private readonly object _gate = new();
    /// <summary>
    /// Latest frame per key; at capacity, the least recently seen key is evicted.
    /// </summary>
    private readonly Dictionary<FrameKey, Entry> _latest = [];
    private readonly Queue<TraceEntry> _trace = [];
    /// <summary>
    /// Distinct identifier/extended pairs, counted only up to capacity.
    /// </summary>
    private readonly HashSet<(uint Id, bool Extended)> _ids = [];

    private long _viewEvictions, _sequenceCounter, _lastReceivedTick;
    private bool _idLimitReached;

    /// <summary>
    /// Stores the frame's payload as a copied array, so later row formatting reads that copy.
    /// </summary>
    public void Add(CanFrame frame)
    {
        if (capacity < 1) throw new InvalidOperationException("Capacity must be positive.");
        var now = Stopwatch.GetTimestamp();
        var key = new FrameKey(frame.Id, frame.IsExtendedId, frame.IsRemoteFrame, frame.Direction);
        var bytes = frame.Data.ToArray();

        lock (_gate)
        {
            // Once capacity pairs are known, any unseen pair only raises the limit flag.
            if (_ids.Count < capacity) _ids.Add((frame.Id, frame.IsExtendedId));
            else if (!_ids.Contains((frame.Id, frame.IsExtendedId))) _idLimitReached = true;

            _latest.TryGetValue(key, out var previous);
            if (previous is null && _latest.Count >= capacity)
            {
                // Linear scan for the entry with the oldest arrival time.
                _latest.Remove(_latest.MinBy(pair => pair.Value.LastSeen).Key);
                _viewEvictions++;
            }

            // Bit i is set when payload byte i differs from the previous frame of this key,
            // compared over the shorter of the two lengths.
            byte changed = 0;
            if (previous is not null && !frame.IsRemoteFrame && previous.LastBytes.Length > 0)
                for (var i = Math.Min(bytes.Length, previous.LastBytes.Length); i-- > 0;)
                    if (bytes[i] != previous.LastBytes[i]) changed |= (byte)(1 << i);
            // Milliseconds between this key's frame timestamps, clamped at zero; e.g. a
            // 1,000,000-tick gap at 10,000,000 ticks/s gives 100.0.
            double? period = previous is null ? null : Math.Max(0, (frame.TimestampTicks - previous.Frame.TimestampTicks) * 1000.0 / Stopwatch.Frequency);
            var lastChanged = changed != 0 ? now : previous?.LastChangedTick ?? 0;
            // With no change now, a mask from a change under one second ago is kept, so highlights
            // persist briefly; otherwise it clears.
            var effective = changed != 0 ? changed : now - (previous?.LastChangedTick ?? 0) < Stopwatch.Frequency ? previous?.ChangedMask ?? (byte)0 : (byte)0;
            _latest[key] = new(frame with { Data = bytes }, (previous?.Count ?? 0) + 1, now, period, bytes, effective, lastChanged);
            var sequence = ++_sequenceCounter;
            // Gap to the previous frame of any key; null for the first frame after construction or
            // Clear.
            double? traceDelta = _lastReceivedTick == 0 ? null : Math.Max(0, (frame.TimestampTicks - _lastReceivedTick) * 1000.0 / Stopwatch.Frequency);
            _lastReceivedTick = frame.TimestampTicks;
            // Trace acts as a ring: the oldest frame is dropped before the newest is added.
            if (_trace.Count >= capacity) _trace.Dequeue();
            _trace.Enqueue(new(frame with { Data = bytes }, sequence, now, traceDelta, effective));
        }
    }

    /// <summary>
    /// The filter is trimmed, loses a "0x" prefix and matches case-insensitively inside the padded
    /// hex identifier, so an empty filter keeps every frame.
    /// </summary>
    public BufferSnapshot Snapshot(string filter = "", bool extendedOnly = false, MonitorDisplayMode mode = MonitorDisplayMode.Aggregate)
    {
        var term = filter.Trim();
        if (term.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) term = term[2..];
        var now = Stopwatch.GetTimestamp();
        if (mode == MonitorDisplayMode.ChronoTrace)
        {
            TraceEntry[] entries;
            int unique;
            bool limit;
            long evictions;
            lock (_gate) { entries = [.. _trace]; unique = _ids.Count; limit = _idLimitReached; evictions = _viewEvictions; }
            // Newest first; the count column holds the global sequence and the period column the
            // gap to the previous frame.
            return new([.. entries.Reverse().Where(t => (!extendedOnly || t.Frame.IsExtendedId) && t.Frame.Id.ToString(t.Frame.IsExtendedId ? "X8" : "X3", CultureInfo.InvariantCulture).Contains(term, StringComparison.OrdinalIgnoreCase)).Select(t =>
            {
                // Highlighting is allowed only while this trace item is under half a second old.
                var cells = FormatByteCells(t.Frame, t.ChangedMask, now - t.LastSeen < Stopwatch.Frequency / 2);
                var text = t.Frame.IsRemoteFrame ? "Remote request" : BitConverter.ToString(t.Frame.Data.ToArray()).Replace('-', ' ');
                return new FrameRow((t.Frame.TimestampTicks / (double)Stopwatch.Frequency).ToString("F3", CultureInfo.InvariantCulture), t.Frame.Direction.ToString().ToUpperInvariant(), FormatIdentifier(t.Frame), (t.Frame.IsExtendedId ? "EXT" : "STD") + (t.Frame.IsRemoteFrame ? " / RTR" : ""), t.Frame.Dlc, text, cells, t.Sequence, t.DeltaMs?.ToString("F1", CultureInfo.InvariantCulture) ?? "—", (now - t.LastSeen) / (double)Stopwatch.Frequency);
            })], unique, limit, evictions);
        }
        Entry[] snap;
        int uid;
        bool limitReached;
        long evicted;
        // Copy under the lock so sorting and formatting run without holding it.
        lock (_gate) { snap = [.. _latest.Values]; uid = _ids.Count; limitReached = _idLimitReached; evicted = _viewEvictions; }
        var rows = snap
            .Where(e => (!extendedOnly || e.Frame.IsExtendedId) && e.Frame.Id.ToString(e.Frame.IsExtendedId ? "X8" : "X3", CultureInfo.InvariantCulture).Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Frame.Id).ThenBy(e => e.Frame.IsExtendedId).ThenBy(e => e.Frame.Direction)
            .Select(e =>
            {
                // Bytes are highlighted for half a second after the key's last payload change.
                var highlight = now - e.LastChangedTick < Stopwatch.Frequency / 2;
                var cells = FormatByteCells(e.Frame, highlight ? e.ChangedMask : (byte)0, true);
                var text = e.Frame.IsRemoteFrame ? "Remote request" : BitConverter.ToString(e.Frame.Data.ToArray()).Replace('-', ' ');
                return new FrameRow((e.Frame.TimestampTicks / (double)Stopwatch.Frequency).ToString("F3", CultureInfo.InvariantCulture), e.Frame.Direction.ToString().ToUpperInvariant(), FormatIdentifier(e.Frame), (e.Frame.IsExtendedId ? "EXT" : "STD") + (e.Frame.IsRemoteFrame ? " / RTR" : ""), e.Frame.Dlc, text, cells, e.Count, e.PeriodMs?.ToString("F1", CultureInfo.InvariantCulture) ?? "—", (now - e.LastSeen) / (double)Stopwatch.Frequency);
            }).ToArray();
        return new(rows, uid, limitReached, evicted);
    }

    /// <summary>
    /// Remote frames carry no payload, so they get no cells.
    /// </summary>
    private static ByteCell[] FormatByteCells(CanFrame frame, byte changedMask, bool allowHighlight)
    {
        if (frame.IsRemoteFrame) return [];

        var bytes = frame.Data.ToArray();
        var cells = new ByteCell[bytes.Length];
        for (var i = 0; i < bytes.Length; i++)
        {
            var highlight = allowHighlight && (changedMask & (1 << i)) != 0;
            cells[i] = new(bytes[i].ToString("X2", CultureInfo.InvariantCulture), highlight);
        }
        return cells;
    }

    /// <summary>
    /// Pads standard IDs to 3 and extended IDs to 8 hex digits, e.g. 0x123 gives "0x123".
    /// </summary>
    private static string FormatIdentifier(CanFrame frame) => "0x" + frame.Id.ToString(frame.IsExtendedId ? "X8" : "X3", CultureInfo.InvariantCulture);

    public void Clear()
    {
        lock (_gate)
        {
            _latest.Clear(); _trace.Clear(); _ids.Clear();
            _viewEvictions = _sequenceCounter = _lastReceivedTick = 0;
            _idLimitReached = false;
        }
    }

    /// <summary>
    /// LastSeen and LastChangedTick are local Stopwatch readings at arrival, not the frame's own
    /// timestamp.
    /// </summary>
    private sealed record Entry(CanFrame Frame, long Count, long LastSeen, double? PeriodMs, byte[] LastBytes, byte ChangedMask, long LastChangedTick);
    private sealed record TraceEntry(CanFrame Frame, long Sequence, long LastSeen, double? DeltaMs, byte ChangedMask);
}
