/*
 * Tray severities with the same four names as LogLevel; Info is the default.
 */
namespace EvvoDex.Services;

public enum TrayLevel
{
    Info,
    Success,
    Warning,
    Error
}
