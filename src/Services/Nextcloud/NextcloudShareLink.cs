using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvvoDex.Services.Nextcloud;

/// <summary>
/// Публичная ссылка Nextcloud вида https://сервер/s/ТОКЕН.
/// Из неё строятся адреса публичного WebDAV и DAV ссылки и адрес папки для браузера.
/// </summary>
public sealed record NextcloudShareLink
{
    /// <summary>
    /// The token is 1 to 128 characters: Latin letters, digits, "_", ".", "+" and "-".
    /// </summary>
    private static readonly Regex TokenRegex = new("^[A-Za-z0-9_.+\\-]{1,128}$",
        RegexOptions.CultureInvariant);

    private NextcloudShareLink(Uri origin, string webRoot, string token)
    {
        Origin = origin;
        WebRoot = webRoot;
        Token = token;
    }

    /// <summary>Адрес сервера: схема, узел и порт.</summary>
    public Uri Origin { get; }

    /// <summary>Корень установки перед /s/: пустая строка или /путь.</summary>
    public string WebRoot { get; }

    /// <summary>Код ссылки.</summary>
    public string Token { get; }

    /// <summary>Имя одиночного файла из ссылки, если оно указано.</summary>
    public string? FileName { get; init; }

    /// <summary>Пароль ссылки, если он задан.</summary>
    public string? Password { get; init; }

    /// <summary>Разобрать ссылку; false и понятное сообщение, если ссылка непригодна.</summary>
    public static bool TryParse(string? url, out NextcloudShareLink? link, out string? error)
    {
        link = null;
        error = null;
        // Pasted links often come wrapped in quotes or angle brackets, so these are removed along
        // with surrounding spaces.
        var raw = (url ?? "").Trim().Trim('"', '«', '»', '<', '>').Trim();
        if (raw.Length == 0)
        {
            error = "Ссылка не указана. Вставьте ссылку вида https://сервер/s/КОД.";
            return false;
        }

        // Ссылку, вставленную без протокола, считаем https-ссылкой.
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "https://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            error = "Это не похоже на ссылку. Нужна ссылка вида https://сервер/s/КОД.";
            return false;
        }

        // По незащищённому соединению файлы можно подменить по дороге — http не принимается.
        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            error = "Ссылка начинается с http:// — такие не принимаются: файлы по незащищённому"
                    + " соединению можно подменить по дороге. Нужна ссылка https://…";
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            error = $"Неподдерживаемый адрес «{uri.Scheme}://». Нужна ссылка https://сервер/s/КОД.";
            return false;
        }

        // Segments are unescaped here. The web root is escaped again below and the token is
        // escaped when addresses are built.
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString).ToList();
        var index = -1;
        // The loop stops before the last segment, so an "s" must be followed by a token. "/s" at
        // the very end is not accepted, and the first usable "s" wins.
        for (var i = 0; i < segments.Count - 1; i++)
            if (segments[i] == "s") { index = i; break; }

        if (index < 0)
        {
            error = "В ссылке нет части «/s/КОД». Скопируйте публичную ссылку целиком"
                    + " (в Nextcloud: «Поделиться» → «Ссылка»), например"
                    + " https://сервер/s/AbCd123.";
            return false;
        }

        var token = segments[index + 1].Trim();
        if (!TokenRegex.IsMatch(token))
        {
            error = $"Код ссылки «{token}» содержит недопустимые символы."
                    + " Проверьте, что ссылка скопирована полностью.";
            return false;
        }

        // Адрес до /s/ — корень установки; завершающий index.php в него не входит.
        var webRootParts = segments.Take(index).ToList();
        if (webRootParts.Count > 0 &&
            webRootParts[^1].Equals("index.php", StringComparison.OrdinalIgnoreCase))
            webRootParts.RemoveAt(webRootParts.Count - 1);
        var webRoot = webRootParts.Count == 0
            ? ""
            : "/" + string.Join("/", webRootParts.Select(Uri.EscapeDataString));

        // После токена могут стоять /download/ПУТЬ — одиночный файл,
        // а также параметры path=/dir= (подпапка из веб-интерфейса) и files= (имя файла).
        var subPath = "/";
        string? fileName = null;
        var rest = segments.Skip(index + 2).ToList();
        if (rest.Count > 0 && rest[0].Equals("download", StringComparison.OrdinalIgnoreCase))
        {
            rest.RemoveAt(0);
            if (rest.Count > 0)
            {
                fileName = rest[^1];
                // For example, /s/T/download/a/b.txt gives the file name "b.txt" and the subpath
                // "/a". A bare /download/ leaves both unchanged.
                subPath = "/" + string.Join("/", rest.Take(rest.Count - 1));
            }
        }

        // A path= or dir= value replaces any subpath taken from /download/. If the key repeats,
        // the last one wins. The same holds for files= over the file name.
        foreach (var (key, value) in ParseQuery(uri.Query))
        {
            if ((key == "path" || key == "dir") && value.Length > 0)
            {
                subPath = value;
                continue;
            }

            // files= — имя файла; пути и списки имён в нём не принимаются
            if (key == "files" && value.Length > 0 && value.IndexOfAny(['[', ';', '"']) < 0 &&
                !value.Contains('/'))
                fileName = value;
        }

        // «..» вывел бы путь за пределы ссылки
        string normalized;
        // NormalizePath throws only on "..". That case becomes an error message instead of an
        // exception.
        try
        {
            normalized = NormalizePath(subPath);
        }
        catch (ArgumentException)
        {
            error = $"В ссылке путь «{subPath}» с «..» — такие ссылки не поддерживаются.";
            return false;
        }

        if (fileName != null && (fileName is "." or ".."))
            fileName = null;
        // The trailing slash keeps Origin an authority-only base for the relative addresses built
        // below.
        var origin = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        link = new NextcloudShareLink(origin, webRoot, token)
        {
            SubPath = normalized,
            FileName = fileName
        };
        return true;
    }

    /// <summary>Разобрать ссылку; при непригодной — исключение с понятным текстом.</summary>
    public static NextcloudShareLink Parse(string url)
    {
        if (TryParse(url, out var link, out var error))
            return link!;
        throw new FormatException(error ?? "Неверная ссылка Nextcloud.");
    }

    /// <summary>Публичная ссылка: https://сервер[/корень]/s/ТОКЕН.</summary>
    public string ShareUrl =>
        Origin.GetLeftPart(UriPartial.Authority) + WebRoot + "/s/" + Uri.EscapeDataString(Token);

    /// <summary>Узел сервера ссылки.</summary>
    public string Host => Origin.Host;

    /// <summary>Подпапка ссылки: то же, что параметр path=… в адресной строке браузера.</summary>
    private readonly string _subPath = "/";

    public string SubPath
    {
        get => _subPath;
        // Every assignment is normalized, so SubPath always starts with "/". A value with ".."
        // throws ArgumentException.
        init => _subPath = NormalizePath(value);
    }

    /// <summary>Адрес браузера на папку ссылки; folderPath — путь внутри ссылки, / или /sub/папка.</summary>
    public Uri BrowserFolderUrl(string folderPath = "/")
    {
        var sharePath = ToSharePath(folderPath);
        // The root folder gives the plain share address with no path= parameter.
        return sharePath == "/"
            ? new Uri(ShareUrl)
            : new Uri(ShareUrl + "?path=" + Uri.EscapeDataString(sharePath));
    }

    /// <summary>Корень файловой системы ссылки для DAV-запросов.</summary>
    public Uri DavFilesRoot => new(Origin,
        WebRoot + "/public.php/dav/files/" + Uri.EscapeDataString(Token) + "/");

    /// <summary>Корень публичного WebDAV ссылки.</summary>
    public Uri WebDavRoot => new(Origin, WebRoot + "/public.php/webdav/");

    /// <summary>
    /// Paths are relative to SubPath. For example, SubPath "/a" and path "b c" give root +
    /// "a/b%20c".
    /// </summary>
    public Uri DavFilesUrl(string path) => BuildUrl(DavFilesRoot, path, false);

    public Uri WebDavUrl(string path) => BuildUrl(WebDavRoot, path, false);

    public string ToSharePath(string path) => CombinePath(SubPath, path);

    /// <summary>
    /// An empty password is stored as null.
    /// </summary>
    public NextcloudShareLink WithPassword(string? password) =>
        this with { Password = string.IsNullOrEmpty(password) ? null : password };

    public override string ToString() => SubPath == "/" ? ShareUrl : $"{ShareUrl}?path={Uri.EscapeDataString(SubPath)}";

    internal Uri BuildUrl(Uri root, string path, bool trailingSlash)
    {
        var sharePath = EscapePath(ToSharePath(path));
        if (sharePath.Length == 0)
            return root;
        // The root path ends with "/" and sharePath has no leading "/", so the segments follow it
        // directly.
        return new Uri(root, root.AbsolutePath + sharePath + (trailingSlash ? "/" : ""));
    }

    /// <summary>Путь внутри ссылки: начинается с /, без «.» и «..», «\» приведены к «/».</summary>
    public static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";
        var parts = new List<string>();
        foreach (var segment in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;
            if (segment == "..")
                throw new ArgumentException(
                    $"Путь «{path}» содержит «..» — такие пути не поддерживаются.", nameof(path));
            parts.Add(segment);
        }

        // For example, "a\\.\\b" becomes "/a/b", and "", "/" or "./." become "/".
        return parts.Count == 0 ? "/" : "/" + string.Join("/", parts);
    }

    /// <summary>Полный путь ресурса: путь ссылки и путь внутри неё.</summary>
    public static string CombinePath(string? basePath, string? path)
    {
        var a = NormalizePath(basePath);
        var b = NormalizePath(path);
        // For example, "/a" with "/b" gives "/a/b". An empty side returns the other side
        // unchanged.
        if (b == "/")
            return a;
        if (a == "/")
            return b;
        return a + b;
    }

    /// <summary>Путь для URL: каждый сегмент процентно-кодируется, «/» между ними остаётся как «/».</summary>
    public static string EscapePath(string? path)
    {
        var normalized = NormalizePath(path);
        if (normalized == "/")
            return "";
        // For example, "/a b/c#" becomes "a%20b/c%23". The root gives "", so BuildUrl can return
        // the root untouched.
        return string.Join("/",
            normalized[1..].Split('/', StringSplitOptions.None).Select(Uri.EscapeDataString));
    }

    private static IEnumerable<(string Key, string Value)> ParseQuery(string? query)
    {
        if (string.IsNullOrEmpty(query))
            yield break;
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string key = eq < 0 ? pair : pair[..eq];
            string value = eq < 0 ? "" : pair[(eq + 1)..];
            // Keys are lower-cased, so "Path=" and "path=" match. Values are trimmed of spaces.
            yield return (Unescape(key).ToLowerInvariant(), Unescape(value).Trim());
        }
    }

    private static string Unescape(string s)
    {
        try
        {
            // "+" is read as a space, as in form-encoded queries. A literal plus has to arrive as
            // %2B.
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
        catch (UriFormatException)
        {
            return s; // строка не раскодируется — оставляем как есть
        }
    }
}
