/*
 * An immutable log entry whose level, text and time are fixed in the constructor, with null text
 * stored as empty. TimeText formats 24-hour HH:mm:ss, and Marker picks a symbol per level, with
 * Info taking the default branch.
 */
using System;

namespace EvvoDex.Models;

public sealed class LogEvent
{
    public LogEvent(LogLevel level, string text, DateTime time)
    {
        Level = level;
        Text  = text ?? "";
        Time  = time;
    }

    public LogLevel Level { get; }
    public string   Text  { get; }
    public DateTime Time  { get; }

    public string TimeText  => Time.ToString("HH:mm:ss");
    public string Marker    => Level switch
    {
        LogLevel.Success => "▪",
        LogLevel.Warning => "▲",
        LogLevel.Error   => "✖",
        _                => "▫"
    };
}
