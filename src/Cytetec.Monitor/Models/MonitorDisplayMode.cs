/*
 * Selects between the Aggregate and ChronoTrace display modes of the monitor.
 */
namespace Cytetec.Monitor.Models;

public enum MonitorDisplayMode
{
    Aggregate,
    ChronoTrace
}
