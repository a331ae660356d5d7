/*
 * Talks to the KKM task service over HTTP. GetNextTaskAsync polls for a task id, TakeTaskAsync
 * fetches that task's parameters and ParseTask turns them into a KkmTask, and CompleteTaskAsync
 * posts the result as a hand-built multipart body. Before that post, FitOutput squeezes the output
 * part into 95 UTF-8 bytes. All calls share one HttpClient that has no overall timeout; each
 * request instead links the caller's token with its own limit, 20 seconds for polling and fetching
 * and at least 5 minutes for completion. Polling reports every outcome as a KkmNextTaskResult
 * status, while the other two calls throw KkmApiException; cancellation through the caller's token
 * is rethrown rather than reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// HTTP-клиент к сервису ККМ. Реализует три вызова: получить следующую задачу;
/// получить её параметры; отправить выполненную задачу (результат → output,
/// прикреплённый файл → upload).
/// 
/// Адрес сервиса берётся из (первое, что есть):
///   1. переменной окружения DORVILOR_KKM_API_URL;
///   2. настройки среды: боевая или тестовая.
/// </summary>
public sealed class KkmApiClient : IDisposable
{
    /// <summary>
    /// Fallback base addresses used by ResolveBaseUri. Both end in a slash, so relative request
    /// paths resolve beneath them.
    /// </summary>
    public const string ProdUrl = "https://kkm.service.example/";
    public const string TestUrl = "https://kkm-testing.service.example/";
    /// <summary>
    /// ResolveBaseUri reads this variable again on every call; the value is not cached.
    /// </summary>
    public const string UrlEnvVar = "DORVILOR_KKM_API_URL";

    /// <summary>Поле output выполненной задачи — не длиннее 95 байт в UTF-8.
    /// Длинное сообщение об ошибке обрезается здесь.</summary>
    public const int MaxOutputBytes = 95;

    /// <summary>
    /// Upper limit on how many characters of a response body Shorten quotes in error messages.
    /// </summary>
    private const int MaxErrorBodyChars = 300;
    /// <summary>
    /// Per-request limit for polling and for fetching task parameters; the shared client itself has
    /// no timeout.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Minimum timeout for sending a completed task; CompleteTimeoutFor adds to it according to
    /// body size.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Сериализация вывода задачи без лишнего экранирования (&lt;, &gt;, кириллица),
    /// чтобы не тратить байты ограниченного поля.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Created once per instance and reused for every call until Dispose.
    /// </summary>
    private readonly HttpClient _http;
    public Uri BaseUri { get; }

    public KkmApiClient(Uri baseUri)
    {
        BaseUri = baseUri;
        // The five-minute connection lifetime makes pooled connections reopen periodically, so a
        // changed DNS record for the host is picked up. Decompression is off, so bodies are read
        // exactly as sent.
        _http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = System.Net.DecompressionMethods.None,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan, // тайм-аут — на каждый запрос отдельно
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvvoDex/1.3.142");
    }

    /// <summary>
    /// Адрес сервиса. <paramref name="environment"/> — значение из настройки
    /// (test → тестовый, иначе боевой). Переменная окружения перекрывает всё.
    /// </summary>
    public static Uri ResolveBaseUri(string? environment, Action<string>? log = null)
    {
        // Surrounding whitespace is trimmed; an unset or blank value falls through to the
        // environment setting.
        var fromEnv = Environment.GetEnvironmentVariable(UrlEnvVar)?.Trim();
        if (!string.IsNullOrEmpty(fromEnv))
        {
            // The trailing slash matters because new Uri(base, relative) otherwise replaces the
            // last path segment: a base ending in /kkm would send api/tasks/next to the host root
            // instead of under /kkm. Only absolute http or https addresses are accepted.
            if (Uri.TryCreate(fromEnv.EndsWith('/') ? fromEnv : fromEnv + "/", UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                return uri;
            // An invalid value is reported through the optional log callback, not thrown, and the
            // fallback address is used.
            log?.Invoke($"Сервис ККМ: {UrlEnvVar} задана неверно («{fromEnv}») — использую адрес из настроек.");
        }
        return new Uri(IsTestEnvironment(environment) ? TestUrl : ProdUrl);
    }

    /// <summary>
    /// Null, blank or any value other than test (ignoring letter case and surrounding spaces) means
    /// production.
    /// </summary>
    public static bool IsTestEnvironment(string? environment) =>
        string.Equals(environment?.Trim(), "test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GET api/tasks/next. 200 — назначена задача (taskId из тела ответа),
    /// 204 или пустое тело — задачи нет.
    /// </summary>
    public async Task<KkmNextTaskResult> GetNextTaskAsync(KkmApiCredentials creds, CancellationToken ct)
    {
        try
        {
            using var req = NewRequest(HttpMethod.Get, "api/tasks/next", creds);
            // Combines the caller's token with the 20-second poll limit; either one cancels the
            // request.
            using var cts = LinkedTimeout(ct, PollTimeout);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // These four statuses are decided before the body is read. Only 401 also captures its
            // body, shortened, for display.
            switch (resp.StatusCode)
            {
                case System.Net.HttpStatusCode.NoContent:
                    return new KkmNextTaskResult(KkmNextTaskStatus.NoTask, HttpCode: code);
                case System.Net.HttpStatusCode.Unauthorized:
                    return new KkmNextTaskResult(KkmNextTaskStatus.Unauthorized, HttpCode: code,
                        Error: await ReadErrorBodyAsync(resp, cts.Token).ConfigureAwait(false));
                case System.Net.HttpStatusCode.Forbidden:
                    return new KkmNextTaskResult(KkmNextTaskStatus.NotBound, HttpCode: code);
                case System.Net.HttpStatusCode.Gone:
                    return new KkmNextTaskResult(KkmNextTaskStatus.Disabled, HttpCode: code);
            }
            // Every other status reads the body, including 2xx codes other than 200. Anything but
            // 200 becomes an Error carrying the code and up to 300 body characters.
            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                return new KkmNextTaskResult(KkmNextTaskStatus.Error, HttpCode: code,
                    Error: $"HTTP {code}: {Shorten(body)}");
            // A 200 with an empty or whitespace-only body is treated like 204.
            if (string.IsNullOrWhiteSpace(body))
                return new KkmNextTaskResult(KkmNextTaskStatus.NoTask, HttpCode: code);
            // A 200 body without a usable taskId, or one that does not parse, is an Error rather
            // than NoTask.
            var id = TryReadTaskId(body);
            return id != null
                ? new KkmNextTaskResult(KkmNextTaskStatus.HasTask, TaskId: id, HttpCode: code)
                : new KkmNextTaskResult(KkmNextTaskStatus.Error, HttpCode: code,
                    Error: "в ответе нет taskId: " + Shorten(body));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation by the caller escapes here. A timeout from the linked source
            // leaves ct unset and falls to the next handler.
            throw;
        }
        catch (Exception ex)
        {
            // Network failures and timeouts become Error with no HTTP code.
            return new KkmNextTaskResult(KkmNextTaskStatus.Error, Error: DescribeNetworkError(ex));
        }
    }

    /// <summary>POST api/tasks/do/«taskId» — параметры назначенной задачи (type + args).</summary>
    public async Task<KkmTask> TakeTaskAsync(KkmApiCredentials creds, string taskId, CancellationToken ct)
    {
        // The id is percent-escaped so characters such as / or ? stay inside one path segment.
        using var req = NewRequest(HttpMethod.Post, "api/tasks/do/" + Uri.EscapeDataString(taskId), creds);
        // Throws KkmApiException on a network failure, timeout or non-success status; the body is
        // returned only on success.
        var body = await SendExpectSuccessAsync(req, PollTimeout, "получение задачи", ct).ConfigureAwait(false);
        return ParseTask(taskId, body);
    }

    /// <summary>
    /// POST api/tasks/complete/«taskId» — результат одним multipart: обязательная
    /// часть output, необязательная файловая часть upload.
    /// </summary>
    public async Task CompleteTaskAsync(KkmApiCredentials creds, string taskId, string outputJson,
        byte[]? uploadFile, string? uploadFileName, CancellationToken ct)
    {
        using var req = NewRequest(HttpMethod.Post, "api/tasks/complete/" + Uri.EscapeDataString(taskId), creds);

        // The boundary is a fixed prefix plus 16 hex characters of a fresh GUID, which makes a
        // clash with the JSON or file bytes unlikely.
        var boundary = "------------------------EvvoDex" + Guid.NewGuid().ToString("N")[..16];
        // Without a byte-order mark, the diagnostic file written below starts directly with its
        // text.
        var utf8 = new UTF8Encoding(false);
        using var body = new MemoryStream();
        // Appends a string's UTF-8 bytes to the buffer; file bytes are written raw instead.
        void Write(string s)
        {
            var b = utf8.GetBytes(s);
            body.Write(b, 0, b.Length);
        }

        // Shrunk before both the request and the diagnostic text are built, so both show the value
        // actually sent.
        outputJson = FitOutput(outputJson, MaxOutputBytes);

        Write("--" + boundary + "\r\n");
        Write("Content-Disposition: form-data; name=\"output\"\r\n");
        Write("Content-Type: application/json\r\n\r\n");
        Write(outputJson);
        Write("\r\n");

        // An upload part is written whenever an array is given, even an empty one.
        if (uploadFile != null)
        {
            // Double quotes are removed because the name sits inside a quoted filename parameter;
            // a blank name becomes checks.json.
            var fileName = string.IsNullOrWhiteSpace(uploadFileName) ? "checks.json" : uploadFileName.Replace("\"", "");
            Write("--" + boundary + "\r\n");
            Write("Content-Disposition: form-data; name=\"upload\"; filename=\"" + fileName + "\"\r\n");
            Write("Content-Type: application/json\r\n\r\n");
            body.Write(uploadFile, 0, uploadFile.Length);
            Write("\r\n");
        }
        // The closing delimiter ends with -- to terminate the multipart body.
        Write("--" + boundary + "--\r\n");

        // Диагностика: описание уходящего POST в каталоге приложения. Пишется до
        // отправки, ошибки записи игнорируются.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppIdentity.DataFolder, "kkm-last");
            Directory.CreateDirectory(dir);
            var txt = $"POST {BaseUri}api/tasks/complete/{taskId}\r\n"
                + $"Content-Type: multipart/form-data; boundary={boundary}\r\n"
                + $"Content-Length: {body.Length}\r\n\r\n"
                + $"output: {outputJson}\r\n"
                + (uploadFile == null ? "upload: нет\r\n" : $"upload: {uploadFileName ?? "checks.json"}, {uploadFile.Length} байт\r\n");
            // Invalid file-name characters are dropped from the task id, and each call for the
            // same id overwrites the earlier file.
            File.WriteAllText(Path.Combine(dir, "complete_" + string.Concat(taskId.Split(Path.GetInvalidFileNameChars())) + ".txt"), txt, utf8);
        }
        catch { }

        // The header is added without validation so the boundary parameter is passed exactly as it
        // is written into the body.
        var content = new ByteArrayContent(body.ToArray());
        content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
        req.Content = content;
        req.Headers.AcceptEncoding.Clear();
        // The timeout grows with body size; failures throw KkmApiException, as in TakeTaskAsync.
        await SendExpectSuccessAsync(req, CompleteTimeoutFor(body.Length), "завершение задачи", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Тайм-аут отправки результата: 5 минут плюс минута на каждые полные 2 МБ тела.
    /// </summary>
    internal static TimeSpan CompleteTimeoutFor(long bodyBytes)
    {
        // Example: a 5 MB body (5,242,880 bytes) divided by 2,097,152 gives 2 under integer
        // division, so the timeout is 7 minutes. A negative size counts as 0.
        var perMb = TimeSpan.FromMinutes(Math.Max(0, bodyBytes) / (2L * 1024 * 1024)); // минута за каждые полные 2 МБ
        var t = UploadTimeout + perMb;
        // The result is never below the 5-minute base.
        return t < UploadTimeout ? UploadTimeout : t;
    }

    /// <summary>
    /// Вписывает вывод задачи в <paramref name="maxBytes"/> байт UTF-8. Остаётся
    /// state (success/error); для error — reason, обрезанный двоичным поиском по
    /// длине с многоточием; затем checksCount и type, если помещаются.
    /// Неразборчивый вход даёт {"state":"error"}.
    /// </summary>
    internal static string FitOutput(string json, int maxBytes)
    {
        // Byte size of an object as it would be sent, using the same relaxed escaping as the
        // returned string.
        static int Bytes(JsonObject o) => Encoding.UTF8.GetByteCount(o.ToJsonString(CompactJson));
        JsonObject? full;
        // Non-JSON text, a JSON value that is not an object, or the literal null all leave full
        // null.
        try { full = JsonNode.Parse(json) as JsonObject; } catch (JsonException) { full = null; }
        if (full == null)
            return "{\"state\":\"error\"}";
        // Only the exact string success is kept; any other or missing state becomes error.
        var state = full["state"]?.ToString() == "success" ? "success" : "error";
        var result = new JsonObject { ["state"] = state };
        if (state == "error")
        {
            var reason = full["reason"]?.ToString();
            if (!string.IsNullOrEmpty(reason))
            {
                // Binary search for the longest reason prefix that still fits: lo holds the
                // longest length known to fit, and hi starts at the full length.
                int lo = 0, hi = reason.Length;
                while (lo < hi)
                {
                    // Rounding mid up keeps the loop moving when hi is lo + 1. Example with
                    // maxBytes 95: {"state":"error","reason":""} takes 29 bytes and the ellipsis
                    // 3, so a long plain ASCII reason keeps 63 characters and a Cyrillic one, at 2
                    // bytes a letter, keeps 31.
                    int mid = (lo + hi + 1) / 2;
                    // A shortened candidate drops trailing spaces before the ellipsis; the full
                    // length is tried without one.
                    var cand = mid < reason.Length ? reason[..mid].TrimEnd() + "…" : reason;
                    if (Bytes(new JsonObject { ["state"] = state, ["reason"] = cand }) <= maxBytes)
                        lo = mid;
                    else
                        hi = mid - 1;
                }
                // If even one character plus the ellipsis does not fit, the reason is left out
                // altogether.
                if (lo > 0)
                    result["reason"] = lo < reason.Length ? reason[..lo].TrimEnd() + "…" : reason;
            }
        }
        // Added after reason and in this order, each kept only if the whole object still fits.
        // Reason therefore takes priority over checksCount, and checksCount over type.
        foreach (var key in new[] { "checksCount", "type" })
        {
            if (full[key] == null)
                continue;
            // DeepClone is needed because a node already attached to full cannot be added to a
            // second object.
            result[key] = full[key]!.DeepClone();
            if (Bytes(result) > maxBytes)
                result.Remove(key);
        }
        return result.ToJsonString(CompactJson);
    }

    /// <summary>
    /// Пересериализует JSON со стандартным экранированием (не-ASCII — как \uXXXX).
    /// Неразборчивый вход возвращается как есть.
    /// </summary>
    internal static string ToAsciiJson(string json)
    {
        // The literal null parses to a null node and is returned unchanged. The default encoder
        // also escapes HTML-sensitive characters such as < and >.
        try
        {
            var node = JsonNode.Parse(json);
            return node == null ? json : node.ToJsonString(
                new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default });
        }
        catch (JsonException)
        {
            return json;
        }
    }

    /// <summary>taskId из тела 200-го ответа: поле taskId JSON-объекта (строка или
    /// число); иначе null.</summary>
    internal static string? TryReadTaskId(string body)
    {
        try
        {
            // A root other than an object, or no taskId property, yields null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("taskId", out var idEl))
            {
                // A number is returned as its raw text, so 42 gives "42" and 1e3 stays "1e3"; a
                // string is trimmed, and a blank one gives null.
                return idEl.ValueKind switch
                {
                    JsonValueKind.String => string.IsNullOrWhiteSpace(idEl.GetString()) ? null : idEl.GetString()!.Trim(),
                    JsonValueKind.Number => idEl.GetRawText(),
                    _ => null,
                };
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Разбор ответа api/tasks/do: принимает {type, args}, обёртку {input}
    /// и строку JSON внутри input; args берётся как есть. Неразборчивый вход даёт
    /// задачу без типа и аргументов.</summary>
    internal static KkmTask ParseTask(string taskId, string body)
    {
        // rawInput starts as the whole body and is replaced as parsing gets further. A failure
        // therefore keeps the last text reached, for example the inner string of input when that
        // string is not valid JSON.
        var rawInput = body;
        JsonElement args;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // An object with an input property is unwrapped; any other root is used as it is.
            var input = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("input", out var inEl)
                ? inEl
                : root;
            // A string input holds JSON as text and is parsed a second time.
            if (input.ValueKind == JsonValueKind.String)
            {
                rawInput = input.GetString() ?? "";
                using var inner = JsonDocument.Parse(rawInput);
                // Clone keeps the element usable after its JsonDocument is disposed at the end of
                // this block.
                args = inner.RootElement.Clone();
            }
            else
            {
                rawInput = input.GetRawText();
                args = input.Clone();
            }
        }
        catch (JsonException)
        {
            return new KkmTask { Id = taskId, RawInput = rawInput };
        }

        // Arrays, strings and other non-object values give a task with an empty Type and default
        // Args.
        if (args.ValueKind != JsonValueKind.Object)
            return new KkmTask { Id = taskId, RawInput = rawInput };

        // Type is taken only from a string property, trimmed; otherwise it is empty.
        var t = args.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
            ? (typeEl.GetString() ?? "").Trim()
            : "";
        // Args keeps whatever JSON kind the args property has, and is the undefined default
        // element when that property is absent.
        return new KkmTask
        {
            Id = taskId,
            Type = t,
            Args = args.TryGetProperty("args", out var argsEl) ? argsEl.Clone() : default,
            RawInput = rawInput,
        };
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string relative, KkmApiCredentials creds)
    {
        // The relative path resolves under BaseUri, which needs a trailing slash to keep its own
        // path.
        var req = new HttpRequestMessage(method, new Uri(BaseUri, relative));
        // Added without validation so the credential value passes through in whatever format it
        // has.
        req.Headers.TryAddWithoutValidation("authorization", creds.HeaderValue);
        req.Headers.Accept.ParseAdd("application/json");
        return req;
    }

    /// <summary>Общий путь для вызовов, от которых нужен успешный код: иначе —
    /// исключение с HTTP-кодом.</summary>
    private async Task<string> SendExpectSuccessAsync(HttpRequestMessage req, TimeSpan timeout, string what, CancellationToken ct)
    {
        // The linked source covers both sending and reading the body.
        using var cts = LinkedTimeout(ct, timeout);
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // отмена вызывающей стороной — не «сбой связи»
        }
        catch (Exception ex)
        {
            // Other failures, including the linked timeout, become KkmApiException with no status
            // code and the original exception as inner.
            throw new KkmApiException($"{what}: {DescribeNetworkError(ex)}", null, ex);
        }
        // The response is disposed after its body is read, on success and on error alike.
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return text;
            var code = (int)resp.StatusCode;
            // 401, 410 and 403 get a hint after the code; the message then quotes up to 300 body
            // characters.
            var tag = resp.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => " (неверный токен или нет авторизации)",
                System.Net.HttpStatusCode.Gone => " (ККМ отключена в сервисе)",
                System.Net.HttpStatusCode.Forbidden => " (ККМ не привязана к локации)",
                _ => "",
            };
            throw new KkmApiException($"{what}: HTTP {code}{tag}: {Shorten(text)}", code);
        }
    }

    private static async Task<string?> ReadErrorBodyAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any failure while reading gives null, so the 401 result is still returned.
        try { return Shorten(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)); }
        catch { return null; }
    }

    private static CancellationTokenSource LinkedTimeout(CancellationToken ct, TimeSpan timeout)
    {
        // The caller must dispose the returned source; each call site does so with using.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        return cts;
    }

    private static string DescribeNetworkError(Exception ex)
    {
        // Тайм-аут запроса приходит как отмена.
        if (ex is TaskCanceledException or OperationCanceledException)
            return "сервис не ответил вовремя";
        // Системное сообщение HttpRequestException лежит во InnerException.
        if (ex is HttpRequestException { InnerException: { } inner })
            return ex.Message + " → " + inner.Message;
        return ex.Message;
    }

    private static string Shorten(string s)
    {
        // Line breaks become spaces to keep the message on one line. Example: a 500-character body
        // becomes its first 300 characters plus an ellipsis.
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (s.Length == 0) s = "(пустой ответ)";
        return s.Length <= MaxErrorBodyChars ? s : s[..MaxErrorBodyChars] + "…";
    }

    public void Dispose()
    {
        // Disposing the client also disposes the handler it was created with.
        _http.Dispose();
    }
}

/// <summary>
/// Ошибка обмена с сервисом ККМ. StatusCode — HTTP-код ответа; null, если
/// ответа не было (сбой связи, тайм-аут).
/// </summary>
public sealed class KkmApiException : Exception
{
    public int? StatusCode { get; }

    /// <summary>
    /// Network failures pass no code and the underlying exception; HTTP errors pass the code and no
    /// inner exception.
    /// </summary>
    public KkmApiException(string message, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
    }
}
