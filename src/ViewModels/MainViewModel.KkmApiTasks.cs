/*
 * Runs a background loop that polls the cash-register (KKM) service for tasks, executes them and
 * reports results for the register identified by RNM and INN. Each pass builds credentials from
 * the connected register, or else from the last one saved in settings, plus a token from the token
 * vault or its plain settings copy. It then resends saved results, runs tasks deferred earlier and
 * asks for the next task. Tasks either print correction receipts on the device or export a
 * period's receipts from the FN archive. Results that cannot be sent, and export answers still
 * waiting for the archive, are kept as files in a per-RNM pending folder and handled on later
 * passes. The loop, the UI commands and disposal share the token, the remembered register key, the
 * rejected-task set, the error and config streaks and a lazily created client guarded by a lock.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Utils;

namespace EvvoDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    // ==================== Сервис ККМ: опрос задач, выполнение, ответы ====================

    // Задача выгрузки чеков за период (args: from, to — yyyy-MM-dd) из архива ФН.
    private const string ChecksTaskType = "checks";

    /// <summary>
    /// Must run before the loop can do anything: it loads the enabled flag and environment, creates
    /// the token commands and starts the loop on the thread pool. If settings cannot be read, the
    /// failure is only logged and the fields keep their current values. Any environment value that
    /// IsTestEnvironment does not accept becomes "prod".
    /// </summary>
    private void InitKkmApi()
    {
        try
        {
            var s = new AppSettingsStore(AppIdentity.DataFolder).Load();
            _kkmApiEnabled = s.KkmApiEnabled;
            _kkmApiEnvironment = KkmApiClient.IsTestEnvironment(s.KkmApiEnvironment) ? "test" : "prod";
        }
        catch (Exception ex)
        {
            Log("Сервис ККМ: настройки не прочитались: " + ex.Message);
        }

        CopyKkmApiTokenCommand = new RelayCommand(CopyKkmApiToken);
        ImportKkmApiTokenCommand = new RelayCommand(ImportKkmApiToken);
        // The loop's task is discarded, so the loop itself handles every exception except the
        // cancellation it exits on. DisposeKkmApi cancels through the same source.
        var ct = _kkmApiCts.Token;
        _ = Task.Run(() => KkmApiLoopAsync(ct));
    }

    private void CopyKkmApiToken()
    {
        // An empty token means none has been loaded or entered for the current register yet, so
        // there is nothing to copy.
        if (_kkmApiToken.Length == 0)
        {
            BusyText = "Токена сервиса ККМ пока нет.";
            return;
        }
        try
        {
            // Clipboard calls can throw when the clipboard is held elsewhere, so a failure is only
            // logged and BusyText stays unchanged.
            Clipboard.SetText(_kkmApiToken);
            BusyText = "Токен сервиса ККМ скопирован в буфер обмена.";
        }
        catch (Exception ex) { Log("Сервис ККМ: копирование токена EX: " + ex.Message); }
    }

    private void ImportKkmApiToken()
    {
        // Tokens are stored per RNM, so without a connected register there is no key to store the
        // pasted token under.
        if (CurrentRnm() == null)
        {
            BusyText = "Подключите ККМ: токен хранится для её РНМ.";
            return;
        }
        try
        {
            // Сеттер проверяет токен, пишет его в хранилище и будит опрос.
            KkmApiToken = Clipboard.GetText();
        }
        catch (Exception ex) { Log("Сервис ККМ: вставка токена из буфера EX: " + ex.Message); }
    }

    private void DisposeKkmApi()
    {
        // Cancel is wrapped so that calling this after the cancellation source has been disposed
        // does not throw. The client is then dropped so no request outlives the view model.
        try { _kkmApiCts.Cancel(); } catch (ObjectDisposedException) { }
        ResetKkmApiClient();
    }

    private void ResetKkmApiClient()
    {
        // The client is swapped out under the lock but disposed outside it, so other threads are
        // never blocked on Dispose. The next GetKkmApiClient call builds a fresh client.
        KkmApiClient? old;
        lock (_kkmApiClientLock)
        {
            old = _kkmApiClient;
            _kkmApiClient = null;
        }
        old?.Dispose();
    }

    private KkmApiClient GetKkmApiClient()
    {
        lock (_kkmApiClientLock)
        {
            // Created on first use; its base URI comes from the environment at that moment, so an
            // environment change only takes effect after ResetKkmApiClient.
            return _kkmApiClient ??= new KkmApiClient(CurrentKkmApiBaseUri());
        }
    }

    private Uri CurrentKkmApiBaseUri() => KkmApiClient.ResolveBaseUri(_kkmApiEnvironment, Log);

    /// <summary>
    /// «РНМ ИНН токен» для заголовка authorization. РНМ и ИНН — подключённой ККМ, без подключения —
    /// последней подключавшейся (KkmApiLastKkt), чтобы задачи приходили и тогда; токен — из памяти
    /// или из хранилища токенов. null — чего-то нет (состояние сервиса говорит, чего).
    /// </summary>
    private KkmApiCredentials? TryBuildKkmApiCredentials()
    {
        // A connected register takes priority; the saved last register is only a fallback, so
        // tasks can still arrive while nothing is connected.
        var connected = TryBuildKktIdentity();
        var kkt = connected;
        AppSettings? settings = null;
        if (kkt == null)
        {
            settings = new AppSettingsStore(AppIdentity.DataFolder).Load();
            var last = settings.KkmApiLastKkt;
            // Both RNM and INN must be present after Clean; if either is null, the pass sets the
            // waiting state and does not poll.
            if (Clean(last?.Rnm) == null || Clean(last?.Inn) == null)
            {
                SetKkmApiState(KkmApiState.WaitingKkt, "Жду подключения ККМ: нужны её РНМ и ИНН.");
                return null;
            }
            kkt = new KktIdentity(last!.Rnm.Trim(), last.Inn.Trim(), last.Fn, last.Address, last.Ofd);
        }
        // The key joins RNM and INN with a space, e.g. RNM "123" and INN "456" give "123 456". A
        // different key clears the in-memory token so the previous register's token is never sent.
        var key = kkt.Rnm + " " + kkt.Inn;
        if (key != _kkmRememberedKey)
        {
            // Другая ККМ — токен прежней ей не подходит.
            _kkmRememberedKey = key;
            _kkmApiToken = "";
            // Only a register that is actually connected is saved as the last one; the fallback
            // identity came from that saved entry in the first place.
            if (connected != null)
                SaveKkmApiSettings(s => s.KkmApiLastKkt = new KkmApiLastKkt { Rnm = connected.Rnm, Inn = connected.Inn, Fn = connected.Fn, Address = connected.Address, Ofd = connected.Ofd });
        }

        if (_kkmApiToken.Length == 0)
        {
            string? plain = null;
            (settings ??= new AppSettingsStore(AppIdentity.DataFolder).Load()).KkmApiTokens?.TryGetValue(kkt.Rnm, out plain);
            switch (KkmTokenVault.TryRead(kkt.Rnm, out var token, out var error))
            {
                case KkmTokenVault.ReadResult.Found:
                    _kkmApiToken = token!;
                    _kkmTokenVaultErrorLogged = null;
                    // Removal is not forced here, so RemoveTokenFromSettings keeps the plain copy
                    // during the transition period unless it is stale.
                    RemoveTokenFromSettings(kkt.Rnm, token!, false);
                    break;
                case KkmTokenVault.ReadResult.NotFound:
                    // Токен прежних версий лежал в файле настроек открытым текстом — переносим в хранилище.
                    if (!string.IsNullOrWhiteSpace(plain) && KkmTokenVault.Write(kkt.Rnm, plain.Trim(), out _))
                    {
                        _kkmApiToken = plain.Trim();
                        Log("Сервис ККМ: токен РНМ " + kkt.Rnm + " перенесён из файла настроек в хранилище токенов.");
                        RemoveTokenFromSettings(kkt.Rnm, _kkmApiToken, false);
                    }
                    break;
                default:
                    // The vault error is logged only when its text changes, so a persistent
                    // failure does not flood the log on every poll.
                    if (_kkmTokenVaultErrorLogged != error)
                    {
                        _kkmTokenVaultErrorLogged = error;
                        Log("Сервис ККМ: хранилище токенов недоступно (РНМ " + kkt.Rnm + "): " + error);
                    }
                    // На время перехода в настройках остаётся копия токена — ею и работаем.
                    if (string.IsNullOrWhiteSpace(plain))
                    {
                        SetKkmApiState(KkmApiState.TokenUnavailable, "Хранилище токенов недоступно: " + error);
                        return null;
                    }
                    // The vault cannot be read but a plain copy exists, so the plain copy is used
                    // and polling continues.
                    _kkmApiToken = plain.Trim();
                    break;
            }
            // This runs on the loop thread, so the property change is marshalled to the UI
            // dispatcher to let bindings show the loaded token.
            if (_kkmApiToken.Length > 0)
                _uiDispatcher.BeginInvoke(() => OnPropertyChanged(nameof(KkmApiToken)));
        }

        // Reached when the vault has no token and there is no plain copy to migrate.
        if (_kkmApiToken.Length == 0)
        {
            SetKkmApiState(KkmApiState.TokenUnavailable, "Нет токена сервиса ККМ для РНМ " + kkt.Rnm + " — вставьте его в настройках.");
            return null;
        }
        return new KkmApiCredentials(kkt.Rnm, kkt.Inn, _kkmApiToken);
    }

    /// <summary>
    /// Убирает открытую копию токена из файла настроек, когда токен в хранилище. Без force копия
    /// живёт KkmTokenTransition с переноса (запасная, если хранилище не прочитается), если только
    /// она не устарела — не совпадает с токеном хранилища.
    /// </summary>
    private void RemoveTokenFromSettings(string rnm, string token, bool force)
    {
        // _kkmTokenCleaned remembers RNMs whose settings need no further checks in this session,
        // which avoids reloading settings on every pass.
        if (_kkmTokenCleaned.Contains(rnm))
            return;
        try
        {
            var store = new AppSettingsStore(AppIdentity.DataFolder);
            var s = store.Load();
            // On a read failure nothing is saved and the RNM is not marked as cleaned, so the next
            // call tries again.
            if (s.IsReadFailure)
                return;
            // No plain copy for this RNM, so there is nothing to remove now or later.
            if (s.KkmApiTokens == null || !s.KkmApiTokens.TryGetValue(rnm, out var plain))
            {
                _kkmTokenCleaned.Add(rnm);
                return;
            }
            // A missing or malformed timestamp parses to null, which means the transition period
            // has not started yet.
            DateTime? movedAt = DateTime.TryParseExact(s.KkmApiTokensMovedAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m) ? m : null;
            // The copy is removed if forced, if it differs from the vault token after trimming
            // (stale), or if the transition period since the move has passed. For example, vault
            // "abc" with settings " abc " is kept; settings "old" is removed at once.
            if (force || plain.Trim() != token || (movedAt != null && DateTime.Now - movedAt.Value >= KkmTokenTransition))
            {
                s.KkmApiTokens.Remove(rnm);
                store.Save(s);
                _kkmTokenCleaned.Add(rnm);
                Log("Сервис ККМ: открытая копия токена РНМ " + rnm + " убрана из файла настроек.");
            }
            else if (movedAt == null)
            {
                s.KkmApiTokensMovedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                store.Save(s);
            }
        }
        catch (Exception ex)
        {
            Log("Сервис ККМ: очистка токена в настройках EX: " + ex.Message);
        }
    }

    // ---------- цикл опроса ----------

    private async Task KkmApiLoopAsync(CancellationToken ct)
    {
        // Each iteration picks the environment's default interval, does at most one poll pass and
        // then waits. The pass can replace the wait with zero, the same interval or a backoff.
        while (!ct.IsCancellationRequested)
        {
            var wait = KkmApiClient.IsTestEnvironment(_kkmApiEnvironment) ? TestPollInterval : ProdPollInterval;
            try
            {
                if (!_kkmApiEnabled)
                {
                    SetKkmApiState(KkmApiState.Off, "Опрос задач выключен.");
                    // While polling is disabled, the flag is rechecked after IdleCheckInterval so
                    // that turning it on is picked up without a restart.
                    wait = IdleCheckInterval;
                }
                else if (_nightRunActive)
                {
                    // Ночной прогон сам досылает итоги и берёт задачи.
                    wait = IdleCheckInterval;
                }
                else
                {
                    wait = await PollKkmApiOnceAsync(wait, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log("Сервис ККМ: цикл опроса EX: " + ex.Message);
                SetKkmApiState(KkmApiState.Error, "Ошибка программы: " + ex.Message);
                // An unexpected exception grows the error streak, so repeated failures wait
                // longer, up to MaxErrorBackoff.
                wait = Backoff(wait, ++_kkmApiErrorStreak, MaxErrorBackoff);
            }

            try
            {
                // A zero wait starts the next pass immediately. Otherwise the wait on _kkmApiWake
                // can end early when it is signalled, and cancellation during the wait ends the
                // loop.
                if (wait > TimeSpan.Zero)
                    await _kkmApiWake.WaitAsync(wait, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private static TimeSpan Backoff(TimeSpan interval, int streak, TimeSpan max)
    {
        // The delay doubles per streak step and the exponent is capped at 16. For example, a
        // 30-second interval with streak 3 gives 30 × 8 = 240 seconds, and the result is then
        // limited to max.
        var t = interval * Math.Pow(2, Math.Min(streak, 16));
        return t < max ? t : max;
    }

    /// <summary>Один проход опроса; возвращает паузу до следующего.</summary>
    private async Task<TimeSpan> PollKkmApiOnceAsync(TimeSpan interval, CancellationToken ct)
    {
        // TryBuildKkmApiCredentials has already set the reason in the state, so the pass simply
        // retries after the normal interval.
        var creds = TryBuildKkmApiCredentials();
        if (creds == null)
            return interval;

        var client = GetKkmApiClient();
        // The marker file means the FN archive is incomplete, so export answers that are waiting
        // for the archive are not rebuilt on this pass unless their wait limit has run out.
        var archiveReady = !File.Exists(Path.Combine(PendingResultsDir(creds.Rnm), ArchiveIncompleteMarker));
        // Earlier results go out before any new task is taken. A network failure while sending
        // them stops the pass and backs off.
        if (!await FlushPendingResultsAsync(client, creds, ct, archiveReady).ConfigureAwait(false))
        {
            SetKkmApiState(KkmApiState.Error, "Нет связи с сервисом ККМ: итоги прошлых задач не отправлены.");
            return Backoff(interval, ++_kkmApiErrorStreak, MaxErrorBackoff);
        }

        // Отложенные задачи — как только их ККМ подключена и свободна.
        if (CurrentRnm() == creds.Rnm && !_busy && !_correctionWindowOpen)
        {
            foreach (var deferred in LoadDeferredTasks(creds.Rnm))
                await RunKkmTaskAsync(client, creds, deferred.Id, ct, preParsed: deferred).ConfigureAwait(false);
        }

        var res = await client.GetNextTaskAsync(creds, ct).ConfigureAwait(false);
        switch (res.Status)
        {
            // A task that cannot be taken backs off with the error streak. A successful run resets
            // that streak and polls again at once, because more tasks may be queued.
            case KkmNextTaskStatus.HasTask:
                // Задачу, которую не удаётся взять, спрашиваем всё реже.
                if (!await RunKkmTaskAsync(client, creds, res.TaskId!, ct).ConfigureAwait(false))
                    return Backoff(interval, ++_kkmApiErrorStreak, MaxErrorBackoff);
                _kkmApiErrorStreak = 0;
                // Следующая задача может ждать — спрашиваем сразу.
                return TimeSpan.Zero;
            case KkmNextTaskStatus.NoTask:
                _kkmApiErrorStreak = 0;
                SetKkmApiState(KkmApiState.Online, "Подключено, задач нет.");
                return interval;
            // Binding, token and disabled-register problems back off on a separate config streak
            // and cap, so they do not inflate the network error backoff.
            case KkmNextTaskStatus.NotBound:
                SetKkmApiState(KkmApiState.NotBound, "ККМ (РНМ " + creds.Rnm + ") ещё не привязана к локации — привяжите её в личном кабинете.");
                return Backoff(interval, ++_kkmApiConfigStreak, MaxConfigBackoff);
            case KkmNextTaskStatus.Unauthorized:
                SetKkmApiState(KkmApiState.Error, "Сервис не принял токен ККМ (РНМ " + creds.Rnm + "): " + res.Error);
                return Backoff(interval, ++_kkmApiConfigStreak, MaxConfigBackoff);
            case KkmNextTaskStatus.Disabled:
                SetKkmApiState(KkmApiState.Off, "ККМ (РНМ " + creds.Rnm + ") отключена в сервисе.");
                return Backoff(interval, ++_kkmApiConfigStreak, MaxConfigBackoff);
            default:
                SetKkmApiState(KkmApiState.Error, "Сервис ККМ недоступен: " + res.Error);
                return Backoff(interval, ++_kkmApiErrorStreak, MaxErrorBackoff);
        }
    }

    // ---------- выполнение задачи ----------

    /// <summary>
    /// Берёт задачу (если она не взята раньше — preParsed), выполняет и отправляет итог. false —
    /// задачу не удалось взять. Задача с чеками коррекции без подключённой и свободной ККМ
    /// откладывается на диск; ответ на выгрузку чеков при неполном архиве ждёт на диске.
    /// </summary>
    private async Task<bool> RunKkmTaskAsync(KkmApiClient client, KkmApiCredentials creds, string taskId, CancellationToken ct, KkmTask? preParsed = null)
    {
        // Task ids the service refused earlier in this session are not taken again. Deferred tasks
        // skip this check because they were already taken.
        if (preParsed == null && _kkmApiRejectedTasks.Contains(taskId))
        {
            SetKkmApiState(KkmApiState.Error, "Сервис снова выдаёт задачу #" + taskId + ", которую отклонил.");
            return false;
        }

        var task = preParsed;
        if (task == null)
        {
            try
            {
                task = await client.TakeTaskAsync(creds, taskId, ct).ConfigureAwait(false);
            }
            catch (KkmApiException ex)
            {
                // Only refusals of the task itself are remembered. Token, timeout and rate-limit
                // errors leave the task eligible for a later retry.
                if (IsTaskRefusal(ex))
                    _kkmApiRejectedTasks.Add(taskId);
                SetKkmApiState(KkmApiState.Error, "Задачу #" + taskId + " не удалось взять: " + ex.Message);
                return false;
            }
        }

        SetKkmApiState(KkmApiState.Running, $"Выполняю задачу #{task.Id} ({task.Type})…");
        string output;
        byte[]? file = null;
        string? fileName = null;
        try
        {
            // Correction tasks, period exports and unknown types each produce a JSON output; an
            // unknown type is answered with an error output rather than left untaken.
            if (CorrectionChecksTask.IsCorrectionTask(task.Type))
            {
                var answer = await RunCorrectionTaskAsync(creds, task, ct).ConfigureAwait(false);
                // Null means the task was deferred to disk; true is returned so the poller does
                // not back off.
                if (answer == null)
                    return true;
                output = answer;
            }
            else if (string.Equals(task.Type, ChecksTaskType, StringComparison.OrdinalIgnoreCase))
            {
                // Missing args make args null, so the "from" lookup fails and the task is answered
                // with a date error.
                var args = task.Args.ValueKind == JsonValueKind.Undefined ? null : JsonNode.Parse(task.Args.GetRawText());
                var from = ParseIsoDate(args?["from"]) ?? throw new KkmTaskDateException("нет даты from (yyyy-MM-dd).");
                var to = ParseIsoDate(args?["to"]) ?? throw new KkmTaskDateException("нет даты to (yyyy-MM-dd).");
                // The period must be ordered and must not end after today; for example, a "from"
                // later than "to" becomes an error output naming both dates.
                if (from > to || to > DateTime.Today)
                    throw new KkmTaskDateException($"неверный период {from:yyyy-MM-dd} — {to:yyyy-MM-dd}.");
                // The upload file name embeds RNM and both dates, e.g.
                // checks_123_<from>_<to>.json, and the rebuild record keeps everything needed to
                // rebuild the answer later.
                var rebuild = new PendingRebuild(task.Type, from, to, $"checks_{creds.Rnm}_{from:yyyy-MM-dd}_{to:yyyy-MM-dd}.json", task.RawInput);
                var answer = TryBuildChecksAnswer(creds.Rnm, rebuild, giveUp: false);
                // The archive is not complete for the period, so the request is parked on disk and
                // FlushPendingResultsAsync builds and sends the answer on a later pass.
                if (answer == null)
                {
                    SaveArchiveWait(creds.Rnm, task.Id, rebuild);
                    SetKkmApiLastTask($"#{task.Id} выгрузка чеков {from:dd.MM.yyyy}–{to:dd.MM.yyyy}: жду архив ФН ({DateTime.Now:dd.MM HH:mm})");
                    return true;
                }
                (output, file, fileName) = answer.Value;
            }
            else
            {
                output = TaskOutput(false, "неизвестный тип задачи «" + task.Type + "»", 0, task.Type);
            }
        }
        catch (Exception ex) when (ex is KkmTaskException or KkmTaskDateException)
        {
            output = TaskOutput(false, ex.Message, 0, task.Type);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log("Сервис ККМ: задача #" + task.Id + " EX: " + ex);
            output = TaskOutput(false, "ошибка программы: " + ex.Message, 0, task.Type);
        }

        // Итог есть — отложенная задача больше не выполняется; неотправленный итог ждёт в pending.
        if (preParsed != null)
            DeleteDeferredTask(creds.Rnm, task.Id);
        CompleteOutcome outcome;
        try
        {
            // If cancelled mid-send, the output is saved for resending and the cancellation is
            // rethrown to stop the loop.
            outcome = await CompleteKkmTaskAsync(client, creds, task.Id, output, file, fileName, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            SavePendingResult(creds.Rnm, task.Id, output, file, fileName);
            throw;
        }
        // A rejected result blocks the task id for the session, and a failed one is saved as
        // pending. Sent and probably-delivered results need no further action.
        if (outcome.Kind == CompleteKind.Rejected)
        {
            _kkmApiRejectedTasks.Add(task.Id);
            Log("Сервис ККМ: итог задачи #" + task.Id + " сервис отклонил: " + outcome.Error?.Message);
        }
        else if (outcome.Kind == CompleteKind.Failed)
        {
            SavePendingResult(creds.Rnm, task.Id, output, file, fileName);
        }

        // The output always comes from TaskOutput, so it contains "state" and "checksCount", plus
        // "reason" on errors. That is enough for the last-task summary.
        var sent = JsonNode.Parse(output);
        SetKkmApiLastTask($"#{task.Id} {task.Type}: " + (sent?["state"]?.ToString() == "success"
            ? "выполнена, чеков " + sent["checksCount"]
            : "ошибка — " + sent?["reason"]) + $" ({DateTime.Now:dd.MM HH:mm})");
        return true;
    }

    // Отказ сервиса именно от задачи (4xx), а не от токена/ККМ и не «повторите позже».
    private static bool IsTaskRefusal(KkmApiException ex) =>
        ex.StatusCode is >= 400 and < 500 and not (401 or 403 or 408 or 410 or 429);

    // Вывод задачи: {"state","reason","checksCount","type"}.
    private static string TaskOutput(bool success, string? reason, int checksCount, string type)
    {
        // "reason" is written only for failures with a non-empty reason; "checksCount" and "type"
        // are always present. For example, (false, "x", 0, "checks") gives
        // {"state":"error","reason":"x","checksCount":0,"type":"checks"}.
        var o = new JsonObject { ["state"] = success ? "success" : "error" };
        if (!success && !string.IsNullOrEmpty(reason))
            o["reason"] = reason;
        o["checksCount"] = checksCount;
        o["type"] = type;
        return o.ToJsonString(OutputJsonOptions);
    }

    /// <summary>
    /// Отправка итога; после сбоя связи — ещё одна попытка. Отказ на повторе после сбоя связи
    /// значит, что первая попытка, скорее всего, дошла.
    /// </summary>
    private async Task<CompleteOutcome> CompleteKkmTaskAsync(KkmApiClient client, KkmApiCredentials creds, string taskId,
        string output, byte[]? file, string? fileName, CancellationToken ct)
    {
        // At most two attempts are made. Only a failure with no HTTP status on the first attempt
        // is retried, after two seconds. A status error, or a second failure, returns Failed.
        var networkFailure = false;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await client.CompleteTaskAsync(creds, taskId, output, file, fileName, ct).ConfigureAwait(false);
                return new CompleteOutcome(CompleteKind.Sent, null, networkFailure);
            }
            catch (KkmApiException ex) when (IsTaskRefusal(ex))
            {
                // A refusal after an earlier network failure most likely means the first attempt
                // arrived, so it is reported as ProbablyDelivered rather than Rejected and the
                // task id is not blocked.
                return new CompleteOutcome(networkFailure ? CompleteKind.ProbablyDelivered : CompleteKind.Rejected, ex, networkFailure);
            }
            catch (KkmApiException ex)
            {
                // The flag stays set once a failure without a status has been seen;
                // FlushPendingResultsAsync uses it to tell lost connectivity from service errors.
                networkFailure |= ex.StatusCode == null;
                if (ex.StatusCode != null || attempt > 0)
                {
                    Log("Сервис ККМ: итог задачи #" + taskId + " не отправлен: " + ex.Message);
                    return new CompleteOutcome(CompleteKind.Failed, ex, networkFailure);
                }
                await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Чеки коррекции из задачи — так же, как их пробивает окно коррекций: при тех же условиях
    /// (активация, часы, подписка, ФФД), смена закрывается и открывается заново, чеки по очереди,
    /// затем Z-отчёт. null — задача отложена: ККМ не подключена, её активация ещё проверяется,
    /// касса занята или открыто окно коррекций.
    /// </summary>
    private async Task<string?> RunCorrectionTaskAsync(KkmApiCredentials creds, KkmTask task, CancellationToken ct)
    {
        // Defer saves the already-taken task to disk, reports why it is waiting and returns null,
        // which the caller treats as handled.
        string? Defer(KkmApiState state, string why)
        {
            SaveDeferredTask(creds.Rnm, task);
            SetKkmApiState(state, $"Задача #{task.Id} ждёт: {why}.");
            SetKkmApiLastTask($"#{task.Id} {task.Type}: отложена — {why} ({DateTime.Now:dd.MM HH:mm})");
            return null;
        }

        // Args are parsed before any deferral, so a malformed task fails at once instead of being
        // stored to wait.
        var checks = CorrectionChecksTask.Parse(task.Args);
        if (CurrentRnm() != creds.Rnm)
            return Defer(KkmApiState.WaitingKkt, "ККМ не подключена");
        if (_correctionWindowOpen)
            return Defer(KkmApiState.Busy, "открыто окно коррекций");

        // Внутри ночного прогона касса уже занята им.
        var ownBusy = !_nightRunFlow.Value;
        if (ownBusy && !await TryEnterKkmTaskBusyAsync($"Сервис ККМ: чеки коррекции, задача #{task.Id}…", ct).ConfigureAwait(false))
            return Defer(KkmApiState.Busy, "касса занята другой операцией");
        try
        {
            // Условия — уже при занятой кассе: пока задача ждала, могли подключить другую ККМ,
            // открыть окно коррекций или сменить активацию/подписку.
            if (CurrentRnm() != creds.Rnm)
                return Defer(KkmApiState.WaitingKkt, "ККМ не подключена");
            if (Volatile.Read(ref _activationLookupsPending) > 0)
                return Defer(KkmApiState.WaitingKkt, "идёт проверка активации");
            if (_correctionWindowOpen)
                return Defer(KkmApiState.Busy, "открыто окно коррекций");
            // Conditions are checked in order and the first failing one becomes the reason. These
            // refusals are answered as errors at once rather than deferred, unlike the connection
            // and busy cases.
            var refusal = !IsActivated ? "нет активации ККМ"
                : _clockTampered ? "часы ПК переведены назад — коррекции заблокированы"
                : !IsSubscriptionActive || !HasCorrectionsSubscription ? "нет подписки на чеки коррекции"
                : CheckFfdBeforeCorrections(checks.Select(c => c.ReceiptType).ToList(), out var ffdError) != FfdCorrectionsCheck.Ok ? ffdError
                : null;
            if (refusal != null)
            {
                Log($"Сервис ККМ: задача #{task.Id} (чеки коррекции) не выполнена: {refusal}.");
                return TaskOutput(false, refusal, 0, task.Type);
            }
            return await PrintCorrectionChecksAsync(task, checks, ct).ConfigureAwait(false);
        }
        finally
        {
            // The busy state is left only if this call entered it.
            if (ownBusy)
                await LeaveKkmTaskBusyAsync().ConfigureAwait(false);
        }
    }

    private async Task<string> PrintCorrectionChecksAsync(KkmTask task, List<CorrectionReceiptRequest> checks, CancellationToken ct)
    {
        int printed = 0;
        string? error = null;
        try
        {
            // An open shift is closed first, so the corrections go into a freshly opened shift.
            // Any failure in closing or opening sets error, and then no receipts are printed.
            if (string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase))
            {
                _snap = await _kkt.CloseShiftAndRefreshAsync(Log).ConfigureAwait(false);
                if (!string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
                    error = "не удалось закрыть смену перед коррекциями";
            }
            if (error == null)
            {
                _snap = await _kkt.OpenShiftIfClosedAsync(Log).ConfigureAwait(false);
                if (!string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase))
                    error = "не удалось открыть смену для коррекций";
            }
            for (var i = 0; error == null && i < checks.Count; i++)
            {
                // Программа закрывается: уже напечатанные чеки войдут в итог, а не напечатаются снова.
                if (ct.IsCancellationRequested)
                {
                    error = "прервано: программа закрывается";
                    break;
                }
                var req = checks[i];
                // Each request is told whether the register supports FFD 1.2 or higher, using the
                // current snapshot.
                req.IsFfd12OrHigher = _snap.IsFfd12OrHigher;
                var result = CorrectionSendResult.Success;
                try
                {
                    if (await _kkt.PrintCorrectionReceiptAsync(req, Log).ConfigureAwait(false))
                        printed++;
                    else
                    {
                        result = CorrectionSendResult.DriverError;
                        // Setting error ends the loop, because the loop condition requires error
                        // to be null; the receipts printed before it still count.
                        error = $"чек {i + 1}: " + (LastKktErrorFriendly is { Length: > 0 } kkt ? kkt : "ошибка драйвера/ККТ");
                    }
                }
                catch (PaperOutException ex)
                {
                    result = CorrectionSendResult.PaperOut;
                    error = $"чек {i + 1}: " + LibFptrErrors.Format(44, ex.Message);
                }
                // Every attempted receipt is archived with its outcome. Without ExternalId the id
                // is "<task>-<n>", e.g. the second receipt of task 57 is "57-2".
                _correctionArchive.Append(DateTime.Now, req.ExternalId ?? $"{task.Id}-{i + 1}", req.Amount, result, error ?? "Успешно");
            }
        }
        finally
        {
            // Как окно коррекций: после чеков — Z-отчёт, даже если печать прервалась.
            _snap = await _kkt.CloseShiftAndRefreshAsync(Log).ConfigureAwait(false);
            await UiInvokeAsync(() => { RaiseAll(); RebuildNotices(); }).ConfigureAwait(false);
            await SmartUpdateToCloudAsync().ConfigureAwait(false);
            _previousSnap = CloneSnap(_snap);
            await SyncCorrectionLogToCloudAsync().ConfigureAwait(false);
        }

        Log($"Сервис ККМ: задача #{task.Id} — чеков коррекции напечатано {printed} из {checks.Count}" + (error == null ? "." : "; " + error));
        // On failure the reason includes progress; for example, with 3 receipts and the second
        // failing it reads "напечатано 1 из 3; чек 2: …", and checksCount is 1.
        return error == null
            ? TaskOutput(true, null, printed, task.Type)
            : TaskOutput(false, $"напечатано {printed} из {checks.Count}; {error}", printed, task.Type);
    }

    // ---------- выгрузка чеков за период из архива ФН ----------

    /// <summary>
    /// Ответ на выгрузку чеков: чеки дней периода из архива ФН файлом upload. null — в архиве
    /// не хватает дня периода (или он помечен неполным), и ответ ещё может подождать; после
    /// RebuildWaitLimit (giveUp) — ответ с ошибкой.
    /// </summary>
    private (string Output, byte[]? File, string? FileName)? TryBuildChecksAnswer(string rnm, PendingRebuild r, bool giveUp)
    {
        // DayFiles maps each archived day to its file, and the lookups below use that map.
        var files = ChecksUploadTask.DayFiles(ChecksUploadTask.ArchiveDir(rnm));
        var missing = new List<string>();
        // Пока ждать ещё можно, первый же недостающий день решает: ответ ждёт.
        if (File.Exists(Path.Combine(PendingResultsDir(rnm), ArchiveIncompleteMarker)))
        {
            if (!giveUp)
                return null;
            missing.Add("архив ФН не дописан");
        }
        var checks = new JsonArray();
        JsonNode? ofd = null;
        // Every day from From to To inclusive is checked, so a three-day period gives three
        // iterations.
        for (var day = r.From.Date; day <= r.To.Date; day = day.AddDays(1))
        {
            JsonObject? root = null;
            var state = "ok";
            // A day from today onwards is not closed yet. A day with no file is missing. A file
            // whose "unread" array is non-empty is still being reread. Only the last check parses
            // the file, so root stays null for the first two states.
            if (day >= DateTime.Today)
                state = "not-closed";
            else if (!files.TryGetValue(day, out var path))
                state = "not-in-folder";
            else if ((root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject)?["unread"] is JsonArray { Count: > 0 })
                state = "rereading";
            // Any incomplete day makes the answer wait, or, on give-up, is recorded and skipped so
            // the remaining days are still checked.
            if (IncompleteDayStates.Contains(state))
            {
                if (!giveUp)
                    return null;
                missing.Add($"{day:dd.MM.yyyy} {state}");
                continue;
            }
            // The OFD block is taken from the first complete day that has one.
            ofd ??= root?["Ofd"]?.DeepClone();
            foreach (var c in root?["Checks"] as JsonArray ?? new JsonArray())
            {
                if (c?.DeepClone() is not JsonObject check)
                    continue;
                FnCheckJsonExportService.NormalizeCheckForService(check);
                checks.Add(check);
            }
        }

        // Any missing item turns the whole answer into an error output with no file; partial
        // receipt lists are never sent.
        if (missing.Count > 0)
            return (TaskOutput(false, "архив ФН за период неполный: " + string.Join(", ", missing), 0, r.Type), null, null);
        var body = new JsonObject { ["Ofd"] = ofd, ["Checks"] = checks };
        // On success the upload is {"Ofd","Checks"} encoded as UTF-8, and checksCount equals the
        // number of receipts gathered.
        return (TaskOutput(true, null, checks.Count, r.Type), Encoding.UTF8.GetBytes(body.ToJsonString(OutputJsonOptions)), r.FileName);
    }

    // Ответ ждёт архив: что собрать (.rebuild.json) и с какого времени ждёт (.wait-archive).
    private void SaveArchiveWait(string rnm, string taskId, PendingRebuild rebuild)
    {
        try
        {
            var dir = PendingResultsDir(rnm);
            Directory.CreateDirectory(dir);
            // The file names use a sanitized form of the id, so the raw id is kept in ".id" for
            // sending later.
            var baseName = Path.Combine(dir, SafeTaskId(taskId));
            File.WriteAllText(baseName + ".id", taskId, new UTF8Encoding(false));
            File.WriteAllText(baseName + ".rebuild.json", JsonSerializer.Serialize(rebuild), new UTF8Encoding(false));
            // The wait file is written only once, because its write time marks when waiting began
            // and FlushPendingResultsAsync uses it for the give-up limit.
            if (!File.Exists(baseName + WaitArchive))
                File.WriteAllText(baseName + WaitArchive, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), new UTF8Encoding(false));
            Log($"Сервис ККМ: задача #{taskId} (выгрузка чеков {rebuild.From:dd.MM.yyyy}–{rebuild.To:dd.MM.yyyy}) ждёт полного архива ФН.");
        }
        catch (Exception ex)
        {
            Log("Сервис ККМ: не удалось сохранить ожидание задачи #" + taskId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Досылает сохранённые итоги задач этой ККМ; ответы, ждавшие архива, собираются, когда
    /// archiveReady (или ждать дольше нельзя). Принятые и отклонённые сервисом, а также
    /// просроченные и исчерпавшие попытки итоги удаляются. false — была ошибка связи.
    /// </summary>
    private async Task<bool> FlushPendingResultsAsync(KkmApiClient client, KkmApiCredentials creds, CancellationToken ct, bool archiveReady)
    {
        var dir = PendingResultsDir(creds.Rnm);
        if (!Directory.Exists(dir))
            return true;

        // Each waiting export is rebuilt once the archive is ready, or forced to an error answer
        // once it has waited longer than RebuildWaitLimit.
        foreach (var wait in Directory.GetFiles(dir, "*" + WaitArchive))
        {
            var baseName = wait[..^WaitArchive.Length];
            var giveUp = DateTime.UtcNow - File.GetLastWriteTimeUtc(wait) > RebuildWaitLimit;
            if (!archiveReady && !giveUp)
                continue;
            try
            {
                var rebuild = JsonSerializer.Deserialize<PendingRebuild>(File.ReadAllText(baseName + ".rebuild.json"))!;
                // Still incomplete while waiting is allowed; the wait files stay for a later pass.
                if (TryBuildChecksAnswer(creds.Rnm, rebuild, giveUp) is not { } answer)
                    continue;
                // The built answer becomes an ordinary pending result, and only after that are the
                // rebuild and wait files removed. A failure between these steps is logged and the
                // wait files stay.
                SavePendingResult(creds.Rnm, PendingTaskId(baseName), answer.Output, answer.File, answer.FileName);
                File.Delete(baseName + ".rebuild.json");
                File.Delete(wait);
            }
            catch (Exception ex)
            {
                Log("Сервис ККМ: ответ из архива ФН не собран (" + Path.GetFileName(baseName) + "): " + ex.Message);
            }
        }

        // Pending results are sent oldest first, by write time.
        foreach (var outFile in Directory.GetFiles(dir, "*.output.json").OrderBy(File.GetLastWriteTimeUtc))
        {
            var baseName = outFile[..^".output.json".Length];
            var taskId = PendingTaskId(baseName);
            // A missing or unparsable attempts file counts as zero attempts.
            var attempts = File.Exists(baseName + ".attempts") && int.TryParse(File.ReadAllText(baseName + ".attempts"), out var a) ? a : 0;
            // A result is dropped for a task rejected this session, after PendingMaxAttempts
            // service failures, or when it is older than PendingMaxAge.
            if (_kkmApiRejectedTasks.Contains(taskId) || attempts >= PendingMaxAttempts
                || DateTime.UtcNow - File.GetLastWriteTimeUtc(outFile) > PendingMaxAge)
            {
                Log($"Сервис ККМ: итог задачи #{taskId} больше не отправляю (попыток {attempts}).");
                DropPending(baseName);
                continue;
            }

            var output = File.ReadAllText(outFile, Encoding.UTF8);
            var file = File.Exists(baseName + ".upload") ? File.ReadAllBytes(baseName + ".upload") : null;
            var name = File.Exists(baseName + ".name") ? File.ReadAllText(baseName + ".name", Encoding.UTF8) : null;
            var outcome = await CompleteKkmTaskAsync(client, creds, taskId, output, file, name, ct).ConfigureAwait(false);
            // A network failure ends the flush at once, leaving the rest for later and making the
            // caller back off. A failure with a service response only increments the attempts
            // counter.
            if (outcome.Kind == CompleteKind.Failed)
            {
                // Попытки считаются только по ответам сервиса; без связи итог ждёт до PendingMaxAge.
                if (outcome.NetworkFailureSeen)
                    return false;
                File.WriteAllText(baseName + ".attempts", (attempts + 1).ToString(CultureInfo.InvariantCulture));
                continue;
            }
            // Rejected, sent and probably-delivered results are all removed from the pending
            // folder.
            if (outcome.Kind == CompleteKind.Rejected)
                _kkmApiRejectedTasks.Add(taskId);
            Log($"Сервис ККМ: итог задачи #{taskId} " + (outcome.Kind == CompleteKind.Rejected ? "сервис отклонил: " + outcome.Error?.Message : "дослан."));
            DropPending(baseName);
        }
        return true;
    }

    /// <summary>
    /// The stored raw id is preferred; without it the file name serves as the id.
    /// </summary>
    private static string PendingTaskId(string baseName) =>
        File.Exists(baseName + ".id") ? File.ReadAllText(baseName + ".id", Encoding.UTF8).Trim() : Path.GetFileName(baseName);

    /// <summary>
    /// DeletePending runs first, then each extra file is removed separately and individual failures
    /// are ignored.
    /// </summary>
    private static void DropPending(string baseName)
    {
        DeletePending(baseName);
        foreach (var ext in PendingExtraExts)
        {
            try { if (File.Exists(baseName + ext)) File.Delete(baseName + ext); } catch { /* best-effort */ }
        }
    }
}
