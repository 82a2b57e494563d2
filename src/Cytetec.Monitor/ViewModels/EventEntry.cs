/*
 * Holds one event: its time as preformatted text and a message.
 */
namespace Cytetec.Monitor.ViewModels;

public sealed record EventEntry(string Time, string Message);
