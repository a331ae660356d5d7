/*
 * Log severities; LogEvent.Marker maps each one to a display symbol.
 */
namespace EvvoDex.Models;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}
