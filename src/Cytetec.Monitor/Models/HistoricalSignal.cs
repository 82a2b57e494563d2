/*
 * Immutable row of one decoded signal: name, message, value, unit and quality text.
 */
namespace Cytetec.Monitor.Models;

public sealed record HistoricalSignal(
    string Name,
    string Message,
    string Value,
    string Unit,
    string Quality);
