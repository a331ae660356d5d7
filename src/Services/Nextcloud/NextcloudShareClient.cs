/*
 * Talks WebDAV over HTTPS to a Nextcloud/ownCloud public share: it checks the link, lists files
 * and reads or downloads them, resuming downloads where possible. Each public operation runs under
 * its own timeout (WithTimeoutAsync or a download idle guard). It builds requests with
 * BuildRequest/BuildPropfind and sends them through SendWithFallbackAsync, which picks the
 * endpoint and records it in _endpoint. SendAsync attaches this instance's cookies. Failed
 * responses go through ErrorFromResponseAsync and become NextcloudShareException with a
 * ShareProbeKind, and PROPFIND bodies go through ParseMultistatusAsync into RemoteEntry records
 * with paths relative to the link's SubPath. The HttpClient and the NegativeProbes cache are
 * static and shared by all instances; the endpoint and cookies belong to one instance. Downloads
 * keep a "<target>.part" file plus a "<target>.part.json" PartMeta beside it between attempts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace EvvoDex.Services.Nextcloud
{
    /// <summary>
    /// Доступ к общей ссылке Nextcloud/ownCloud: проверка ссылки, список файлов и скачивание —
    /// всё через обычный HTTPS, без привязки к какому-то клиенту синхронизации на компьютере.
    /// Запросы идут на WebDAV-адрес ссылки: <c>/public.php/dav/files/&lt;токен&gt;</c>
    /// или старый <c>/public.php/webdav/</c>. Для старого адреса и для ссылок, защищённых паролем,
    /// запрос подписывается Basic-авторизацией: токен ссылки в роли имени пользователя и пароль ссылки.
    /// </summary>
    public sealed class NextcloudShareClient
    {
        /// <summary>
        /// <see cref="HttpClient"/> общий для всех экземпляров клиента: так кэшируются
        /// и handler (и его пул соединений), и TLS-сессии — все опросы актуализатора ходят на
        /// один хост, и каждому запросу хватает уже открытого соединения без нового
        /// рукопожатия. Таймаут здесь бесконечный: ограничиваем каждый запрос отдельно
        /// (<see cref="ProbeTimeout"/>, <see cref="ReadTimeout"/>, <c>DepthOneTimeout</c>).
        /// Cookie держит сам клиент (<see cref="_cookies"/>) и подставляет в каждый запрос —
        /// чтобы сессия пароля была своей у каждой ссылки.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            // The handler keeps no cookie jar of its own (UseCookies = false), because cookies are
            // added per instance in SendAsync. Redirects are followed up to 5 times, which lets
            // ClarifyAccessDeniedAsync see the final URL of the share page. A pooled connection is
            // replaced after 5 minutes and closed after 1 idle minute.
            var client = new HttpClient(new SocketsHttpHandler
            {
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1)
            });
            // Timeouts come from the CancellationTokenSource of each operation instead. A
            // client-wide limit would also cut off long downloads that are still receiving data.
            client.Timeout = Timeout.InfiniteTimeSpan;
            // The User-Agent carries the assembly version, or "1.0" when the assembly has none.
            string version = typeof(NextcloudShareClient).Assembly.GetName().Version?.ToString() ?? "1.0";
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EvvoDex/" + version);
            return client;
        }

        /// <summary>Общий таймаут проверки ссылки (DNS-сюрприз на домашнем роутере бывает долгим).</summary>
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

        /// <summary>Чтение одного файла: первый байт, заголовки и тело.</summary>
        private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// PROPFIND Depth: infinity отдаёт всё дерево одним ответом: на большой папке это
        /// несколько секунд, но может затянуться и дольше — тогда уходим на обход по папкам.
        /// </summary>
        private static readonly TimeSpan DepthInfinityTimeout = TimeSpan.FromSeconds(90);

        /// <summary>Таймаут одного запроса обхода (Depth: 1) по одной папке.</summary>
        private static readonly TimeSpan DepthOneTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Сколько помнить провалившуюся проверку ссылки: фоновый актуализатор проверяет ссылку
        /// регулярно, и по уже удалённой или запертой ссылке каждый такой вызов
        /// иначе стучался бы на сервер заново.
        /// </summary>
        private static readonly TimeSpan NegativeProbeCooldown = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Element names in the multistatus answer are matched against these namespaces; Oc is used
        /// for oc:size and oc:fileid.
        /// </summary>
        private static readonly XNamespace Dav = "DAV:";
        private static readonly XNamespace Oc = "http://owncloud.org/ns";
        /// <summary>
        /// HttpMethod has no predefined PROPFIND, so one shared instance is created here and reused
        /// for every listing request.
        /// </summary>
        private static readonly HttpMethod PropfindMethod = new("PROPFIND");
        /// <summary>
        /// Options for the .part.json metadata: written on one line, with characters from all
        /// Unicode ranges, such as Cyrillic in Path, allowed through the encoder instead of being
        /// escaped.
        /// </summary>
        private static readonly JsonSerializerOptions MetaJson = new() { WriteIndented = false, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

        /// <summary>
        /// Тело PROPFIND: сервер отдаёт только перечисленные свойства вместо всех
        /// (ответ на больших папках весит заметно меньше).
        /// </summary>
        private const string PropfindBody =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<d:propfind xmlns:d=\"DAV:\" xmlns:oc=\"http://owncloud.org/ns\" xmlns:nc=\"http://nextcloud.org/ns\">" +
            "<d:prop><d:displayname/><d:getcontentlength/><d:getlastmodified/><d:getetag/><d:getcontenttype/><d:resourcetype/><oc:fileid/><oc:size/></d:prop>" +
            "</d:propfind>";

        /// <summary>Предел размера файла, читаемого целиком в память.</summary>
        public const long DefaultMaxReadBytes = 4L * 1024 * 1024;

        /// <summary>Максимум подпапок (каждая - отдельный PROPFIND в обходе по папкам).</summary>
        private const int MaxFoldersDepthOne = 3000;

        /// <summary>Шаг вызова прогресса в байтах, когда размер файла неизвестен.</summary>
        private const int ProgressBytesStep = 256 * 1024; // 256К

        /// <summary>
        /// Used as the chunk size for network reads in both TryReadBytesAsync and
        /// DownloadOnceAsync, and as the FileStream buffer of the .part file.
        /// </summary>
        private const int CopyBufferSize = 80 * 1024; // 80К

        /// <summary>
        /// Сведения об уже скачанной части файла. Путь и ссылка
        /// связываются с файлом: если ссылка сменилась или файл в ней переименовался,
        /// такую часть нельзя считать продолжением нового файла.
        /// </summary>
        private sealed class PartMeta
        {
            /// <summary>
            /// ETag of the version whose bytes the .part file holds, already normalised by
            /// NormalizeETag. PrepareResume refuses to resume when it is null or empty.
            /// </summary>
            [JsonPropertyName("etag")]
            public string? ETag { get; set; }

            /// <summary>
            /// Full file size as known when the download started. It is null when neither the
            /// response nor the caller supplied one, and PrepareResume then skips the size checks.
            /// </summary>
            [JsonPropertyName("size")]
            public long? Size { get; set; }

            /// <summary>
            /// Path inside the share, as produced by ToSharePath. It is compared ordinally with the
            /// path of the current request.
            /// </summary>
            [JsonPropertyName("path")]
            public string Path { get; set; } = "";

            /// <summary>
            /// Share URL the part was downloaded from. It is compared ignoring case, so a
            /// difference only in letter case still counts as the same link.
            /// </summary>
            [JsonPropertyName("share")]
            public string Share { get; set; } = "";
        }

        /// <summary>
        /// Fixed for the instance's lifetime. The cookies, the remembered endpoint and the
        /// NegativeProbes key all derive from this one link.
        /// </summary>
        private readonly NextcloudShareLink _link;
        /// <summary>
        /// Optional log sink. Every message goes through Log, which swallows anything the sink
        /// throws.
        /// </summary>
        private readonly Action<string>? _log;

        /// <summary>
        /// Эндпоинт, на котором сервер уже ответил (см. <see cref="WorkingEndpoint"/>).
        /// </summary>
        private int _endpoint; // 0 - ещё не известен, 1 - /public.php/dav/files/<токен>, 2 - /public.php/webdav/

        /// <summary>Эндпоинт, с которым сервер позволяет выполнять запросы без входа в аккаунт; пустое значение — сервер не был успешно проверен.</summary>
        public NextcloudEndpoint? WorkingEndpoint => Volatile.Read(ref _endpoint) switch
        {
            1 => NextcloudEndpoint.DavFiles,
            2 => NextcloudEndpoint.WebDav,
            _ => null
        };

        /// <summary>
        /// Cookie сервера: где ссылка защищена паролем, сервер
        /// пускает дальше только того, чья cookie сессии подтверждает этот пароль. Cookie
        /// хранится у каждого экземпляра отдельно (один экземпляр = одна ссылка): общий
        /// контейнер накладывал бы друг на друга сессии разных ссылок к одному хосту.
        /// </summary>
        private readonly CookieContainer _cookies = new();

        /// <summary>Сколько ждать очередной кусок данных при скачивании.</summary>
        public TimeSpan DownloadIdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// When false, ListAsync never sends the single Depth: infinity PROPFIND and always walks
        /// folder by folder with Depth: 1.
        /// </summary>
        public bool AllowDepthInfinity { get; set; } = true;

        /// <summary>HttpClient, общий для всех экземпляров (cookie экземпляра идут отдельными заголовками).</summary>
        private static readonly HttpClient Http = CreateHttpClient();

        /// <summary>
        /// Провалившиеся проверки ссылки по ключам «ссылка|подпапка|пароль». Живёт
        /// дольше экземпляра клиента (их создаётся много за опрос), но не вечно: ключом служит
        /// хеш пароля, а не пароль. Успешные и временные отказы сюда не попадают.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime When, ShareProbeResult Result)> NegativeProbes = new();

        /// <summary>
        /// A new instance starts with no known endpoint (_endpoint = 0) and an empty cookie
        /// container, so its first request goes through the full fallback in SendWithFallbackAsync.
        /// </summary>
        public NextcloudShareClient(NextcloudShareLink link, Action<string>? log = null)
        {
            // A null link is rejected at once; log may be null, and Log then does nothing.
            _link = link ?? throw new ArgumentNullException(nameof(link));
            _log = log;
        }

        public NextcloudShareLink Link => _link;

        /// <summary>
        /// Проверяет ссылку: доступна ли она, эндпоинт, размер корня, нужен ли пароль
        /// (PROPFIND Depth: 0 на корень ссылки). Провалившаяся проверка кэшируется
        /// ненадолго (<see cref="NegativeProbeCooldown"/>): частые неудачные запросы
        /// включают у сервера защиту от перебора.
        /// </summary>
        public async Task<ShareProbeResult> ProbeAsync(CancellationToken ct = default)
        {
            // Хеш пароля, а не сам пароль — живёт в статическом словаре.
            string cacheKey = $"{_link.ShareUrl}|{_link.SubPath}|{(_link.Password ?? "").GetHashCode()}";
            // Only failures written by the check further down are stored here. An entry younger
            // than NegativeProbeCooldown (20 s) is returned without a request: a probe that fails
            // at t = 0 s is repeated from the cache at t = 15 s, while at t = 25 s the server is
            // asked again. Older entries are overwritten or removed below.
            if (NegativeProbes.TryGetValue(cacheKey, out var cached) && DateTime.UtcNow - cached.When < NegativeProbeCooldown)
            {
                Log($"Ссылка {_link} проверялась только что — показываю прошлый результат (частые неудачные запросы включают у сервера защиту от перебора).");
                return cached.Result;
            }

            ShareProbeResult result;
            try
            {
                // ProbeCoreAsync runs under a 20 s limit linked to ct. WithTimeoutAsync turns that
                // timeout, HttpRequestException and IOException into NextcloudShareException, so
                // only two exception types are caught here. Cancellation through ct still escapes
                // as OperationCanceledException.
                result = await WithTimeoutAsync(ProbeTimeout, ProbeCoreAsync, ct).ConfigureAwait(false);
            }
            // Таймаут, потеря связи, отказ сервера: любая ошибка
            // проверки даёт штатный отказ с поясняющим текстом, не падение вызывающей стороны.
            catch (NextcloudShareException ex)
            {
                // The exception's kind, text and HTTP status become a failed result instead of an
                // exception for the caller.
                result = new ShareProbeResult(ex.Kind, ex.Message, HttpStatus: ex.HttpStatus);
            }
            // Ответ, который не разбирается как XML.
            catch (XmlException ex)
            {
                // ParseMultistatusAsync throws XmlException both for a body that isn't XML and for
                // XML whose root is not d:multistatus.
                result = new ShareProbeResult(ShareProbeKind.ServerError, $"Сервер {_link.Host} ответил, но это не похоже на Nextcloud (ответ не разобран: {ex.Message}).");
            }

            // Only these four kinds are cached, since repeating them right away would give the
            // same answer. Timeout, Network, ServerError and Unauthorized results are not cached,
            // and they, like a success, remove any earlier entry, so the next probe goes to the
            // server.
            if (result.Kind is ShareProbeKind.Deleted or ShareProbeKind.PathNotFound or ShareProbeKind.PasswordRequired or ShareProbeKind.Throttled)
            {
                NegativeProbes[cacheKey] = (DateTime.UtcNow, result);
            }
            else
            {
                // Removing the entry on success means a corrected password or restored link is not
                // hidden behind an older failure once the cooldown check has passed.
                NegativeProbes.TryRemove(cacheKey, out _);
            }

            // Failure texts that already contain the share URL are logged as they are, so the URL
            // isn't printed twice.
            Log(result.Ok
                ? $"Ссылка {_link}: работает (эндпоинт {EndpointName(result.WorkingEndpoint)})."
                : result.Message.Contains(_link.ShareUrl, StringComparison.Ordinal) ? result.Message : $"Ссылка {_link}: {result.Message}");

            return result;
        }

        /// <summary>
        /// PROPFIND Depth: 0 на корень ссылки и разбор ответа: папка это или один файл.
        /// </summary>
        private async Task<ShareProbeResult> ProbeCoreAsync(CancellationToken token)
        {
            (HttpResponseMessage resp, NextcloudEndpoint ep) = await SendWithFallbackAsync(e => BuildPropfind(e, "/", "0"), token).ConfigureAwait(false);
            // The response is disposed on every way out of this block, including the throw of the
            // error exception.
            using (resp)
            {
                // A successful PROPFIND answers 207 Multi-Status. A 200 or any other status is
                // handed to ErrorFromResponseAsync.
                if (resp.StatusCode != HttpStatusCode.MultiStatus)
                {
                    // ErrorFromResponseAsync maps 404 to PathNotFound and 429 to Throttled. For
                    // 401 and 403 it first makes an extra request to the share page to learn why.
                    // ProbeAsync catches the resulting exception.
                    throw await ErrorFromResponseAsync(resp, "/", token).ConfigureAwait(false);
                }

                IReadOnlyList<RemoteEntry> entries = await ParseMultistatusAsync(resp, ep, token).ConfigureAwait(false);
                // Entry paths are relative to the link's SubPath, so "/" is the entry for the
                // link's own folder or single file.
                RemoteEntry? root = entries.FirstOrDefault(e => e.Path == "/");
                if (root == null)
                {
                    // Reached when the 207 only listed hrefs outside the visible part of the link,
                    // or none with usable properties, so nothing maps to "/".
                    return new ShareProbeResult(ShareProbeKind.ServerError, $"Сервер {_link.Host} ответил, но в ответе нет папки ссылки. Проверьте ссылку.",
                        HttpStatus: (int)HttpStatusCode.MultiStatus);
                }

                // The endpoint is remembered only after a parsed 207 that contains the root entry.
                // Later calls then send straight to it without the fallback.
                SetEndpoint(ep);
                // A file link names the file. A folder reports its size only when the server sent
                // oc:size.
                string message = !root.IsFolder
                    ? $"Ссылка работает (это ссылка на один файл: {root.Name})."
                    : root.Size is long size ? $"Ссылка работает. В папке {FormatSize(size)}." : "Ссылка работает.";
                // The result carries the root's ETag and size along with the endpoint and status
                // 207.
                return new ShareProbeResult(ShareProbeKind.Ok, message, root.ETag, ep, root.Size, (int)HttpStatusCode.MultiStatus);
            }
        }

        /// <summary>
        /// Список файлов и подпапок с путями относительно папки ссылки
        /// (<see cref="NextcloudShareLink.SubPath"/>). Запись по пути
        /// <paramref name="path"/> исключается из результата.
        /// </summary>
        public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path = "/", bool recursive = true, CancellationToken ct = default)
        {
            // The normalised path is used both in the request URL and in the prefix comparisons
            // against parsed entry paths in FinishListing and ListDepthOneAsync.
            path = NextcloudShareLink.NormalizePath(path);

            // Infinite depth is only worth trying for a recursive listing. A non-recursive one
            // needs a single Depth: 1 request anyway.
            if (recursive && AllowDepthInfinity)
            {
                // null asks for the fallback walk. Errors other than a timeout or unreadable XML
                // come out of TryListDepthInfinityAsync as exceptions and end the listing.
                var deep = await TryListDepthInfinityAsync(path, ct).ConfigureAwait(false);
                if (deep != null) // Depth: infinity разрешён — один PROPFIND вместо обхода папка за папкой
                {
                    return deep;
                }
            }

            // Depth: infinity недоступен или не нужен — обход по папкам.
            return await ListDepthOneAsync(path, recursive, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Список всего дерева одним PROPFIND Depth: infinity. <c>null</c> — сервер такой запрос
        /// не разрешил, не уложился по времени или прислал неразборчивый XML: тогда нужен обход по папкам.
        /// </summary>
        private async Task<IReadOnlyList<RemoteEntry>?> TryListDepthInfinityAsync(string path, CancellationToken ct)
        {
            try
            {
                // The 90 s limit covers the whole tree in one response. A timeout here arrives as
                // a NextcloudShareException of kind Timeout and is turned into null below, not
                // into a failed listing.
                return await WithTimeoutAsync<IReadOnlyList<RemoteEntry>?>(DepthInfinityTimeout, async token =>
                {
                    (HttpResponseMessage resp, NextcloudEndpoint ep) = await SendWithFallbackAsync(e => BuildPropfind(e, path, "infinity"), token).ConfigureAwait(false);
                    using (resp)
                    {
                        if (resp.StatusCode != HttpStatusCode.MultiStatus)
                        {
                            int code = (int)resp.StatusCode;
                            // These statuses are taken as the server refusing or failing the
                            // infinite depth and lead to the walk. Any other non-207 status, such
                            // as 401 or 404, becomes an error, and the walk is not tried.
                            if (code is 400 or 403 or 405 or 412 or 501 or 507)
                            {
                                Log($"Сервер не разрешил PROPFIND Depth: infinity (HTTP {code}) — перехожу на обход по папкам.");
                                return null;
                            }

                            // The exception leaves WithTimeoutAsync unchanged and is not caught
                            // below, because its kind is not Timeout.
                            throw await ErrorFromResponseAsync(resp, path, token).ConfigureAwait(false);
                        }

                        // Parsing happens inside the timeout, so a body that arrives slowly also
                        // counts against the 90 s.
                        var all = await ParseMultistatusAsync(resp, ep, token).ConfigureAwait(false);
                        if (all.Count == 0)
                        {
                            // multistatus без единой записи — подозрительно: пусть проверит обход по папкам.
                            Log("PROPFIND Depth: infinity вернул пустой ответ — перехожу на обход по папкам.");
                            return null;
                        }

                        // The endpoint is recorded only when the answer was a non-empty 207 that
                        // parsed.
                        SetEndpoint(ep);
                        // FinishListing drops the requested folder itself, entries outside it and
                        // duplicate paths, then sorts.
                        IReadOnlyList<RemoteEntry> finished = FinishListing(all, path);
                        Log($"Список «{_link.ToSharePath(path)}» получен одним запросом, элементов: {finished.Count}.");
                        return finished;
                    }
                }, ct).ConfigureAwait(false);
            }
            catch (NextcloudShareException ex) when (ex.Kind == ShareProbeKind.Timeout)
            {
                // Only timeouts fall back. Network, authorisation and server errors from this
                // attempt reach the caller of ListAsync.
                Log("PROPFIND Depth: infinity не уложился по времени — перехожу на обход по папкам.");
                return null;
            }
            catch (XmlException ex)
            {
                // WithTimeoutAsync does not wrap XmlException, so it arrives here directly from
                // ParseMultistatusAsync.
                Log("Ответ PROPFIND Depth: infinity не разобран (" + ex.Message + ") — перехожу на обход по папкам.");
                return null;
            }
        }

        /// <summary>
        /// Обход дерева папка за папкой (Depth: 1) — запасной путь, когда сервер
        /// Depth: infinity не разрешил или не выдержал.
        /// </summary>
        private async Task<IReadOnlyList<RemoteEntry>> ListDepthOneAsync(string path, bool recursive, CancellationToken ct)
        {
            // Breadth-first walk: the queue holds folders still to request, and result collects
            // the entries found under them.
            var result = new List<RemoteEntry>();
            // A path is added only once, even if the server lists it in more than one response.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue(path);
            RemoteEntry? rootEntry = null;
            int folders = 0;

            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string folder = queue.Dequeue();
                // The counter counts requests, including the starting folder. With
                // MaxFoldersDepthOne = 3000, the 3001st dequeue throws, so one walk sends at most
                // 3000 PROPFINDs.
                if (++folders > MaxFoldersDepthOne)
                {
                    throw new NextcloudShareException(ShareProbeKind.ServerError,
                        $"В папке по ссылке больше {MaxFoldersDepthOne} подпапок — обход остановлен.");
                }

                IReadOnlyList<RemoteEntry> entries;
                try
                {
                    // Each folder gets its own 30 s limit, so the walk as a whole has no time
                    // limit. A timeout or error in any one folder still ends the whole walk with
                    // an exception.
                    entries = await WithTimeoutAsync(DepthOneTimeout, async token =>
                    {
                        (HttpResponseMessage resp, NextcloudEndpoint ep) = await SendWithFallbackAsync(e => BuildPropfind(e, folder, "1"), token).ConfigureAwait(false);
                        using (resp)
                        {
                            if (resp.StatusCode != HttpStatusCode.MultiStatus)
                            {
                                throw await ErrorFromResponseAsync(resp, folder, token).ConfigureAwait(false);
                            }

                            // The endpoint is recorded before parsing. It is the same one for
                            // every folder after the first request.
                            SetEndpoint(ep);
                            return await ParseMultistatusAsync(resp, ep, token).ConfigureAwait(false);
                        }
                    }, ct).ConfigureAwait(false);
                }
                catch (XmlException ex)
                {
                    // On this path unreadable XML ends the listing with ServerError, because there
                    // is no further fallback.
                    throw new NextcloudShareException(ShareProbeKind.ServerError,
                        $"Сервер {_link.Host} прислал список файлов, который не удалось разобрать ({ex.Message}).");
                }

                // The trailing slash keeps sibling names from matching: for folder "/docs" the
                // prefix is "/docs/", so "/docs2/x" is skipped. The root "/" is already its own
                // prefix.
                string folderPrefix = folder == "/" ? "/" : folder + "/";
                foreach (RemoteEntry item in entries)
                {
                    // A Depth: 1 answer includes the requested folder itself. It is skipped, but
                    // for the starting path it is kept to find out whether that path is a file.
                    if (item.Path == folder)
                    {
                        if (folder == path)
                        {
                            rootEntry = item; // корень ссылки; по нему понятно, файл ли это
                        }

                        continue;
                    }

                    if (!item.Path.StartsWith(folderPrefix, StringComparison.Ordinal) || !seen.Add(item.Path))
                    {
                        continue; // запись вне обходимой папки или уже учтённая — пропускаем
                    }

                    result.Add(item);
                    // Subfolders are queued only for a recursive listing, so a non-recursive one
                    // makes exactly one request.
                    if (recursive && item.IsFolder)
                    {
                        queue.Enqueue(item.Path);
                    }
                }
            }

            // A PROPFIND on a file path returns only the file itself, which leaves result empty.
            // The file is then returned as the only entry, as FinishListing does.
            if (result.Count == 0 && rootEntry != null && !rootEntry.IsFolder)
            {
                return new[] { rootEntry };
            }

            // Ordinal sort by path gives the same order as FinishListing, whatever order the
            // server and the queue produced.
            result.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            // The request count logged is the folder counter, including the starting folder.
            Log($"Список «{_link.ToSharePath(path)}» получен обходом по папкам (запросов: {folders}), элементов: {result.Count}.");
            return result;
        }

        /// <summary>
        /// Отбирает из полученного одним Depth: infinity списка записи строго под <paramref name="path"/>
        /// (без него самого); если под ним ничего нет, а сам путь — файл, возвращает этот файл.
        /// Порядок — по <c>string.CompareOrdinal</c>, как и при обходе по папкам.
        /// </summary>
        private static IReadOnlyList<RemoteEntry> FinishListing(IReadOnlyList<RemoteEntry> all, string path)
        {
            // Same prefix rule as the walk: "/docs" becomes "/docs/", so entries of "/docs2" are
            // not taken.
            string prefix = path == "/" ? "/" : path + "/";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<RemoteEntry>(all.Count);
            RemoteEntry? rootEntry = null;
            foreach (RemoteEntry item in all)
            {
                // The requested path itself is held aside, never put in the result. It is used
                // only when the path turns out to be a file.
                if (item.Path == path)
                {
                    rootEntry = item;
                }
                else if (item.Path.StartsWith(prefix, StringComparison.Ordinal) && seen.Add(item.Path))
                {
                    result.Add(item);
                }
            }

            // Empty result plus a non-folder root means the request targeted a single file, which
            // is then returned alone.
            if (result.Count == 0 && rootEntry != null && !rootEntry.IsFolder)
            {
                return new[] { rootEntry };
            }

            result.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            return result;
        }

        /// <summary>Чтение небольшого файла в память; если файла нет — исключение.</summary>
        public async Task<byte[]> ReadBytesAsync(string path, long maxBytes = DefaultMaxReadBytes, CancellationToken ct = default)
        {
            // TryReadBytesAsync returns null only for HTTP 404. That case is turned into
            // PathNotFound with status 404, so the caller gets the same kind as
            // ErrorFromResponseAsync would give.
            byte[]? bytes = await TryReadBytesAsync(path, maxBytes, ct).ConfigureAwait(false);
            return bytes ?? throw new NextcloudShareException(ShareProbeKind.PathNotFound, $"Файл «{_link.ToSharePath(path)}» не найден по ссылке {_link.ShareUrl}.", 404);
        }

        /// <summary>Чтение небольшого файла в память; <c>null</c> — файла нет.</summary>
        public Task<byte[]?> TryReadBytesAsync(string path, long maxBytes = DefaultMaxReadBytes, CancellationToken ct = default)
        {
            // The normalised path goes into the URL and into the log and error texts.
            path = NextcloudShareLink.NormalizePath(path);

            // One 30 s limit covers headers and the whole body. No Range header is sent, so the
            // full file is requested.
            return WithTimeoutAsync<byte[]?>(ReadTimeout, async token =>
            {
                (HttpResponseMessage resp, NextcloudEndpoint ep) = await SendWithFallbackAsync(
                    e => BuildRequest(HttpMethod.Get, e, path), token).ConfigureAwait(false);
                using (resp)
                {
                    // Only 404 means "no file". Every other status except 200 throws through
                    // ErrorFromResponseAsync.
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Log($"Файла «{_link.ToSharePath(path)}» по ссылке {_link.ShareUrl} нет.");
                        return null;
                    }

                    if (resp.StatusCode != HttpStatusCode.OK)
                    {
                        throw await ErrorFromResponseAsync(resp, path, token).ConfigureAwait(false);
                    }

                    SetEndpoint(ep);
                    // A declared Content-Length above maxBytes fails before any body is read.
                    // Without the header the loop below enforces the limit as data arrives.
                    long? length = resp.Content.Headers.ContentLength;
                    if (length > maxBytes)
                    {
                        throw new InvalidDataException($"Файл «{path}» слишком большой: {FormatSize(length.Value)} (допускается до {FormatSize(maxBytes)}).");
                    }

                    await using Stream stream = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    // The initial capacity comes from Content-Length when it is positive and fits
                    // an int, otherwise 4096. The buffer grows as needed up to maxBytes.
                    await using var buffer = new MemoryStream(length is > 0 and < int.MaxValue ? (int)length.Value : 4096);
                    byte[] chunk = new byte[CopyBufferSize];
                    int read;
                    while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
                    {
                        // The check comes before the write, so the buffer never exceeds maxBytes.
                        // With the 4 MiB default, a buffer already holding 4 MiB throws on the
                        // next non-empty read.
                        if (buffer.Length + read > maxBytes)
                        {
                            throw new InvalidDataException($"Файл «{path}» слишком большой (больше {FormatSize(maxBytes)}).");
                        }

                        buffer.Write(chunk, 0, read);
                    }

                    // A body whose length differs from the declared one counts as a broken
                    // connection (Network), not as a size error.
                    if (length != null && buffer.Length != length.Value)
                    {
                        throw new NextcloudShareException(ShareProbeKind.Network, $"Файл «{path}» получен не полностью ({buffer.Length} из {length} байт) — связь оборвалась.");
                    }

                    return buffer.ToArray();
                }
            }, ct);
        }

        /// <summary>Чтение небольшого текстового файла целиком.</summary>
        public async Task<string> ReadTextAsync(string path, CancellationToken ct = default)
        {
            // Text files use the same 4 MiB limit and the not-found exception of ReadBytesAsync.
            byte[] bytes = await ReadBytesAsync(path, maxBytes: DefaultMaxReadBytes, ct).ConfigureAwait(false);
            return DecodeText(bytes);
        }

        public static string DecodeText(byte[] bytes)
        {
            // UTF-8 without a BOM is the default. A byte order mark at the start (UTF-8, UTF-16 or
            // UTF-32) switches the decoding, and invalid UTF-8 bytes become replacement characters
            // instead of throwing.
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Скачивание файла потоком; при обрыве — докачка с того места, где остановились.
        /// Недокачанная часть подходит только тому же файлу той же ссылки: сверяются ETag
        /// и размер. <paramref name="progress"/> получает скачанное и всего (всего — <c>null</c>,
        /// если размер заранее неизвестен). Готовый файл переносится на место заменой.
        /// </summary>
        public async Task<DownloadResult> DownloadAsync(string path, string targetFile, long? expectedSize,
            string? expectedETag, Action<long, long?>? progress, CancellationToken ct)
        {
            // The path is normalised once here. Both attempts of the loop below use the same
            // value.
            path = NextcloudShareLink.NormalizePath(path);
            if (string.IsNullOrWhiteSpace(targetFile))
            {
                throw new ArgumentException("Не указан файл для сохранения.", nameof(targetFile));
            }

            // Working with a full path keeps the .part and .json names stable regardless of the
            // current directory.
            string target = Path.GetFullPath(targetFile);
            // For target "docs/a.zip" the partial data is "docs/a.zip.part" and its metadata
            // "docs/a.zip.part.json", both next to the target.
            string part = target + ".part";
            string metaFile = part + ".json";
            // The target's folder is created up front, so that the .part file can be opened there.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The caller's ETag is normalised like the server's ETags, so all later comparisons
            // are ordinal on bare values without W/ or quotes.
            expectedETag = NormalizeETag(expectedETag);
            // This share path is what PartMeta.Path stores and what PrepareResume compares on the
            // next run.
            string sharePath = _link.ToSharePath(path);

            // The loop runs at most twice. A null from DownloadOnceAsync deletes the partial files
            // and starts again from zero, and a second null throws. Any exception from
            // DownloadOnceAsync leaves the loop at once and keeps whatever PrepareResume or
            // DownloadOnceAsync left on disk.
            for (int attempt = 1; ; attempt++)
            {
                (long offset, PartMeta? meta) = PrepareResume(part, metaFile, sharePath, expectedSize, expectedETag);
                // On the second pass PrepareResume finds no .part file, because it was deleted
                // below, so the attempt starts from offset 0.
                DownloadResult? done = await DownloadOnceAsync(path, sharePath, target, part, metaFile, offset, meta,
                    expectedSize, expectedETag, progress, ct).ConfigureAwait(false);
                if (done != null)
                {
                    return done;
                }

                // Сервер отдал не тот фрагмент или файл изменился: недокачанную часть держать нельзя —
                // одна попытка заново, а если и она не сойдётся — понятная ошибка.
                DeleteQuietly(part);
                // Both files go together, so the next PrepareResume never pairs a part with stale
                // metadata.
                DeleteQuietly(metaFile);
                // attempt is 2 only after the fresh download from zero also returned null.
                if (attempt >= 2)
                {
                    throw new NextcloudShareException(ShareProbeKind.ServerError,
                        $"Сервер {_link.Host} дважды отдал не тот фрагмент файла «{Path.GetFileName(path)}». Попробуйте позже.");
                }
            }
        }

        /// <summary>
        /// С чего продолжить скачивание готового <paramref name="part"/>. Чужое или устаревшее
        /// частичное сохранение отбрасывается (и удаляется, включая <paramref name="metaFile"/>).
        /// </summary>
        private (long Offset, PartMeta? Meta) PrepareResume(string part, string metaFile, string sharePath,
            long? expectedSize, string? expectedETag)
        {
            if (!File.Exists(part))
            {
                DeleteQuietly(metaFile); // осталась без «.part» — от прерванной попытки
                return (0, null);
            }

            // The existing part's length becomes the Range offset of the next request.
            long size = new FileInfo(part).Length;
            // ReadMeta gives null both for a missing metadata file and for one that can't be read
            // or parsed.
            PartMeta? meta = ReadMeta(metaFile);
            string? reason = null;
            // The checks run in order and the first failing one gives the logged reason.
            if (size == 0)
            {
                reason = "недокачанная часть пустая";
            }
            else if (meta == null)
            {
                reason = "нет сведений о версии недокачанной части";
            }
            else if (string.IsNullOrEmpty(meta.ETag))
            {
                // Without a stored ETag the server's answer can't be tied to the same version, so
                // resuming is refused even if path and size match.
                reason = "сервер не сообщил ETag — нельзя убедиться, что файл тот же";
            }
            else if (!string.Equals(meta.Path, sharePath, StringComparison.Ordinal)
                || !string.Equals(meta.Share, _link.ShareUrl, StringComparison.OrdinalIgnoreCase))
            {
                // The part belongs to this file only if both the path inside the share and the
                // share URL match.
                reason = "недокачанная часть относится к другому файлу";
            }
            else if (expectedETag != null && !string.Equals(meta.ETag, expectedETag, StringComparison.Ordinal))
            {
                // This check runs only when the caller knows an ETag. A null expectedETag skips
                // it, and the ETag is then checked again against the 206 response.
                reason = "файл на сервере изменился";
            }
            else if (expectedSize.HasValue && meta.Size.HasValue && meta.Size != expectedSize)
            {
                // A mismatch counts only when both sizes are known.
                reason = "у файла другой размер";
            }
            else if (meta.Size.HasValue && size > meta.Size)
            {
                // A part longer than the recorded size can't be a prefix of the file. With Size
                // 1000 a 1200-byte part is discarded, while a 1000-byte part is kept and later
                // ends in the 416 branch of DownloadOnceAsync.
                reason = "недокачанная часть больше самого файла";
            }

            // Any reason deletes both files, so the attempt starts from an empty part.
            if (reason != null)
            {
                Log($"Недокачанный «{Path.GetFileName(sharePath)}» не подходит ({reason}) — качаю заново.");
                DeleteQuietly(part);
                DeleteQuietly(metaFile);
                return (0, null);
            }

            Log($"Продолжаю загрузку «{Path.GetFileName(sharePath)}» с {FormatSize(size)}.");
            // The part's length is the offset, and the metadata is passed on to compare against
            // the server's ETag.
            return (size, meta);
        }

        /// <summary>
        /// Одна попытка скачивания (или докачки с <paramref name="offset"/>). Возвращает
        /// <c>null</c>, если сервер отдал фрагмент не с того места или файл изменился;
        /// тогда вызывающий качает файл заново.
        /// </summary>
        private async Task<DownloadResult?> DownloadOnceAsync(string path, string sharePath, string target, string part,
            string metaFile, long offset, PartMeta? meta, long? expectedSize, string? expectedETag,
            Action<long, long?>? progress, CancellationToken ct)
        {
            // loaded counts every byte in the .part file, including resumed ones. total starts as
            // the caller's size and is replaced by the server's figure below.
            long loaded = offset;
            long? total = expectedSize;
            string name = Path.GetFileName(sharePath);

            // guard links the caller's token with the idle timer. The catch at the end tells them
            // apart through ct.IsCancellationRequested.
            using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Таймаут простоя: отсчитывается заново после каждого полученного куска.
                guard.CancelAfter(DownloadIdleTimeout);
                (HttpResponseMessage resp, NextcloudEndpoint ep) = await SendWithFallbackAsync(
                    e => BuildRequest(HttpMethod.Get, e, path, offset), guard.Token).ConfigureAwait(false);
                // The response stays open until the file is written, because the body is read as a
                // stream.
                using (resp)
                {
                    // The standard ETag header is preferred. OC-ETag is only a fallback, and both
                    // are normalised.
                    string? etag = NormalizeETag(resp.Headers.ETag?.Tag) ?? NormalizeETag(FirstHeader(resp, "OC-ETag"));
                    switch (resp.StatusCode)
                    {
                        // 206: the server honoured the Range header. The fragment must start
                        // exactly at offset, and when resuming it must be the same version.
                        case HttpStatusCode.PartialContent: // фрагмент с нужного места
                            ContentRangeHeaderValue? range = resp.Content.Headers.ContentRange;
                            // With offset 5000, a Content-Range of "bytes 0-9999/10000", or no
                            // Content-Range at all, returns null, and DownloadAsync restarts from
                            // zero.
                            if (range is not { From: { } from } || from != offset)
                            {
                                Log($"Сервер вернул не тот фрагмент «{name}» ({range?.ToString() ?? "без Content-Range"} вместо байтов с {offset}) — качаю заново.");
                                return null;
                            }

                            // Продолжать можно только тот же файл: без ETag или с другим ETag — заново.
                            if (offset > 0 && (etag == null || !string.Equals(etag, meta?.ETag, StringComparison.Ordinal)))
                            {
                                // Reached when resuming with no ETag in the response or a
                                // different one than the metadata's. Appending bytes of another
                                // version would corrupt the file.
                                Log($"Файл «{name}» на сервере изменился после обрыва (ETag {meta?.ETag} → {etag ?? "нет"}) — качаю заново.");
                                return null;
                            }

                            // The full length after the slash of Content-Range. It is null when
                            // the server wrote "*", and is then filled in below.
                            total = range.Length;
                            break;
                        // 200: the server sent the whole file, either ignoring Range or because
                        // none was sent. offset drops to 0, so the file below is opened with
                        // FileMode.Create and the old part is overwritten.
                        case HttpStatusCode.OK: // сервер отдал файл целиком
                            if (offset > 0)
                            {
                                Log($"Сервер не продолжил загрузку «{name}» с места обрыва — качаю с начала.");
                            }

                            offset = 0;
                            loaded = 0;
                            // Content-Length may be missing, for example with chunked encoding.
                            // total then falls back to expectedSize below.
                            total = resp.Content.Headers.ContentLength;
                            break;
                        case HttpStatusCode.RequestedRangeNotSatisfiable: // возможно, часть уже скачана целиком
                            // Полностью скачанная часть должна подтвердиться и по ETag, и по размеру.
                            long? rangeTotal = resp.Content.Headers.ContentRange?.Length;
                            // A 416 with no ETag doesn't count against the part. One that carries
                            // an ETag must equal the metadata's.
                            bool suitable = etag == null || string.Equals(etag, meta?.ETag, StringComparison.Ordinal);
                            long? full = rangeTotal ?? meta?.Size ?? expectedSize;
                            if (offset > 0 && suitable && full == offset && (expectedSize == null || expectedSize == offset))
                            {
                                Log($"«{name}» уже скачан целиком ({FormatSize(offset)}).");
                                // offset is passed both as size and as resumedFrom, so the result
                                // reports a resumed download.
                                return Finish(target, part, metaFile, offset, etag ?? meta?.ETag, offset, progress);
                            }

                            Log($"Сервер не принял докачку «{name}» (HTTP 416) — качаю заново.");
                            // Any other 416 returns null, and DownloadAsync deletes the part and
                            // downloads from the start.
                            return null;
                        default:
                            // Other statuses become exceptions. For 401 and 403 the share page is
                            // requested under guard.Token, so the idle timer also limits that
                            // request.
                            throw await ErrorFromResponseAsync(resp, path, guard.Token).ConfigureAwait(false);
                    }

                    // The endpoint is remembered only once a usable 200 or 206 has arrived.
                    SetEndpoint(ep);
                    // When resuming and the response has no ETag, the metadata's ETag stands,
                    // since the 206 branch already required a match. A fresh download without an
                    // ETag stays null.
                    string? completeETag = etag ?? (offset > 0 ? meta?.ETag : null);
                    // Compares the served version with the one the caller listed, and an unknown
                    // ETag on either side counts as a match. A mismatch doesn't stop the download:
                    // the newer file is fetched, and expectedSize is no longer used for checks.
                    bool resumeMatchesSource = expectedETag == null || completeETag == null || string.Equals(completeETag, expectedETag, StringComparison.Ordinal);
                    if (!resumeMatchesSource)
                    {
                        Log($"Файл «{name}» на сервере обновился после получения списка (ETag {expectedETag} → {completeETag}) — качаю актуальную версию.");
                    }

                    // With no size from the server, expectedSize is borrowed only when the
                    // versions match.
                    total ??= resumeMatchesSource ? expectedSize : null;
                    // Same version but, for example, expectedSize 1000 against 1200 from the
                    // server: both partial files are deleted and the download fails before any
                    // byte is written.
                    if (resumeMatchesSource && expectedSize.HasValue && total.HasValue && total != expectedSize)
                    {
                        DeleteQuietly(part);
                        DeleteQuietly(metaFile);
                        throw new InvalidDataException($"Размер «{name}» на сервере ({total} байт) не совпадает с ожидаемым ({expectedSize} байт). Загрузка не начата: обновите список файлов и попробуйте снова.");
                    }

                    // Metadata is written before any body byte, so an interrupted download always
                    // leaves a part PrepareResume can judge. If neither the server nor the caller
                    // gave an ETag, the stored ETag is null, and that part will not be resumed.
                    WriteMeta(metaFile, new PartMeta { ETag = completeETag ?? expectedETag, Size = total, Path = sharePath, Share = _link.ShareUrl });
                    Log(offset > 0 ? $"Загрузка «{name}»: продолжаю с {FormatSize(offset)}{OfTotal(total)}." : $"Загрузка «{name}»{OfTotal(total)}.");

                    // Set when the server sends more than total. The file is then discarded after
                    // the streams are closed.
                    bool overran = false;
                    // Bytes at the last progress call, used for the 256 KB step when the total is
                    // unknown and for the completion check at the end.
                    long lastCallback = loaded;
                    // Append continues a resumed part, while Create truncates any old content for
                    // a download from zero. FileShare.Read lets other readers open the part
                    // meanwhile.
                    await using (var fileStream = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.Read, CopyBufferSize, FileOptions.Asynchronous))
                    {
                        await using (Stream netStream = await resp.Content.ReadAsStreamAsync(guard.Token).ConfigureAwait(false))
                        {
                            byte[] buffer = new byte[CopyBufferSize];
                            // One progress call before the first read reports the starting point.
                            // For a resume this is the offset, not zero.
                            int lastPercent = Percent(loaded, total);
                            progress?.Invoke(loaded, total);
                            int read;
                            while (true)
                            {
                                try
                                {
                                    // The read uses guard.Token, so the idle timer cancels a
                                    // stalled read.
                                    read = await netStream.ReadAsync(buffer, guard.Token).ConfigureAwait(false);
                                }
                                catch (Exception ex) when (ex is IOException or HttpRequestException)
                                {
                                    // A broken connection keeps both partial files, so the next
                                    // DownloadAsync call resumes from the bytes already written.
                                    throw new NextcloudShareException(ShareProbeKind.Network,
                                        $"Связь с {_link.Host} оборвалась при загрузке «{name}» на {FormatSize(loaded)}{OfTotal(total)}. Недокачанная часть сохранена — при повторе загрузка продолжится с этого места.", null, ex);
                                }

                                // A zero-byte read is the end of the body. Whether it came too
                                // early is checked after the loop.
                                if (read == 0)
                                {
                                    break;
                                }

                                // Каждый полученный кусок продлевает таймаут простоя.
                                guard.CancelAfter(DownloadIdleTimeout);
                                // Bytes are written as they arrive. loaded then tracks the part's
                                // length, which becomes the next resume offset.
                                await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                                loaded += read;
                                // Сервер прислал больше заявленного — дальше не читаем, файл отбросим после цикла.
                                if (total.HasValue && loaded > total.Value)
                                {
                                    // Reading stops at the first chunk that passes total. For
                                    // example, with total 1000 and 900 bytes loaded, an 800-byte
                                    // chunk sets the flag.
                                    overran = true;
                                    break;
                                }

                                // With a known total a callback fires whenever the whole percent
                                // changes: for total 1,000,000, loaded 15,000 gives 1. Without a
                                // total, Percent is -1, and a callback fires each time at least
                                // 256 KB more has arrived.
                                int percent = Percent(loaded, total);
                                if (total is > 0 ? percent != lastPercent : loaded - lastCallback >= ProgressBytesStep)
                                {
                                    lastPercent = percent;
                                    lastCallback = loaded;
                                    progress?.Invoke(loaded, total);
                                }
                            }

                            // Flushed before the stream closes, so the size checks below see data
                            // that is on disk.
                            await fileStream.FlushAsync(ct).ConfigureAwait(false);
                        }
                    }

                    // Extra data can't be trusted as the file, so both files are deleted instead
                    // of being kept for a resume.
                    if (overran)
                    {
                        DeleteQuietly(part);
                        DeleteQuietly(metaFile);
                        throw new InvalidDataException($"Сервер прислал для «{name}» больше данных, чем заявлено ({total} байт). Файл отброшен.");
                    }

                    // A body that ends short of a known total keeps the part and metadata. The
                    // Network exception tells the caller that a repeat will resume.
                    if (total.HasValue && loaded < total.Value)
                    {
                        // Недокачанная часть остаётся на диске, чтобы повтор продолжил с этого места.
                        throw new NextcloudShareException(ShareProbeKind.Network,
                            $"Сервер {_link.Host} закрыл соединение раньше времени: «{name}» получен на {FormatSize(loaded)} из {FormatSize(total.Value)}. Недокачанная часть сохранена — при повторе загрузка продолжится с этого места.");
                    }

                    // The final size is checked against the caller's value only when the versions
                    // matched, since a newer version may differ in size.
                    if (resumeMatchesSource && expectedSize.HasValue && loaded != expectedSize.Value)
                    {
                        DeleteQuietly(part);
                        DeleteQuietly(metaFile);
                        throw new InvalidDataException($"Размер скачанного «{name}» ({loaded} байт) не совпадает с ожидаемым ({expectedSize} байт). Файл отброшен.");
                    }

                    // If the last progress call already reported loaded equal to total, Finish
                    // gets no callback, so the final state isn't reported twice.
                    bool complete = lastCallback == loaded && total == loaded;
                    // offset as resumedFrom is 0 after a 200, so a server that ignored Range is
                    // not reported as a resume.
                    return Finish(target, part, metaFile, loaded, completeETag, offset, complete ? null : progress);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Сработал таймаут простоя, а не отмена вызывающей стороной.
                throw new TimeoutException(loaded > 0
                    ? $"Сервер {_link.Host} перестал присылать данные «{name}» ({DownloadIdleTimeout.TotalSeconds:0} с без единого байта). Скачано {FormatSize(loaded)}{OfTotal(total)}; недокачанная часть сохранена — при повторе загрузка продолжится с этого места."
                    : $"Сервер {_link.Host} не начал отдавать «{name}» за {DownloadIdleTimeout.TotalSeconds:0} с. Проверьте интернет и повторите.");
            }
            catch (HttpRequestException ex)
            {
                // Send failures such as DNS or TLS errors become Network exceptions with a
                // readable cause. An IOException from writing to disk is not caught here and
                // reaches the caller unchanged.
                throw NetworkError(ex);
            }
        }

        /// <summary>Перенести готовый файл на место и вернуть <see cref="DownloadResult"/> (размер, ETag, флаг докачки).</summary>
        private DownloadResult Finish(string target, string part, string metaFile, long size, string? etag, long resumedFrom,
            Action<long, long?>? progress)
        {
            // overwrite replaces an existing target in one move. The metadata is removed
            // afterwards, and a leftover .json without its part is deleted by the next
            // PrepareResume.
            File.Move(part, target, overwrite: true);
            DeleteQuietly(metaFile);
            // The final progress call always reports (size, size), even when the total was unknown
            // during the download.
            progress?.Invoke(size, size);
            Log($"Скачан «{Path.GetFileName(target)}»: {FormatSize(size)}" + (resumedFrom > 0 ? $" (докачка с {FormatSize(resumedFrom)})." : "."));
            // The result counts as a resume only when bytes from an earlier attempt were reused
            // (resumedFrom > 0).
            return new DownloadResult(target, size, etag, resumedFrom > 0, resumedFrom);
        }

        /// <summary>
        /// Отправляет запрос, построенный <paramref name="build"/> для эндпоинта. Если рабочий
        /// эндпоинт уже известен — только через него. Иначе сначала <c>/public.php/dav/files/</c>,
        /// а если он отвечает не как WebDAV-сервер — старый <c>/public.php/webdav/</c>.
        /// </summary>
        private async Task<(HttpResponseMessage Response, NextcloudEndpoint Endpoint)> SendWithFallbackAsync(
            Func<NextcloudEndpoint, HttpRequestMessage> build, CancellationToken ct)
        {
            // Once an endpoint is known, every request goes only there and a failure does not
            // switch endpoints again. Only a new instance starts from zero.
            NextcloudEndpoint? known = WorkingEndpoint;
            if (known.HasValue)
            {
                return (await SendAsync(build(known.Value), ct).ConfigureAwait(false), known.Value);
            }

            // build is a factory because an HttpRequestMessage can be sent only once. The legacy
            // attempt below gets a fresh message with its own content.
            HttpResponseMessage resp = await SendAsync(build(NextcloudEndpoint.DavFiles), ct).ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            // Success codes, redirects that weren't followed, and 401/403/416/429 are kept as
            // answers from this endpoint. Authorisation, range and throttling replies concern the
            // request rather than the endpoint's existence.
            if (code < 400 || code is 401 or 403 or 416 or 429)
            {
                return (resp, NextcloudEndpoint.DavFiles);
            }

            // Тело читается для проверки и должно остаться доступным для разбора ошибки.
            await resp.Content.LoadIntoBufferAsync().ConfigureAwait(false);
            // The body was buffered just before, so ErrorFromResponseAsync can read it again
            // later.
            string body = await SafeReadStringAsync(resp, ct).ConfigureAwait(false);
            // A Sabre-style error body shows the WebDAV server behind DavFiles did answer, for
            // example 404 for a missing path, so its response is kept. 405 and 501 are the
            // exception and go on to the legacy endpoint.
            if (IsSabreError(body) && code is not (405 or 501))
            {
                if (code == 404)
                {
                    // Only a Sabre 404 fixes the endpoint here. Other Sabre errors are returned
                    // without remembering it, so the next call runs the fallback again.
                    SetEndpoint(NextcloudEndpoint.DavFiles); // ответ самого WebDAV-сервера — эндпоинт рабочий
                }

                return (resp, NextcloudEndpoint.DavFiles);
            }

            Log($"Эндпоинт {EndpointName(NextcloudEndpoint.DavFiles)} ответил HTTP {code} — пробую старый {EndpointName(NextcloudEndpoint.WebDav)}.");
            // The first response is disposed before the second request. The legacy endpoint's
            // response is returned whatever its status, and there is no third option.
            resp.Dispose();
            resp = await SendAsync(build(NextcloudEndpoint.WebDav), ct).ConfigureAwait(false);
            return (resp, NextcloudEndpoint.WebDav);
        }

        private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The instance's cookies matching the URI are added as a raw header, because the
            // shared handler has UseCookies = false.
            string? cookie = _cookies.GetCookieHeader(request.RequestUri!);
            if (cookie.Length > 0)
            {
                request.Headers.TryAddWithoutValidation("Cookie", cookie);
            }

            // ResponseHeadersRead returns once headers arrive, so bodies can be streamed. Every
            // caller disposes the response. Cookies are stored from every response, including
            // errors.
            HttpResponseMessage resp = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            StoreCookies(resp);
            return resp;
        }

        private void StoreCookies(HttpResponseMessage resp)
        {
            // RequestMessage.RequestUri holds the final URI after redirects, so cookies are filed
            // under the host and path that actually set them.
            Uri? uri = resp.RequestMessage?.RequestUri;
            if (uri == null || !resp.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                return;
            }

            foreach (string value in setCookies)
            {
                try
                {
                    // Each Set-Cookie value is parsed separately, so one malformed value doesn't
                    // drop the others.
                    _cookies.SetCookies(uri, value);
                }
                catch (CookieException)
                {
                    // битая Set-Cookie не должна обрывать весь запрос
                }
            }
        }

        // Запрос к файлу ссылки через выбранный эндпоинт; для старого эндпоинта и для ссылки
        // с паролем — с Basic-авторизацией токеном ссылки и паролем.
        private HttpRequestMessage BuildRequest(HttpMethod method, NextcloudEndpoint endpoint, string path, long? rangeFrom = null)
        {
            // DavFiles and WebDav have separate roots on the link. BuildUrl combines the chosen
            // root with the share-relative path.
            Uri root = endpoint == NextcloudEndpoint.DavFiles ? _link.DavFilesRoot : _link.WebDavRoot;
            var request = new HttpRequestMessage(method, _link.BuildUrl(root, path, false));
            // The username is the share token and the password the link password. A null password
            // concatenates as empty, so for WebDav on an open link the credentials are "T:" for
            // token T.
            if (endpoint == NextcloudEndpoint.WebDav || _link.Password != null)
            {
                string credentials = _link.Token + ":" + _link.Password;
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            }

            // An open-ended range, "bytes=N-", is sent only for a positive offset. Offset 0 asks
            // for the whole file without Range.
            if (rangeFrom is > 0)
            {
                request.Headers.Range = new RangeHeaderValue(rangeFrom.Value, null);
            }

            return request;
        }

        private HttpRequestMessage BuildPropfind(NextcloudEndpoint endpoint, string path, string depth)
        {
            HttpRequestMessage request = BuildRequest(PropfindMethod, endpoint, path);
            // Depth is "0", "1" or "infinity" and is added without header validation.
            request.Headers.TryAddWithoutValidation("Depth", depth);
            // Each call creates a new StringContent, because the fallback may send the same
            // PROPFIND twice.
            request.Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml");
            return request;
        }

        private void SetEndpoint(NextcloudEndpoint endpoint)
        {
            // Stored as 1 or 2, the codes WorkingEndpoint reads back. 0 is never written again
            // once an endpoint is set.
            int value = endpoint == NextcloudEndpoint.DavFiles ? 1 : 2;
            // The atomic exchange makes concurrent callers agree on the stored value. The log line
            // appears only when the value actually changes.
            if (Interlocked.Exchange(ref _endpoint, value) != value)
            {
                Log($"Ссылка {_link}: работаю через {EndpointName(endpoint)}.");
            }
        }

        /// <summary>
        /// Used only in log texts, where "—" stands for an endpoint not yet known.
        /// </summary>
        private static string EndpointName(NextcloudEndpoint? endpoint) => endpoint switch
        {
            NextcloudEndpoint.DavFiles => "/public.php/dav/files/",
            NextcloudEndpoint.WebDav => "/public.php/webdav/",
            _ => "—"
        };

        /// <summary>Тело ответа — XML-ошибка WebDAV-сервера (Sabre).</summary>
        private static bool IsSabreError(string body) =>
            body.Contains("Sabre\\DAV\\Exception", StringComparison.Ordinal) ||
            body.Contains("<d:error", StringComparison.Ordinal);

        /// <summary>
        /// Returns the first value of a response header, or null when the header is absent.
        /// </summary>
        private static string? FirstHeader(HttpResponseMessage resp, string name) => resp.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

        /// <summary>Тело ответа как строка (не длиннее <paramref name="maxChars"/> символов); пустая строка, если прочитать не удалось.</summary>
        private static async Task<string> SafeReadStringAsync(HttpResponseMessage resp, CancellationToken ct, int maxChars = 512 * 1024)
        {
            // Errors while reading the body give an empty string, so callers then find no Sabre
            // marker and no password form in it.
            try
            {
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Truncated to maxChars characters: 512K by default, 64K when
                // ErrorFromResponseAsync reads an error body.
                return body.Length > maxChars ? body.Substring(0, maxChars) : body;
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
            {
                return "";
            }
        }

        /// <summary>
        /// Shared by ErrorFromResponseAsync (503 with NotFound) and ClarifyAccessDeniedAsync (404
        /// on the share page).
        /// </summary>
        private string DeletedMessage =>
            "Ссылка " + _link.ShareUrl + " больше не работает: сервер её не знает (удалена или заменена новой). Нужна новая ссылка — вставьте её в настройках источника.";

        /// <summary>
        /// Shared by the 429 branches of ErrorFromResponseAsync and ClarifyAccessDeniedAsync.
        /// </summary>
        private string ThrottledMessage =>
            "Сервер " + _link.Host + " временно ограничил доступ с этого компьютера после нескольких неудачных попыток (защита от перебора). Подождите 5–10 минут и проверьте ещё раз.";

        // ---------------------------------------------------------------------
        // Обработка ошибок
        // ---------------------------------------------------------------------

        /// <summary>Исключение с понятным человеку текстом по неуспешному ответу сервера.</summary>
        private async Task<NextcloudShareException> ErrorFromResponseAsync(HttpResponseMessage resp, string path, CancellationToken ct)
        {
            int code = (int)resp.StatusCode;
            // Only the first 64K characters are read. They are needed to spot "NotFound" in a 503
            // body.
            string body = await SafeReadStringAsync(resp, ct, 64 * 1024).ConfigureAwait(false);

            switch (code)
            {
                // Every 5xx is ServerError, except a 503 whose body contains "NotFound", which
                // counts as a deleted link.
                case >= 500:
                    // 503 с NotFound в теле — сервер уже не знает ссылку.
                    if (code == 503 && body.Contains("NotFound", StringComparison.Ordinal))
                    {
                        return new NextcloudShareException(ShareProbeKind.Deleted, DeletedMessage, code);
                    }

                    return new NextcloudShareException(ShareProbeKind.ServerError,
                        code == 503 ? "Сервер " + _link.Host + " временно недоступен (обслуживание, HTTP 503). Попробуйте позже."
                                    : $"Ошибка на сервере {_link.Host} (HTTP {code}). Попробуйте позже.",
                        code);
                // 401 and 403 alone lead to a second request, to the share page, to tell a missing
                // password from throttling or a deleted link.
                case 401:
                case 403:
                    (ShareProbeKind Kind, string Message) clarified = await ClarifyAccessDeniedAsync(code, ct).ConfigureAwait(false);
                    return new NextcloudShareException(clarified.Kind, clarified.Message, code);
                // "/" means the link's own folder, so the text names SubPath. Deeper paths name
                // the file.
                case 404:
                    return new NextcloudShareException(ShareProbeKind.PathNotFound, path == "/"
                        ? $"Папка «{_link.SubPath}» не найдена по ссылке {_link.ShareUrl}. Проверьте ссылку."
                        : $"«{_link.ToSharePath(path)}» не найден по ссылке {_link.ShareUrl} — возможно, файл переименовали или перенесли.", code);
                case 429:
                    return new NextcloudShareException(ShareProbeKind.Throttled, ThrottledMessage, code);
                // Remaining statuses, including other 4xx and 207 or 200 where another code was
                // required, end up as ServerError with the reason phrase.
                default:
                    return new NextcloudShareException(ShareProbeKind.ServerError, $"Неожиданный ответ сервера {_link.Host}: HTTP {code} {resp.ReasonPhrase}.", code);
            }
        }

        /// <summary>
        /// Уточняет причину HTTP 401/403 по странице ссылки: ссылку могли удалить (HTTP 404),
        /// сервер мог временно ограничить доступ (HTTP 429) или ссылка требует пароль.
        /// </summary>
        private async Task<(ShareProbeKind Kind, string Message)> ClarifyAccessDeniedAsync(int status, CancellationToken ct)
        {
            // The HTML page of the share is requested without Basic authorisation but with the
            // instance's cookies. Redirects are followed by the handler.
            Log($"Сервер ответил HTTP {status} — уточняю причину по странице ссылки {_link.ShareUrl}.");
            try
            {
                // There is no timeout of its own here; the request runs under the caller's token,
                // which is the surrounding WithTimeoutAsync or the download guard.
                using var request = new HttpRequestMessage(HttpMethod.Get, _link.ShareUrl);
                using HttpResponseMessage resp = await SendAsync(request, ct).ConfigureAwait(false);
                // 404 means the link is gone, 429 means throttling, and a 200 page is checked for
                // a password form.
                switch (resp.StatusCode)
                {
                    case HttpStatusCode.NotFound:
                        return (ShareProbeKind.Deleted, DeletedMessage);
                    case HttpStatusCode.TooManyRequests:
                        return (ShareProbeKind.Throttled, ThrottledMessage);
                    case HttpStatusCode.OK:
                        // The final URI after redirects counts too: a path containing
                        // "/authenticate" marks a password page even if the HTML doesn't match.
                        if (IsPasswordPage(await SafeReadStringAsync(resp, ct).ConfigureAwait(false),
                                resp.RequestMessage?.RequestUri))
                        {
                            // The text depends on whether a password was configured: none means
                            // one is needed, otherwise the given one was rejected.
                            return (ShareProbeKind.PasswordRequired, _link.Password == null
                                ? "Ссылка защищена паролем. Укажите пароль к ссылке."
                                : "Пароль к ссылке не подошёл. Проверьте пароль (регистр букв важен).");
                        }

                        // A 200 page without a password prompt gives Unauthorized, and this kind
                        // is not cached by ProbeAsync.
                        return (ShareProbeKind.Unauthorized,
                            $"Сервер {_link.Host} отказал в доступе к файлам (HTTP {status}), хотя страница ссылки открывается. " +
                            "Возможно, для ссылки запрещено скачивание, или сервер временно блокирует этот компьютер после неудачных попыток — подождите 5–10 минут и проверьте ещё раз.");
                    default:
                        // Any other status of the share page is reported together with the
                        // original 401/403.
                        return (ShareProbeKind.ServerError, $"Сервер {_link.Host} отказал в доступе (HTTP {status}), страница ссылки ответила HTTP {(int)resp.StatusCode}.");
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                // OperationCanceledException is not caught, so a timeout during this request is
                // handled by the caller's timeout logic.
                return (ShareProbeKind.Unauthorized, $"Сервер {_link.Host} отказал в доступе (HTTP {status}); уточнить причину не удалось: {ex.Message}");
            }
        }

        /// <summary>По конечному URL и содержимому страницы ссылки видно, запрашивает ли она пароль.</summary>
        private static bool IsPasswordPage(string html, Uri? finalUri) =>
            (finalUri != null && finalUri.AbsolutePath.Contains("/authenticate", StringComparison.OrdinalIgnoreCase)) ||
            html.Contains("name=\"password\"", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("publicShareAuth", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("id=\"password-input-form\"", StringComparison.OrdinalIgnoreCase);

        /// <summary>Сырую ошибку связи — в понятную причину <see cref="ShareProbeKind.Network"/> с сообщением.</summary>
        private NextcloudShareException NetworkError(Exception ex)
        {
            // The result is always a Network exception. Only the message varies with the cause,
            // and the original exception stays as InnerException.
            string host = _link.Host;
            if (ex is HttpRequestException http)
            {
                // The error category of HttpRequestException is checked first. Categories not
                // listed fall through to the walk over inner exceptions.
                switch (http.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError:
                        return new NextcloudShareException(ShareProbeKind.Network,
                            "Не удалось найти сервер " + host + " (ошибка DNS). Проверьте подключение к интернету.", null, ex);
                    case HttpRequestError.SecureConnectionError:
                        return new NextcloudShareException(ShareProbeKind.Network,
                            "Не удалось установить защищённое соединение с " + host + ". Проверьте дату и время на компьютере; на старой Windows может не хватать обновлений TLS 1.2.", null, ex);
                    case HttpRequestError.ProxyTunnelError:
                        return new NextcloudShareException(ShareProbeKind.Network,
                            "Прокси-сервер не пропустил соединение с " + host + ". Проверьте настройки прокси.", null, ex);
                }
            }

            // The walk starts with ex itself, so an IOException passed in directly is examined
            // too.
            for (Exception? inner = ex; inner != null; inner = inner.InnerException)
            {
                // A TLS handshake failure gives the same text as SecureConnectionError above.
                if (inner is AuthenticationException)
                {
                    return new NextcloudShareException(ShareProbeKind.Network,
                        "Не удалось установить защищённое соединение с " + host + ". Проверьте дату и время на компьютере; на старой Windows может не хватать обновлений TLS 1.2.", null, ex);
                }

                if (inner is SocketException socketEx)
                {
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            return new NextcloudShareException(ShareProbeKind.Network,
                                "Сервер " + host + " отклонил соединение. Возможно, доступ блокирует брандмауэр или прокси.", null, ex);
                        // These socket codes are DNS lookup failures and get the same text as
                        // NameResolutionError.
                        case SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData:
                            return new NextcloudShareException(ShareProbeKind.Network,
                                "Не удалось найти сервер " + host + " (ошибка DNS). Проверьте подключение к интернету.", null, ex);
                    }
                }
            }

            // Fallback: the original message is kept in the text.
            return new NextcloudShareException(ShareProbeKind.Network, $"Нет связи с сервером {host}: {ex.Message}. Проверьте подключение к интернету.", null, ex);
        }

        /// <summary>
        /// Запуск <paramref name="operation"/> с таймаутом <paramref name="timeout"/>. Срабатывание таймаута
        /// (но не отмена через <paramref name="ct"/>) и ошибки связи превращаются в
        /// <see cref="NextcloudShareException"/> с понятным человеку текстом.
        /// </summary>
        private async Task<T> WithTimeoutAsync<T>(TimeSpan timeout, Func<CancellationToken, Task<T>> operation, CancellationToken ct)
        {
            // Linked to ct, so either the caller or the timer can cancel the operation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try
            {
                // Any other exception type, such as XmlException, InvalidDataException or
                // NextcloudShareException, passes through unchanged.
                return await operation(cts.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw NetworkError(ex);
            }
            catch (IOException ex)
            {
                // An IOException usually comes from a connection broken while a body is being
                // read, so it gets the same treatment as HttpRequestException.
                throw NetworkError(ex);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only when ct itself is not cancelled. A caller's cancellation escapes as the
                // original OperationCanceledException.
                throw new NextcloudShareException(ShareProbeKind.Timeout,
                    $"Сервер {_link.Host} не ответил за {timeout.TotalSeconds:0} с. Проверьте интернет или попробуйте позже.");
            }
        }

        // ---------------------------------------------------------------------
        // XML PROPFIND
        // ---------------------------------------------------------------------

        /// <summary>
        /// Разбор ответа PROPFIND в список <see cref="RemoteEntry"/>: берутся только свойства
        /// из propstat со статусом 2xx; записи вне видимой части ссылки пропускаются.
        /// Пути приводятся к путям относительно папки ссылки.
        /// <paramref name="endpoint"/> — эндпоинт, с которого получен ответ: от него зависит
        /// префикс <c>href</c> в ответе.
        /// </summary>
        private async Task<IReadOnlyList<RemoteEntry>> ParseMultistatusAsync(HttpResponseMessage resp, NextcloudEndpoint endpoint, CancellationToken ct)
        {
            // The whole body is loaded into an XDocument, so a large Depth: infinity answer is
            // held in memory at once.
            await using Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // DTDs are prohibited and no resolver is set, so the parser neither fetches nor
            // expands external entities. Async must be true for XDocument.LoadAsync.
            var settings = new XmlReaderSettings
            {
                Async = true,
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true
            };

            using XmlReader reader = XmlReader.Create(stream, settings);
            XDocument doc = await XDocument.LoadAsync(reader, LoadOptions.None, ct).ConfigureAwait(false);

            // Any other root, including an HTML page that happens to parse, throws XmlException,
            // which callers treat as an unreadable answer.
            if (doc.Root == null || doc.Root.Name != Dav + "multistatus")
            {
                throw new XmlException("в ответе нет d:multistatus");
            }

            // The endpoint root's path is unescaped, matching the unescaped hrefs that
            // HrefToSharePath compares with it.
            string hrefPrefix = Uri.UnescapeDataString((endpoint == NextcloudEndpoint.DavFiles ? _link.DavFilesRoot : _link.WebDavRoot).AbsolutePath);
            var entries = new List<RemoteEntry>();
            int outside = 0;
            foreach (XElement response in doc.Root.Elements(Dav + "response"))
            {
                // A response without an href is skipped silently and is not counted as outside.
                string? href = response.Element(Dav + "href")?.Value;
                if (string.IsNullOrWhiteSpace(href))
                {
                    continue;
                }

                // Two steps: first the endpoint prefix is removed to get the path inside the
                // share, then it is made relative to the link's SubPath. Failing either step
                // counts the record as outside.
                string? sharePath = HrefToSharePath(href, hrefPrefix);
                string? relative = sharePath == null ? null : ToLinkRelative(sharePath);
                if (relative == null)
                {
                    outside++;
                    continue; // запись вне видимой части ссылки
                }

                // One response may carry a 200 propstat for found properties and a 404 propstat
                // for missing ones. Only properties from 2xx propstats are used.
                IReadOnlyList<XElement> props = response.Elements(Dav + "propstat")
                    .Where(ps => IsOkStatus(ps.Element(Dav + "status")?.Value))
                    .SelectMany(ps => ps.Elements(Dav + "prop").Elements())
                    .ToList();
                if (props.Count == 0)
                {
                    continue; // запись без успешно полученных свойств (например 404 в propstat)
                }

                XElement? resourceType = props.FirstOrDefault(p => p.Name == Dav + "resourcetype");
                // A resource counts as a folder exactly when resourcetype contains d:collection. A
                // missing resourcetype makes it a file.
                bool isFolder = resourceType?.Element(Dav + "collection") != null;
                // null for a missing property and for an empty element such as <d:getetag/>.
                string? PropValue(XName name) => props.FirstOrDefault(p => p.Name == name) is { IsEmpty: false } p ? p.Value : null;
                long? size = null;
                // For files, getcontentlength is used, then oc:size. For folders only oc:size is
                // used, because getcontentlength has no meaning there. Negative or unparsable
                // values give null.
                if (!isFolder)
                {
                    size = ParseLong(PropValue(Dav + "getcontentlength")) ?? ParseLong(PropValue(Oc + "size"));
                }
                else
                {
                    size = ParseLong(PropValue(Oc + "size"));
                }

                // The root takes displayname, falling back to the last segment of its share path.
                // Others take the last segment of the relative path: "/docs/a.txt" gives "a.txt".
                string name = relative == "/" ? PropValue(Dav + "displayname") ?? LastSegment(sharePath!) : LastSegment(relative);
                entries.Add(new RemoteEntry(relative, name, isFolder, size,
                    ParseHttpDate(PropValue(Dav + "getlastmodified")),
                    NormalizeETag(PropValue(Dav + "getetag")),
                    PropValue(Oc + "fileid"),
                    PropValue(Dav + "getcontenttype")));
            }

            if (outside > 0)
            {
                Log($"В ответе сервера пропущено записей с непонятным путём: {outside}.");
            }

            return entries;
        }

        /// <summary>
        /// Путь записи внутри ссылки по её <c>href</c>: отрезается префикс запрошенного эндпоинта,
        /// а если его нет — известный маркер WebDAV-адреса ссылки. <c>null</c> — путь не распознан.
        /// </summary>
        private string? HrefToSharePath(string href, string hrefPrefix)
        {
            // An absolute href is reduced to its path, so host and scheme don't matter. An
            // unparsable absolute URL is rejected.
            string h = href.Trim();
            if (h.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(h, UriKind.Absolute, out Uri? uri))
                {
                    return null;
                }

                h = uri.AbsolutePath;
            }

            string raw;
            try
            {
                // Hrefs are unescaped, so "%20" and the like compare equal to the decoded prefix.
                // On UriFormatException the text is kept as it is.
                raw = Uri.UnescapeDataString(h);
            }
            catch (UriFormatException)
            {
                raw = h;
            }

            string? sharePathRaw = null;
            // The requested endpoint's prefix is tried first, ignoring case.
            if (raw.StartsWith(hrefPrefix, StringComparison.OrdinalIgnoreCase))
            {
                sharePathRaw = raw[hrefPrefix.Length..];
            }
            else if (raw.Equals(hrefPrefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                sharePathRaw = "";           // запрошенный путь — сам корень ссылки
            }
            else
            {
                // Fallback when the href uses a different form than the requested endpoint: the
                // first marker of either endpoint found anywhere in the path cuts off everything
                // before it.
                foreach (string frame in new[] { "/public.php/dav/files/" + _link.Token, "/public.php/webdav" })
                {
                    int marker = raw.IndexOf(frame, StringComparison.OrdinalIgnoreCase);
                    if (marker >= 0)
                    {
                        sharePathRaw = raw[(marker + frame.Length)..];
                        break;
                    }
                }
            }

            if (sharePathRaw == null)
            {
                return null;
            }

            try
            {
                // NormalizePath is the same normalisation the public methods apply. Its
                // ArgumentException marks a path the record is skipped for.
                return NextcloudShareLink.NormalizePath(sharePathRaw);
            }
            catch (ArgumentException)
            {
                return null; // недопустимый путь (например, с «../») — запись пропускается
            }
        }

        private string? ToLinkRelative(string sharePath)
        {
            // Maps a share path to a path relative to the linked subfolder. It returns null for
            // paths outside that folder.
            string folderPath = _link.SubPath;
            if (folderPath == "/")
            {
                // With no subfolder the share path is already relative to the link.
                return sharePath;
            }

            if (string.Equals(sharePath, folderPath, StringComparison.Ordinal))
            {
                return "/";
            }

            // With SubPath "/Photos": "/Photos/trip/a.jpg" gives "/trip/a.jpg" and "/Photos" gives
            // "/". "/PhotosOld/x" gives null, because the prefix must end with a slash.
            return sharePath.StartsWith(folderPath + "/", StringComparison.Ordinal)
                ? sharePath[folderPath.Length..]
                : null;
        }

        private static string LastSegment(string path)
        {
            // Trailing slashes are trimmed first: "/a/b/" gives "b", and "/" gives an empty
            // string.
            string trimmed = path.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        }

        private static bool IsOkStatus(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return true; // статуса нет — свойства считаются полученными
            }

            // The status line is "HTTP/1.1 200 OK": the second word must have three characters and
            // start with '2'. "HTTP/1.1 404 Not Found" fails, and a value with a single word fails
            // too.
            string[] parts = status.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 && parts[1].Length == 3 && parts[1][0] == '2';
        }

        // ---------------------------------------------------------------------
        // Разбор свойств
        // ---------------------------------------------------------------------

        private static long? ParseLong(string? value)
        {
            // Missing, blank, unparsable and negative values all give null, so a bad size reads as
            // unknown instead of wrong.
            if (!long.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long result) || result < 0)
            {
                return null;
            }

            return result;
        }

        private static DateTimeOffset? ParseHttpDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string trimmed = value.Trim();
            const DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal;
            // The RFC 1123 form used by HTTP dates ("r") is tried first, then a general invariant
            // parse. A value without an offset is taken as UTC.
            if (DateTimeOffset.TryParseExact(trimmed, "r", CultureInfo.InvariantCulture, styles, out DateTimeOffset exact))
            {
                return exact;
            }

            if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, styles, out DateTimeOffset parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>ETag без префикса слабого ETag <c>W/</c> и без кавычек; <c>null</c> — ETag пустой.</summary>
        public static string? NormalizeETag(string? etag)
        {
            if (string.IsNullOrWhiteSpace(etag))
            {
                return null;
            }

            string value = etag.Trim();
            // W/"abc" becomes abc, so a weak tag compares equal to the strong tag with the same
            // value. A value of only quotes becomes null.
            if (value.StartsWith("W/", StringComparison.Ordinal))
            {
                value = value[2..];
            }

            // Only double quotes at the ends are removed; inner characters stay as they are.
            value = value.Trim('"');
            return value.Length > 0 ? value : null;
        }

        // ---------------------------------------------------------------------

        /// <summary>Текст для человека про размер файла с единицами измерения (Б, КБ, МБ, ГБ).</summary>
        public static string FormatSize(long bytes)
        {
            // The ru-RU culture gives a comma as the decimal separator: 1536 bytes becomes "1,5
            // КБ", and 1023 stays "1023 Б".
            CultureInfo ru = CultureInfo.GetCultureInfo("ru-RU");

            if (bytes < 1024)
            {
                return $"{bytes} Б";
            }

            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024.0).ToString("0.#", ru) + " КБ";
            }

            if (bytes < 1024L * 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024)).ToString("0.#", ru) + " МБ";
            }

            // Gigabytes get two decimal places, while KB and MB get one.
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", ru) + " ГБ";
        }

        /// <summary>Приставка « из &lt;размер&gt;» или пустая строка, если размер неизвестен.</summary>
        private static string OfTotal(long? total) => total is { } known ? " из " + FormatSize(known) : "";

        /// <summary>Процент <c>done/total</c> (0..100), или -1, если <c>total</c> неизвестен.</summary>
        private static int Percent(long done, long? total) =>
            total is > 0 ? (int)Math.Min(100, done * 100 / total!.Value) : -1;

        /// <summary>
        /// Every log message goes through here. A throwing sink is ignored, so logging never
        /// changes the outcome of a probe or download.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                _log?.Invoke(message);
            }
            catch
            {
                // журнал не должен обрывать ни проверку, ни загрузку
            }
        }

        private static void DeleteQuietly(string file)
        {
            try
            {
                // A missing file is not an error. A locked or protected file stays on disk, and a
                // later PrepareResume checks it again.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // не удалось удалить — не повод рушить загрузку
            }
        }

        private static PartMeta? ReadMeta(string metaFile)
        {
            try
            {
                // Deserialize can also return null, for example for the JSON literal null.
                // PrepareResume treats that like a missing metadata file.
                return File.Exists(metaFile) ? JsonSerializer.Deserialize<PartMeta>(File.ReadAllText(metaFile), MetaJson) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // сведения о недокачанной части повреждены — лучше скачать заново, чем ошибка
                return null;
            }
        }

        private static void WriteMeta(string metaFile, PartMeta meta)
        {
            // Written as UTF-8 without a BOM, replacing any previous content of the file.
            File.WriteAllText(metaFile, JsonSerializer.Serialize(meta, MetaJson), new UTF8Encoding(false));
        }
    }
}
