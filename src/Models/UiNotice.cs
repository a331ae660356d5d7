/*
 * An immutable notice with a NoticeLevel and text, plus an optional link whose text and URL both
 * default to null when omitted.
 */
namespace EvvoDex.Models;

public enum NoticeLevel
{
    Info,
    Warning,
    Error
}

public sealed class UiNotice
{
    public NoticeLevel Level { get; }
    public string Text { get; }

    public string? LinkText { get; }
    public string? LinkUrl  { get; }

    public UiNotice(NoticeLevel level, string text, string? linkText = null, string? linkUrl = null)
    {
        Level   = level;
        Text    = text;
        LinkText = linkText;
        LinkUrl  = linkUrl;
    }
}
