using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoDex.Services;

/// <summary>
/// Самообновление: манифест update-lite.json с сервера обновлений, скачивание пакета
/// (новый EvvoDexLite.exe) с проверкой размера и SHA-256 и замена exe после выхода процесса.
///
/// Адрес сервера берётся из (первое, что есть):
///   1. переменной окружения DORVILOR_UPDATE_URL;
///   2. адреса по умолчанию.
///
/// Манифест: { "version": "1.4.0", "changelog": "…", "url": "пакет (относительно манифеста)",
///   "size": байты, "sha256": "hex", "minVersion": "наименьшая версия, с которой ставится" (необязательно) }.
/// </summary>
public sealed class AppUpdateService
{
    public const string DefaultUrl = "https://update.service.example/";
    public const string UrlEnvVar = "DORVILOR_UPDATE_URL";

    private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);

    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        // The manifest has its own short timeout; this one only bounds a stalled package download.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EvvoDexLite/" + AppVersion.Current);
        return http;
    }

    /// <summary>Адрес сервера обновлений. Переменная окружения перекрывает адрес по умолчанию.</summary>
    public static Uri ResolveBaseUri(Action<string>? log = null)
    {
        var fromEnv = Environment.GetEnvironmentVariable(UrlEnvVar)?.Trim();
        if (!string.IsNullOrEmpty(fromEnv))
        {
            if (Uri.TryCreate(fromEnv.EndsWith('/') ? fromEnv : fromEnv + "/", UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                return uri;
            log?.Invoke($"{UrlEnvVar} задана неверно («{fromEnv}») — использую адрес по умолчанию.");
        }
        return new Uri(DefaultUrl);
    }

    /// <summary>Обновление, если есть и проходит проверки манифеста; иначе null.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(Action<string>? log)
    {
        var result = await CheckForUpdateDetailedAsync(log).ConfigureAwait(false);
        return result.Info;
    }

    public async Task<UpdateCheckResult> CheckForUpdateDetailedAsync(Action<string>? log = null)
    {
        var manifestUri = new Uri(ResolveBaseUri(log), AppIdentity.UpdateManifestFileName);
        string body;
        try
        {
            using var cts = new CancellationTokenSource(ManifestTimeout);
            using var resp = await Http.GetAsync(manifestUri, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return Failed(log, $"сервер обновлений ответил HTTP {(int)resp.StatusCode}");
            body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Failed(log, "сервер обновлений не ответил за " + ManifestTimeout.TotalSeconds + " с");
        }
        catch (Exception ex)
        {
            return Failed(log, ex.Message);
        }

        Version? version, minVersion = null;
        string changelog, url, sha256;
        long size;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            string? Str(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            if (!Version.TryParse(Str("version"), out version))
                return Failed(log, "в манифесте нет версии");
            // ToString(3) in the callers needs three components.
            if (version.Build < 0) version = new Version(version.Major, version.Minor, 0);
            if (Str("minVersion") is { } min && !Version.TryParse(min, out minVersion))
                return Failed(log, "неверная minVersion в манифесте: " + min);
            changelog = Str("changelog") ?? "";
            url = Str("url") ?? "";
            sha256 = Str("sha256") ?? "";
            size = root.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
        }
        catch (Exception ex)
        {
            return Failed(log, "неверный формат манифеста: " + ex.Message);
        }

        var current = AppVersion.Parsed;
        if (version <= current)
        {
            log?.Invoke($"Установлена последняя версия ({current.ToString(3)}).");
            return new UpdateCheckResult(UpdateCheckStatus.UpToDate);
        }

        if (minVersion != null && current < minVersion)
            return Rejected(log, $"Обновление {version.ToString(3)} ставится только на версию {minVersion} и новее, установлена {current.ToString(3)}. Скачайте установщик вручную.");
        if (!Uri.TryCreate(manifestUri, url, out var packageUri) || string.IsNullOrEmpty(url)
            || (packageUri.Scheme != Uri.UriSchemeHttps && packageUri.Scheme != Uri.UriSchemeHttp))
            return Rejected(log, $"Манифест обновления {version.ToString(3)} без адреса пакета — обновление отклонено.");
        if (sha256.Length != 64 || !IsHex(sha256))
            return Rejected(log, $"Манифест обновления {version.ToString(3)} без SHA-256 пакета — обновление отклонено.");

        log?.Invoke($"Доступна версия {version.ToString(3)} (установлена {current.ToString(3)}).");
        return new UpdateCheckResult(UpdateCheckStatus.Available, new UpdateInfo(version, changelog, size, packageUri, sha256));
    }

    /// <summary>
    /// Скачивает пакет, сверяет размер и SHA-256, спрашивает <paramref name="canApplyUpdateHandler"/>
    /// прямо перед запуском замены (false → Postponed) и запускает замену EvvoDexLite.exe после
    /// выхода этого процесса (Applied — вызывающий завершает программу).
    /// </summary>
    public async Task<UpdateApplyResult> DownloadAndApplyAsync(UpdateInfo info, Action<string>? logHandler, Action<int>? progressHandler,
        Action<string>? detailProgressHandler, Func<bool>? canApplyUpdateHandler, CancellationToken cancellationToken = default)
    {
        var ver = info.NewVersion.ToString(3);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppIdentity.DataFolder, "update");
        var package = Path.Combine(dir, "EvvoDexLite-" + ver + ".exe");
        bool started = false;
        try
        {
            Directory.CreateDirectory(dir);
            logHandler?.Invoke("Скачивание обновления " + ver + ": " + info.PackageUri);
            detailProgressHandler?.Invoke("скачивание");
            using var resp = await Http.GetAsync(info.PackageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                logHandler?.Invoke($"Пакет обновления: HTTP {(int)resp.StatusCode}.");
                return UpdateApplyResult.Failed;
            }

            long total = resp.Content.Headers.ContentLength ?? info.SizeBytes;
            long done = 0;
            int lastPct = -1;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var dst = File.Create(package))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await dst.WriteAsync(buf.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
                    sha.AppendData(buf, 0, n);
                    done += n;
                    int pct = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        progressHandler?.Invoke(pct);
                    }
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            detailProgressHandler?.Invoke("проверка контрольной суммы");
            if (info.SizeBytes > 0 && done != info.SizeBytes)
            {
                logHandler?.Invoke($"Пакет обновления: размер {done} байт, в манифесте {info.SizeBytes}. Установка отменена.");
                return UpdateApplyResult.Failed;
            }
            var hash = Convert.ToHexString(sha.GetHashAndReset());
            if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                logHandler?.Invoke("Пакет обновления: SHA-256 не совпадает с манифестом. Установка отменена.");
                return UpdateApplyResult.Failed;
            }

            // Перепроверка прямо перед запуском: касса могла подключиться за время скачивания.
            if (canApplyUpdateHandler != null && !canApplyUpdateHandler())
            {
                logHandler?.Invoke("Обновление " + ver + " скачано, установка отложена.");
                return UpdateApplyResult.Postponed;
            }
            cancellationToken.ThrowIfCancellationRequested();

            detailProgressHandler?.Invoke("запуск установки");
            StartReplacement(package, Path.Combine(AppContext.BaseDirectory, AppIdentity.UpdateExeFileName));
            started = true;
            logHandler?.Invoke("Установка " + ver + " запущена — exe заменится после выхода программы.");
            return UpdateApplyResult.Applied;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            logHandler?.Invoke("Скачивание обновления " + ver + " отменено.");
            return UpdateApplyResult.Canceled;
        }
        catch (Exception ex)
        {
            logHandler?.Invoke("Обновление " + ver + " не установлено: " + ex.Message);
            return UpdateApplyResult.Failed;
        }
        finally
        {
            // The started replacement copies the package after exit and removes it itself.
            if (!started)
                try { File.Delete(package); } catch { }
        }
    }

    /// <summary>
    /// Скрытый PowerShell ждёт выхода этого процесса (под живым exe файл не заменить),
    /// копирует пакет поверх exe, удаляет пакет и запускает программу.
    /// </summary>
    private static void StartReplacement(string package, string target)
    {
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        var script =
            $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            $"for ($i = 0; $i -lt 30; $i++) {{ try {{ Copy-Item -LiteralPath {Q(package)} -Destination {Q(target)} -Force -ErrorAction Stop; break }} catch {{ Start-Sleep 1 }} }}; " +
            $"Remove-Item -LiteralPath {Q(package)} -ErrorAction SilentlyContinue; " +
            $"Start-Process -FilePath {Q(target)}";
        var psi = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", script })
            psi.ArgumentList.Add(arg);
        Process.Start(psi);
    }

    private static bool IsHex(string s)
    {
        foreach (var c in s)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    private static UpdateCheckResult Failed(Action<string>? log, string reason)
    {
        log?.Invoke("Проверка обновлений не удалась: " + reason);
        return new UpdateCheckResult(UpdateCheckStatus.Failed, Message: reason);
    }

    private static UpdateCheckResult Rejected(Action<string>? log, string message)
    {
        log?.Invoke(message);
        return new UpdateCheckResult(UpdateCheckStatus.Rejected, Message: message);
    }
}
