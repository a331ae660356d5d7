using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace EvvoDex.Services.Nextcloud;

/// <summary>
/// Итог проверки публичной ссылки Nextcloud: вид результата и сообщение. Если удалось получить, к ним добавляются
/// ETag и размер корня, рабочий адрес и HTTP-статус ответа.
/// </summary>
public sealed record ShareProbeResult(
    ShareProbeKind Kind,
    string Message,
    string? RootETag = null,
    NextcloudEndpoint? WorkingEndpoint = null,
    long? RootSize = null,
    int? HttpStatus = null)
{
    /// <summary>
    /// Only the kind decides success; the optional fields may be filled even when the kind is not
    /// Ok.
    /// </summary>
    public bool Ok => Kind == ShareProbeKind.Ok;
}

/// <summary>Загрузка файла: путь, размер итогового файла, ETag ответа и следы докачки.</summary>
public sealed record DownloadResult(string FilePath, long Size, string? ETag, bool Resumed, long ResumedFrom);

/// <summary>
/// Ошибка уровня публичной ссылки Nextcloud: вид сбоя и, если есть, HTTP-статус ответа.
/// </summary>
public sealed class NextcloudShareException : Exception
{
    public NextcloudShareException(ShareProbeKind kind, string message, int? httpStatus = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        HttpStatus = httpStatus;
    }

    public ShareProbeKind Kind { get; }

    public int? HttpStatus { get; }

    /// <summary>Можно ли повторить: сетевой сбой, тайм-аут или ошибка сервера (5xx или без статуса).</summary>
    public bool IsTransient => Kind is ShareProbeKind.Network or ShareProbeKind.Timeout
        || (Kind == ShareProbeKind.ServerError && (HttpStatus is null or >= 500));
}
