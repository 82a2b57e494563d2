namespace Cytetec.Monitor.Models;

/// <summary>
/// A point-in-time copy of a completed trace. It intentionally contains no
/// capture handle, so opening history can never mutate the live UI.
/// </summary>
public sealed record MonitorSessionSnapshot(
    Guid Id,
    DateTimeOffset ClosedAtUtc,
    string Source,
    string Configuration,
    string Received,
    string UniqueIds,
    string Overflows,
    string Duration,
    string Outcome,
    IReadOnlyList<FrameRow> TraceRows,
    IReadOnlyList<FrameRow> AggregateRows,
    IReadOnlyList<double> Rates,
    IReadOnlyList<HistoricalSignal> Signals)
{
    /// <summary>
    /// Label shows ClosedAtUtc in its own offset and tags it UTC, so the text only holds when the
    /// value really carries a zero offset.
    /// </summary>
    public string Label => $"{ClosedAtUtc:yyyy-MM-dd HH:mm:ss} UTC · {Source} · {Received} frames";
    /// <summary>
    /// ToString returns Label so lists and combo boxes bound without a template show the same text.
    /// </summary>
    public override string ToString() => Label;
    public string Summary => $"{Configuration}\nRX {Received} · IDs {UniqueIds} · Overflows {Overflows} · Session {Duration}\n{Outcome}";
}
