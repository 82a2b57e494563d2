/*
 * Immutable row of mostly preformatted text fields, plus the raw DLC, per-byte cells, a count and
 * age in seconds.
 */
namespace Cytetec.Monitor.Models;

public sealed record FrameRow(
    string Time,
    string Direction,
    string Identifier,
    string Format,
    byte Dlc,
    string Payload,
    IReadOnlyList<ByteCell> Bytes,
    long Count,
    string Period,
    double AgeSeconds);
