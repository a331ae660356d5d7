using System;

namespace EvvoDex;

public static class AppVersion
{
    /// <summary>
    /// This must stay parseable by Version.Parse, which throws on a malformed string.
    /// </summary>
    public const string Current = "1.3.142";

    /// <summary>
    /// Текущая версия в виде <see cref="Version"/>.
    /// </summary>
    public static Version Parsed => Version.Parse(Current);
}
