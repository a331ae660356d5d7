/*
 * Tracks the register service's connection state and status text for the UI, and rate-limits the
 * log lines written when that state changes. Work for the register is kept on disk in one folder
 * per registration number: task results still to be resent, tasks deferred while the register is
 * disconnected, and a marker saying the fiscal archive is incomplete. A 30-second dispatcher timer
 * starts at most one automatic night run per night. The run closes cash programs, connects to the
 * register, closes the shift, syncs the fiscal archive and runs deferred and server tasks; its
 * finally blocks then disconnect the register and restart the programs. The run shares the _busy
 * flag with other register operations: it waits for the flag to clear, takes it on the UI thread,
 * and releases it before disconnecting.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Services.NightRun;
using EvvoDex.Utils;

namespace EvvoDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    // Все изменения состояния сервиса проходят через эту точку: триггеры никогда не ждут воркер.
    private void SetKkmApiState(MainViewModel.KkmApiState state, string text)
    {
        // Only Online and Running count as online; every other state leaves the failure streak and
        // the log throttle table as they are.
        var onLine = state == MainViewModel.KkmApiState.Online || state == MainViewModel.KkmApiState.Running;
        // Самовосстановление: как только ККМ снова в сети, счётчик «провалов настройки» обнуляется.
        if (onLine)
        {
            // This reset runs on every online report, including repeats with unchanged text,
            // because it comes before the early return below.
            this._kkmApiConfigStreak = 0;
            // Clearing the throttle table means that after a reconnection the next change to any
            // state is logged at once, even if the same state and text were logged shortly before.
            lock (this._kkmApiLogSeen) { this._kkmApiLogSeen.Clear(); }
        }

        // When both state and text are unchanged, nothing is logged and no UI notification is
        // queued.
        if (this._kkmApiState == state && this._kkmApiStatusText == text)
        {
            return;
        }

        // A change of text alone still updates the fields and the UI below, but it skips the log
        // block.
        var stateChanged = this._kkmApiState != state;
        this._kkmApiState = state;
        this._kkmApiStatusText = text;

        // В журнал пишем только СМЕНУ СОСТОЯНИЯ, и по одному разу на связку «состояние + текст»
        // в час — иначе петля опроса забивает api-log.txt. UI-статус обновляется всегда.
        if (stateChanged)
        {
            // For example, state Online with text "Подключено, задач нет." gives the key
            // "Online|Подключено, задач нет.".
            var key = state.ToString() + "|" + text;
            string? logMessage = null;
            lock (this._kkmApiLogSeen)
            {
                var now = DateTime.Now;
                // A missing key leaves seen at its default, so Suppressed is 0 and no repeat
                // suffix is added. Example with a repeat window W: a line is logged at time t, and
                // two more changes to the same key before t+W only raise Suppressed to 2. The
                // first change at or after t+W is written with the count 2, and the window
                // restarts.
                if (!this._kkmApiLogSeen.TryGetValue(key, out var seen) || (now - seen.First) >= MainViewModel.KkmApiRepeatLogEvery)
                {
                    // The token is never written to the log. Only its fingerprint appears, and the
                    // server text is included only when a token is set.
                    logMessage = $"Сервис ККМ: {state} — {text}"
                        + (this._kkmApiToken.Length > 0
                            ? $" [сервер {this.KkmApiServerText}, токен #{MainViewModel.TokenFingerprint(this._kkmApiToken)}]"
                            : " [токена ККМ нет]")
                        + (seen.Suppressed > 0 ? $" (за прошлый час повторялось {seen.Suppressed} раз)" : "");
                    // Storing (now, 0) starts a new window from this written line and clears the
                    // suppressed count.
                    this._kkmApiLogSeen[key] = (now, 0);
                }
                else
                {
                    // The window start is kept as it was, so suppression ends a fixed time after
                    // the last written line, not after the last suppressed one.
                    this._kkmApiLogSeen[key] = (seen.First, seen.Suppressed + 1);
                }
            }
            // Log is called after the lock is released, so logging never runs while _kkmApiLogSeen
            // is locked.
            if (logMessage != null)
            {
                this.Log(logMessage);
            }
        }

        // BeginInvoke queues the notifications and returns, so a caller on a worker thread does
        // not wait for the UI thread. The fields are already set above, so the getters return the
        // new values when the notifications run.
        this._uiDispatcher.BeginInvoke(() =>
        {
            this.OnPropertyChanged(nameof(this.KkmApiStatus));
            this.OnPropertyChanged(nameof(this.KkmApiStatusLevel));
            this.OnPropertyChanged(nameof(this.KkmApiStatusText));
        });
    }

    // В журнал идёт не сам токен, а только первые 8 hex-символов его SHA-256.
    private static string TokenFingerprint(string token)
    {
        // SHA-256 gives 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
        // characters. The fingerprint is the first eight of them, that is, the first four bytes.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(hash).Substring(0, 8);
    }

    private void SetKkmApiLastTask(string text)
    {
        this._kkmApiLastTaskText = text;
        // The field is written before the notification is queued, so the binding reads the new
        // text.
        this._uiDispatcher.BeginInvoke(() => this.OnPropertyChanged(nameof(this.KkmApiLastTaskText)));
    }

    // Читает настройки сервиса с диска и вносит в них правку, сохраняя остальные ключи файла.
    private void SaveKkmApiSettings(Action<AppSettings> change)
    {
        try
        {
            // Each call loads the current file, applies one change and saves it, so other keys
            // keep whatever is on disk. A failure in load, change or save is only logged, and the
            // property that called this keeps its new in-memory value even if the file was not
            // updated.
            var store = new AppSettingsStore(AppIdentity.DataFolder);
            var s = store.Load();
            change(s);
            store.Save(s);
        }
        catch (Exception ex)
        {
            this.Log("Сервис ККМ: сохранение настроек EX: " + ex.Message);
        }
    }

    private static string? Clean(string? s)
    {
        // For example, "  - " trims to "-" and gives null, "  abc " gives "abc", and null stays
        // null.
        var t = s?.Trim();
        return string.IsNullOrEmpty(t) || t == "-" ? null : t;
    }

    /// <summary>
    /// A string longer than LiveLogCapacity is cut to exactly that many characters and an ellipsis
    /// is appended, so the result is one character longer than the capacity.
    /// </summary>
    private static string Shorten(string s) =>
        s.Length > MainViewModel.LiveLogCapacity ? s.Substring(0, MainViewModel.LiveLogCapacity) + "…" : s;

    // ==================== Отложенные задачи (ККМ не подключена) ====================
    // Пока ККМ не подключена, задачу сохраняют на диск и выполняют при ближайшем подключении
    // или в ночном прогоне. Файлы по РНМ, живут в %APPDATA%\EvvoDexLite\kkm-pending.

    private static string PendingResultsDir(string rnm)
    {
        // Only letters and digits are kept, so "0001 2345-67" becomes the folder "0001234567". A
        // null RNM, or one with no letters or digits, maps to "unknown", and all such registers
        // share that folder.
        var digits = new string((rnm ?? "").Where(char.IsLetterOrDigit).ToArray());
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppIdentity.DataFolder, "kkm-pending", digits.Length == 0 ? "unknown" : digits);
    }

    // Метка «архив ФН неполный» в папке РНМ: пока она есть, выгрузку чеков сервису воркер не отвечает.
    private const string ArchiveIncompleteMarker = "archive-incomplete.txt";

    private void SetArchiveIncomplete(string rnm, bool incomplete, string reason)
    {
        try
        {
            // The marker sits in the same per-RNM folder as the pending and deferred files.
            var path = Path.Combine(PendingResultsDir(rnm), ArchiveIncompleteMarker);
            if (incomplete)
            {
                // The folder is created only when a marker is written. Clearing a marker for a
                // folder that does not exist simply finds no file.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The content is the local time in invariant format followed by the reason,
                // written with no byte order mark. Marking the same register again overwrites the
                // earlier time and reason.
                File.WriteAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + reason, new UTF8Encoding(false));
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            // File errors are logged and swallowed, so the caller continues whether or not the
            // marker changed.
            this.Log("Архив ФН: метка неполного архива EX: " + ex.Message);
        }
    }

    // Имя файла из id задачи: только безопасные символы.
    private static string SafeTaskId(string taskId) =>
        new((taskId ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());

    /// <summary>
    /// All files for one result share a base name made from the sanitized task id. The optional
    /// .upload bytes and .name come first, then .id holding the unsanitized id and .output.json.
    /// Because .id keeps the real id, replacing characters in the file name does not lose it.
    /// DeletePending removes the same four suffixes.
    /// </summary>
    private void SavePendingResult(string rnm, string taskId, string outputJson, byte[]? file, string? fileName)
    {
        try
        {
            var dir = PendingResultsDir(rnm);
            Directory.CreateDirectory(dir);
            var baseName = Path.Combine(dir, SafeTaskId(taskId));
            if (file != null)
            {
                File.WriteAllBytes(baseName + ".upload", file);
                // If no file name is given, the upload is recorded under the name "checks.json".
                File.WriteAllText(baseName + ".name", fileName ?? "checks.json", new UTF8Encoding(false));
            }
            File.WriteAllText(baseName + ".id", taskId, new UTF8Encoding(false));
            File.WriteAllText(baseName + ".output.json", outputJson, new UTF8Encoding(false));
            this.Log("Сервис ККМ: результат задачи #" + taskId + " сохранён — отправлю повторно при следующем опросе.");
        }
        catch (Exception ex)
        {
            // When saving fails, only this log line remains, and the result is not kept for a
            // later resend.
            this.Log("Сервис ККМ: не удалось сохранить результат задачи #" + taskId + " для повтора: " + ex.Message);
        }
    }

    // Отложенная задача: сохраняются id и RawInput, дата записи — очерёдность.
    private void SaveDeferredTask(string rnm, KkmTask task)
    {
        try
        {
            var dir = PendingResultsDir(rnm);
            Directory.CreateDirectory(dir);
            var baseName = Path.Combine(dir, SafeTaskId(task.Id));
            // Deferred tasks use their own suffixes, so one base name can hold a deferred copy and
            // a pending result at the same time without either overwriting the other.
            File.WriteAllText(baseName + ".deferred.id", task.Id, new UTF8Encoding(false));
            File.WriteAllText(baseName + ".deferred.json", task.RawInput, new UTF8Encoding(false));
            this.Log($"Сервис ККМ: задача #{task.Id} ({task.Type}) отложена — ККМ отключена, выполню после подключения или ночью.");
        }
        catch (Exception ex)
        {
            this.Log("Сервис ККМ: не удалось отложить задачу #" + task.Id + ": " + ex.Message);
        }
    }

    // Отложенные — в порядке записи.
    private List<KkmTask> LoadDeferredTasks(string rnm)
    {
        // The list comes back empty when the folder is missing or enumeration fails, so the caller
        // then runs nothing.
        var list = new List<KkmTask>();
        try
        {
            var dir = PendingResultsDir(rnm);
            if (!Directory.Exists(dir))
            {
                return list;
            }

            // Tasks are ordered by last write time in UTC. Rewriting a deferred file therefore
            // moves that task to the end of the queue.
            foreach (var full in Directory.EnumerateFiles(dir, "*.deferred.json").OrderBy(File.GetLastWriteTimeUtc))
            {
                // A file that cannot be read or parsed is skipped (and kept), so the tasks after it
                // still run.
                try
                {
                    // Removing the suffix gives the base name of the sibling id file. For example,
                    // "...\abc_1.deferred.json" gives "...\abc_1".
                    var baseName = full.Substring(0, full.Length - ".deferred.json".Length);
                    // Without an id file, the id falls back to the file name, which is the
                    // sanitized form and may differ from the server id when characters were
                    // replaced.
                    var id = File.Exists(baseName + ".deferred.id")
                        ? File.ReadAllText(baseName + ".deferred.id", Encoding.UTF8).Trim()
                        : Path.GetFileName(baseName);
                    list.Add(KkmApiClient.ParseTask(id, File.ReadAllText(full, Encoding.UTF8)));
                }
                catch (Exception ex)
                {
                    this.Log("Сервис ККМ: отложенная задача " + Path.GetFileName(full) + " не прочитана: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            this.Log("Сервис ККМ: чтение отложенных задач EX: " + ex.Message);
        }
        return list;
    }

    /// <summary>
    /// The base name is built the same way as in SaveDeferredTask, so the id passed here must be
    /// the same one used there.
    /// </summary>
    private void DeleteDeferredTask(string rnm, string taskId)
    {
        var baseName = Path.Combine(PendingResultsDir(rnm), SafeTaskId(taskId));
        foreach (var suffix in new[] { ".deferred.json", ".deferred.id" })
        {
            // Each file is deleted on its own and errors are ignored. A .deferred.json that could
            // not be deleted stays behind and is loaded again on the next run.
            try { if (File.Exists(baseName + suffix)) { File.Delete(baseName + suffix); } } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// baseName is the full path without a suffix, with the folder and the sanitized id already
    /// combined, as built in SavePendingResult.
    /// </summary>
    private static void DeletePending(string baseName)
    {
        foreach (var suffix in new[] { ".output.json", ".upload", ".name", ".id" })
        {
            try { if (File.Exists(baseName + suffix)) { File.Delete(baseName + suffix); } } catch { /* best-effort */ }
        }
    }

    // ==================== Ночной прогон (смена, архив ФН, задачи сервиса) ====================
    // Ночью (до 06:00): закрыть кассовые программы, подключиться к ККМ, закрыть смену, дописать
    // архив чеков ФН, выполнить задачи сервиса, отключиться от ККМ и запустить программы обратно.

    public bool NightRunEnabled
    {
        get => this._nightRunEnabled;
        set
        {
            // Setting the same value returns early, so there is no notification, no settings write
            // and no log line.
            if (this._nightRunEnabled == value)
            {
                return;
            }

            this._nightRunEnabled = value;
            this.OnPropertyChanged(nameof(this.NightRunEnabled));
            // Only NightRunEnabled changes, through a fresh load-modify-save of the settings file.
            this.SaveKkmApiSettings(s => s.NightRunEnabled = value);
            this.Log("Ночной прогон: " + (value ? "включён" : "выключен") + ".");
        }
    }

    public string NightRunStatusText => this._nightRunStatusText;

    public RelayCommand RunNightNowCommand { get; private set; } = null!;

    private void InitNightRun()
    {
        try
        {
            // Settings are read once at startup. If the read fails, the fields keep their defaults
            // and the timer below is still started.
            var s = new AppSettingsStore(AppIdentity.DataFolder).Load();
            this._nightRunEnabled = s.NightRunEnabled;
            this._nightShutdownEnabled = s.NightShutdownEnabled;
            this._nightRunStatusText = string.IsNullOrEmpty(s.NightRunLastDate)
                ? "Ещё не выполнялся."
                : "Последний автоматический прогон: ночь на " + s.NightRunLastDate + ".";
        }
        catch (Exception ex)
        {
            this.Log("Ночной прогон: чтение настроек EX: " + ex.Message);
        }

        // The command can run only when no night run is active, the register is not busy, and the
        // view model is not disposed.
        this.RunNightNowCommand = new RelayCommand(
            () =>
            {
                if (MessageBox.Show(
                        "Запустить ночной прогон сейчас?\n\n\u2022 кассовые программы (1С, Frontol и др.) будут закрыты — несохранённое в них пропадёт;\n\u2022 смена будет закрыта (Z-отчёт) и останется закрытой;\n\u2022 будут выполнены задачи сервиса ККМ (в т.ч. чеки коррекции);\n\u2022 чеки из ФН будут дописаны в архив;\n\u2022 программа отключится от ККМ, кассовые программы запустятся обратно.",
                        "Ночной прогон", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // A manual run never records the night date, so an automatic run can still
                    // take place later the same night.
                    this.RunNightAsync(manual: true);
                }
            },
            () => !this._nightRunActive && !this._busy && !this._disposed);

        // Расписание проверяется каждые 30 с.
        this._nightRunTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // A DispatcherTimer raises Tick on the UI thread, so the attempt counters in the schedule
        // check are read and written only there.
        this._nightRunTimer.Tick += (_, _) => this.CheckNightRunSchedule();
        this._nightRunTimer.Start();
    }

    private void StopNightRun()
    {
        // This only stops the timer; a run already in progress carries on.
        try { this._nightRunTimer?.Stop(); } catch { /* на закрытии */ }
    }

    // Тик расписания: прогон стартует только ночью (до 06:00) и не чаще раза за ночь.
    private void CheckNightRunSchedule()
    {
        // The shutdown check runs on every tick before the early returns, so a disabled or active
        // night run does not hold it back.
        this.CheckNightShutdownSchedule();
        if (this._disposed || !this._nightRunEnabled || this._nightRunActive)
        {
            return;
        }

        var now = DateTime.Now;
        // The window runs from midnight up to NightRunCatchUpUntilHour. With a limit of 6, a tick
        // at 05:59 passes and a tick at 06:00 returns.
        if (now.Hour >= MainViewModel.NightRunCatchUpUntilHour)
        {
            return;
        }

        if (this._correctionWindowOpen)
        {
            // Открыто окно исправления коррекции: ночной прогон закрыл бы программы поверх него.
            return;
        }

        // This is the calendar day on which the tick fires, the same day that a completed run
        // stores from its start time.
        var nightOf = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Дата читается свежо с диска: прогон мог отметиться из копии, загруженной до старта.
        var stored = new AppSettingsStore(AppIdentity.DataFolder).Load();
        // A failed read skips the tick instead of risking a second run. A matching date means a
        // completed automatic run has already taken this night.
        if (stored.IsReadFailure || stored.NightRunLastDate == nightOf)
        {
            return;
        }

        // Не больше трёх попыток за ночь, между попытками — пауза NightRunRetryPause.
        if (this._nightRunAttemptsFor != nightOf)
        {
            // The counter starts again from zero when a new night begins.
            this._nightRunAttemptsFor = nightOf;
            this._nightRunAttempts = 0;
        }

        // Once the limit is reached, no more runs start until the date changes.
        if (this._nightRunAttempts >= MainViewModel.NightRunMaxAttempts)
        {
            return;
        }

        // The pause is measured from the start of the previous attempt. That time is not cleared
        // on a new night, so a first attempt soon after midnight can still wait out a pause begun
        // just before.
        if (this._nightRunLastAttemptAt is { } last && (now - last) < MainViewModel.NightRunRetryPause)
        {
            return;
        }

        // The attempt is counted before the run starts, so a run that fails still uses up an
        // attempt.
        this._nightRunAttempts++;
        this._nightRunLastAttemptAt = now;
        if (this._nightRunAttempts > 1)
        {
            this.Log($"Ночной прогон: попытка {this._nightRunAttempts} из {MainViewModel.NightRunMaxAttempts} этой ночью.");
        }

        // The task is not awaited, so the tick handler returns at once. _nightRunActive, set at
        // the start of the run, makes later ticks return early while the run is going.
        this.RunNightAsync(manual: false);
    }

    private async Task RunNightAsync(bool manual)
    {
        // The flag is checked and set before the first await, so a second call that finds it set
        // returns without doing anything.
        if (this._nightRunActive)
        {
            return;
        }

        var steps = new List<string>();
        // An empty list means the finally block restarts nothing if the run fails before any
        // programs are closed.
        IReadOnlyList<ClosedCashProgram> closed = Array.Empty<ClosedCashProgram>();
        var failed = false;
        var started = DateTime.Now;
        // ct stays None until the token is read inside try, so the cancellation filters below do
        // not match an exception thrown before that.
        var ct = CancellationToken.None;
        this._nightRunActive = true;
        try
        {
            this._nightRunFlow.Value = true;
            this.RaiseNightRunCommand();
            // Cancelling this source, which the catch below reports as the program closing, ends
            // the run through the OperationCanceledException handler.
            ct = this._kkmApiCts.Token;
            if (!manual)
            {
                // Время старта — для ночного выключения; «ККМ подключена» станет true, только когда прогон к ней подключится.
                this.SaveKkmApiSettings(s =>
                {
                    // The start time and connected=false are stored only for automatic runs;
                    // connected becomes true below once the register is reached.
                    s.NightRunStartedAt = started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    s.NightRunKkmConnected = false;
                });
            }

            await UiInvokeAsync(() =>
            {
                // The text is shown through the UI dispatcher; the automatic wording tells staff
                // they may keep working.
                this.BusyText = manual ? "Ночной прогон…" : "Ночной прогон: касса работает не выделенно, сотрудники могут продолжать работу в кассе…";
            }).ConfigureAwait(false);

            this.SetNightRunStatus("Идёт: закрываю кассовые программы…");
            // Идущая выгрузка в «Документы» отменяется, чтобы прогон не ждал её до конца.
            var exportCts = this._checksExportCts;
            if (exportCts != null)
            {
                steps.Add("идёт ручная выгрузка в Документы — останавливаю её");
                try
                {
                    // A source that was already disposed throws ObjectDisposedException, and that
                    // case is ignored.
                    exportCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }

                // An automatic run that had to stop a manual export gives back the attempt it
                // used, so that clash does not count against the nightly limit.
                if (!manual && this._nightRunAttempts > 0)
                {
                    this._nightRunAttempts--;
                }
            }
            // A timeout here throws, so the run ends through the general catch with a failed
            // status before any program is closed.
            if (!await this.WaitNotBusyAsync(MainViewModel.NightRunBusyWait, ct).ConfigureAwait(false))
            {
                throw new InvalidOperationException("касса занята другой операцией дольше 10 минут");
            }

            // The returned list is exactly what the finally block restarts.
            closed = await CashProgramsCloser.CloseAllAsync(this.Log, ct).ConfigureAwait(false);
            steps.Add(closed.Count == 0 ? "кассовых программ не было" : $"закрыто программ: {closed.Count}");

            this.SetNightRunStatus("Идёт: подключаюсь к ККМ…");
            if (!this._snap.IsConnected)
            {
                // ConnectAsync runs on the UI dispatcher. InvokeAsync yields a task wrapping a
                // task, and Unwrap waits for the connection itself.
                await this._uiDispatcher.InvokeAsync(() => this.ConnectAsync()).Task.Unwrap().ConfigureAwait(false);
            }

            // The snapshot is checked again, because a connection attempt can end without a
            // connection.
            if (!this._snap.IsConnected)
            {
                throw new InvalidOperationException("ККМ не найдена — подключиться не удалось");
            }

            steps.Add("ККМ подключена");
            if (!manual)
            {
                this.SaveKkmApiSettings(s =>
                {
                    // Marks that the automatic run actually reached the register.
                    s.NightRunKkmConnected = true;
                });
            }

            // Both checks short-circuit: if the wait times out, TryEnterKkmTaskBusyAsync is not
            // called. Either failure throws before the busy flag is owned.
            if (!await this.WaitNotBusyAsync(MainViewModel.NightRunBusyWait, ct).ConfigureAwait(false) ||
                !await this.TryEnterKkmTaskBusyAsync("Ночной прогон…", ct).ConfigureAwait(false))
            {
                throw new InvalidOperationException("касса занята другой операцией");
            }

            // This flag is set only while this run holds the busy flag, and the inner finally
            // clears it.
            this._nightRunOwnsBusy = true;

            try
            {
                DateTime? openShiftSince = null;
                var archiveComplete = false;

                this.SetNightRunStatus("Идёт: закрываю смену…");
                this.BusyText = "Ночной прогон: закрываю смену…";
                // The token given to Task.Run only prevents the call from starting; it does not
                // interrupt a call that is already running.
                var state = await Task.Run(() => KktChecks.CheckShift(this._kkt.Service, this.Log), ct).ConfigureAwait(false);
                if (state is ShiftState.Opened or ShiftState.Expired)
                {
                    // must be closed even Manually — do not gate by !manual
                    this._snap = await this._kkt.CloseShiftAndRefreshAsync(this.Log).ConfigureAwait(false);
                    // The state is read again after closing rather than trusting the close call,
                    // and failed is set only if it is not Closed.
                    state = await Task.Run(() => KktChecks.CheckShift(this._kkt.Service, this.Log), ct).ConfigureAwait(false);
                    if (state == ShiftState.Closed)
                    {
                        steps.Add("смена закрыта (Z-отчёт)");
                    }
                    else
                    {
                        failed = true;
                        steps.Add("смену закрыть НЕ удалось: " + this._kkt.Service.LastErrorText);
                    }

                    // Смена не закрылась: дни с её открытия в архиве останутся неполными.
                    if (state is ShiftState.Opened or ShiftState.Expired)
                    {
                        DateTime? opened = null;
                        try
                        {
                            opened = await Task.Run(() => KktChecks.TryReadShiftOpenedAt(this._kkt.Service, this.Log), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            // Cancellation goes on to the outer handler; any other error is only
                            // logged, and the date then falls back as below.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            this.Log("Ночной прогон: дата открытия смены не прочиталась: " + ex.Message);
                        }

                        // If the run starts on day D, an open time that is read and has a year of
                        // 2000 or later gives its own date. An unreadable or earlier value gives
                        // D−1.
                        openShiftSince = opened is { Year: >= 2000 } ? opened.Value.Date : started.Date.AddDays(-1);
                        steps.Add($"смена открыта с {openShiftSince:dd.MM.yyyy} — эти дни в архиве останутся неполными");
                    }
                }
                else
                {
                    steps.Add(state == ShiftState.Closed ? "смена уже была закрыта" : "состояние смены не прочиталось");
                }

                // A null identity skips the archive, which leaves archiveComplete false and so
                // turns off server polling below.
                var kkt = this.TryBuildKktIdentity();
                if (kkt is not null)
                {
                    try
                    {
                        this.SetNightRunStatus("Идёт: выгрузка чеков ФН в архив…");
                        // stopAt is the start time plus the budget. noConnect is true because the
                        // register is already connected at this point; openShiftSince passes on
                        // the days that cannot be complete.
                        var sync = await Task.Run(
                            () => ChecksUploadTask.RunSync(
                                this._kkt.Service,
                                kkt.Rnm,
                                kkt.Fn,
                                TimeSpan.Zero,
                                this.Log,
                                default,
                                kkt.Inn,
                                kkt.Address,
                                MainViewModel.Clean(this._snap.PlaceOfSettlement),
                                stopAt: started + this.NightArchiveBudgetFor(manual, started),
                                noConnect: true,
                                openShiftSince: openShiftSince),
                            ct)
                            .ConfigureAwait(false);
                        await this.SyncUnreadDaysToCloudAsync(kkt.Rnm).ConfigureAwait(false);

                        // archiveComplete becomes true only here. A skipped archive or an
                        // exception leaves it false.
                        archiveComplete = MainViewModel.IsArchiveSyncComplete(sync, openShiftSince);

                        var archiveDetail =
                            $"дней {sync.DaysSaved}, чеков {sync.ChecksCount}, время {MainViewModel.FormatElapsed(sync.Elapsed)}";
                        archiveDetail += sync.YesterdayReady ? "; вчерашний день готов" : "; вчерашний день НЕ готов";
                        if (sync.DaysLeft > 0)
                        {
                            archiveDetail += $"; старых дней осталось {sync.DaysLeft}";
                        }

                        // Unreadable documents take precedence in the summary text, then a stop
                        // caused by the time budget, and otherwise the plain counts.
                        steps.Add(
                            sync.DocumentsUnreadable > 0
                                ? $"архив ФН: {archiveDetail}; целиком не прочиталось {sync.DocumentsUnreadable} ФД (дней {sync.IncompleteDays.Count}) — записаны в «unread», дочитаю только их следующей ночью"
                                : sync.StoppedByBudget
                                    ? $"архив ФН: {archiveDetail}; вышло время ({MainViewModel.NightArchiveBudget.TotalMinutes:0} мин) — продолжу следующей ночью"
                                    : "архив ФН: " + archiveDetail + (sync.FirstRun ? " (первая полная выгрузка)" : ""));
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // An archive error marks the run as failed but does not stop it; service
                        // tasks still run below, without server polling.
                        failed = true;
                        steps.Add("архив ФН: ошибка — " + ex.Message);
                        this.Log("Ночной прогон: архив ФН EX: " + ex);
                    }
                }
                else
                {
                    steps.Add("архив ФН пропущен: нет РНМ/ИНН кассы");
                }

                this.SetNightRunStatus("Идёт: задачи сервиса ККМ…");
                if (kkt is not null)
                {
                    // The marker is set or cleared only when the identity is known, and it follows
                    // archiveComplete.
                    this.SetArchiveIncomplete(kkt.Rnm, !archiveComplete, "ночной прогон: архив не дописан");
                }

                if (!archiveComplete)
                {
                    steps.Add("архив за вчера неполный — выгрузку чеков сервису этой ночью не отвечаю (задачи остаются на сервере)");
                }

                // With pollServer false, pending results are not flushed and no new server tasks
                // are taken, but deferred tasks still run.
                var serverTasks = await this.ProcessPendingKkmTasksAsync(ct, pollServer: archiveComplete)
                    .ConfigureAwait(false);
                // A negative value means the service was disabled, had no credentials, or could
                // not be reached.
                steps.Add(serverTasks < 0 ? "сервис ККМ недоступен — задачи не получены" : $"задач сервиса выполнено: {serverTasks}");

                // Задачи кабинета могли открыть смену.
                state = await Task.Run(() => KktChecks.CheckShift(this._kkt.Service, this.Log), ct).ConfigureAwait(false);
                // The state is checked again because the tasks may have opened a shift. This
                // second close is not verified.
                if (state is ShiftState.Opened or ShiftState.Expired)
                {
                    this._snap = await this._kkt.CloseShiftAndRefreshAsync(this.Log).ConfigureAwait(false);
                    steps.Add("смена после задач закрыта");
                }

                // The shift snapshot is refreshed before the UI is rebuilt, so the notices and the
                // block check reflect the state after the tasks.
                this._snap = await this._kkt.RefreshShiftAsync(this.Log).ConfigureAwait(false);
                await UiInvokeAsync(() => { this.RaiseAll(); this.RebuildNotices(); }).ConfigureAwait(false);
                if (this.IsKkmBlocked)
                {
                    steps.Add("ККМ ЗАБЛОКИРОВАНА: " + this.KkmBlockReasonsText.Replace(Environment.NewLine, "; "));
                }

                await this.SmartUpdateToCloudAsync().ConfigureAwait(false);
            }
            finally
            {
                // The busy flag is released even when a step throws, and always before the outer
                // finally disconnects the register.
                this._nightRunOwnsBusy = false;
                await this.LeaveKkmTaskBusyAsync().ConfigureAwait(false);
            }

            // This line is reached only if nothing above threw. The stored date comes from started
            // and matches the nightOf value that later ticks compare against.
            if (!manual)
            {
                // Ночь отмечается только дошедшим до конца автоматическим прогоном: прерванный повторится этой ночью.
                this.SaveKkmApiSettings(s => s.NightRunLastDate = started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation counts as a failure and is added as its own step.
            steps.Add("прерван: программа закрывается");
            failed = true;
        }
        catch (Exception ex)
        {
            failed = true;
            steps.Add("ошибка: " + ex.Message);
            this.Log("Ночной прогон EX: " + ex);
        }
        finally
        {
            try
            {
                // Disconnecting is skipped after dispose, or when the register is no longer
                // connected.
                if (!this._disposed && this._snap.IsConnected)
                {
                    try
                    {
                        // Ждём конец операции, которая могла успеть запуститься перед закрытием.
                        await this.WaitNotBusyAsync(MainViewModel.BusyWaitLimit, CancellationToken.None).ConfigureAwait(false);
                        // The wait before this uses CancellationToken.None, so the disconnect
                        // still happens during shutdown. DisconnectAsync runs on the UI dispatcher
                        // and is unwrapped like ConnectAsync.
                        await this._uiDispatcher.InvokeAsync(() => this.DisconnectAsync()).Task.Unwrap().ConfigureAwait(false);
                        steps.Add(this._snap.IsConnected ? "отключиться от ККМ не удалось" : "ККМ отключена, порт свободен");
                    }
                    catch (Exception ex)
                    {
                        steps.Add("отключение EX: " + ex.Message);
                    }
                }

                try
                {
                    // Programs are restarted whether or not the run succeeded; an empty list
                    // restarts nothing.
                    CashProgramsCloser.RestartAll(closed, this.Log);
                }
                catch (Exception ex)
                {
                    steps.Add("запуск кассовых программ EX: " + ex.Message);
                }

                if (closed.Count > 0)
                {
                    steps.Add($"запущено обратно программ: {closed.Count}");
                }
            }
            finally
            {
                // Both flags are cleared in their own finally, so the schedule and the command can
                // start a new run even after an error in cleanup.
                this._nightRunFlow.Value = false;
                this._nightRunActive = false;
            }

            this.RaiseNightRunCommand();
            var elapsed = DateTime.Now - started;
            // The summary has the form mode, start as dd.MM HH:mm, whole minutes with the fraction
            // dropped, then the steps joined by semicolons.
            var summary = $"{(manual ? "Вручную" : "Ночь")} {started:dd.MM HH:mm}, {(int)elapsed.TotalMinutes} мин: " + string.Join("; ", steps) + ".";
            this.SetNightRunStatus((failed ? "С ошибками. " : "Готово. ") + summary);
            this.Log("Ночной прогон завершён: " + summary);
            App.RequestUpdateCheck();
        }
    }

    // Задачи сервиса ККМ в ночном прогоне: досылка итогов прошлых задач, отложенные задачи,
    // затем новые с сервера (до 100). Возвращает число выполненных или -1, если сервис недоступен.
    private async Task<int> ProcessPendingKkmTasksAsync(CancellationToken ct, bool pollServer = true)
    {
        // When polling is turned off, -1 is returned and the caller reports the service as
        // unavailable.
        if (!this._kkmApiEnabled)
        {
            this.Log("Ночной прогон: опрос задач сервиса выключен — пропускаю.");
            return -1;
        }

        var creds = this.TryBuildKkmApiCredentials();
        if (creds is null)
        {
            return -1;
        }

        var client = this.GetKkmApiClient();

        // Sent-results are flushed first; if that fails, -1 is returned before any deferred task
        // runs.
        if (pollServer && !await this.FlushPendingResultsAsync(client, creds, ct, true).ConfigureAwait(false))
        {
            this.Log("Ночной прогон: не удалось дослать итоги прошлых задач — новые задачи позже.");
            return -1;
        }

        // Сначала — отложенные задачи, в порядке записи.
        var done = 0;
        // Each deferred task is counted once RunKkmTaskAsync returns, whatever it returns.
        foreach (var deferred in this.LoadDeferredTasks(creds.Rnm))
        {
            await this.RunKkmTaskAsync(client, creds, deferred.Id, ct, preParsed: deferred).ConfigureAwait(false);
            done++;
        }

        // Архив за вчера неполный: новые задачи с сервера этой ночью не берутся.
        if (!pollServer)
        {
            this.Log("Ночной прогон: новые задачи сервиса не беру — архив за вчера неполный, выгрузка чеков подождёт.");
            return done;
        }

        // At most 100 tasks are taken per call. After the hundredth, the loop ends and returns the
        // count, even if more are waiting.
        for (var i = 0; i < 100; i++)
        {
            var res = await client.GetNextTaskAsync(creds, ct).ConfigureAwait(false);
            switch (res.Status)
            {
                case KkmNextTaskStatus.HasTask:
                    // A task that cannot be taken stops the loop; the count is returned, or -1 if
                    // nothing ran.
                    if (!await this.RunKkmTaskAsync(client, creds, res.TaskId, ct).ConfigureAwait(false))
                    {
                        this.Log("Ночной прогон: задачу #" + res.TaskId + " не удалось взять в работу — остальные позже.");
                        return done > 0 ? done : -1;
                    }
                    done++;
                    break;
                case KkmNextTaskStatus.NoTask:
                    // NoTask sets the Online state, which also resets the failure streak in
                    // SetKkmApiState.
                    this.SetKkmApiState(MainViewModel.KkmApiState.Online, "Подключено, задач нет.");
                    return done;
                case KkmNextTaskStatus.NotBound:
                    this.SetKkmApiState(MainViewModel.KkmApiState.NotBound, "ККМ (РНМ " + creds.Rnm + ") ещё не привязана к локации — привяжите её в личном кабинете.");
                    return done;
                default:
                    // Any other status is only logged and ends the loop, returning the count, or
                    // -1 if nothing ran.
                    this.Log($"Ночной прогон: сервис ККМ — {res.Status} {res.Error}");
                    return done > 0 ? done : -1;
            }
        }
        return done;
    }

    // ==================== Ночное выключение компьютера ====================

    private async Task<bool> WaitNotBusyAsync(TimeSpan limit, CancellationToken ct)
    {
        // The deadline uses UTC, so changes to the local clock do not shorten or lengthen the
        // wait. If the register is not busy, true is returned at once; cancellation throws from
        // Task.Delay.
        var until = DateTime.UtcNow + limit;
        while (this._busy)
        {
            if (DateTime.UtcNow > until)
            {
                return false;
            }

            await Task.Delay(500, ct).ConfigureAwait(false);
        }

        return true;
    }

    // Долгая операция (ночной прогон, задача сервиса) занимает кассу так же, как RunBusy: на UI-потоке,
    // ожидая освобождения не дольше BusyWaitLimit.
    private async Task<bool> TryEnterKkmTaskBusyAsync(string busyText, CancellationToken ct)
    {
        // The deadline is fixed once, before the first try, so all retries together wait no longer
        // than BusyWaitLimit.
        var until = DateTime.UtcNow + MainViewModel.BusyWaitLimit;
        while (true)
        {
            var taken = false;
            // Checking and setting happen in one UI-thread callback, so no other UI-thread code
            // can set _busy between the check and the set.
            await UiInvokeAsync(() =>
            {
                if (this._busy)
                {
                    return;
                }

                this._busy = true;
                // This ownership flag lets LeaveKkmTaskBusyAsync clear only a busy state that this
                // code took itself.
                this._kkmTaskBusyHeld = true;
                this.BusyText = busyText;
                this.OnPropertyChanged(nameof(this.IsBusy));
                this.RaiseDerivedUiState();
                this.RaiseCommandStates();
                taken = true;
            }).ConfigureAwait(false);
            if (taken)
            {
                return true;
            }

            if (DateTime.UtcNow > until)
            {
                return false;
            }

            // Retries every 500 ms; a cancelled token throws here.
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
    }

    private async Task LeaveKkmTaskBusyAsync()
    {
        // Without ownership nothing happens, so calling Leave after a failed Enter cannot clear
        // another operation's busy state.
        if (!this._kkmTaskBusyHeld)
        {
            return;
        }

        await UiInvokeAsync(() =>
        {
            this._kkmTaskBusyHeld = false;
            this._busy = false;
            this.BusyText = "";
            this.OnPropertyChanged(nameof(this.IsBusy));
            this.RaiseDerivedUiState();
            this.RaiseCommandStates();
        }).ConfigureAwait(false);
    }

    public bool NightShutdownEnabled
    {
        get => this._nightShutdownEnabled;
        set
        {
            // Setting the same value changes nothing and writes nothing.
            if (this._nightShutdownEnabled == value)
            {
                return;
            }

            this._nightShutdownEnabled = value;
            this.OnPropertyChanged(nameof(this.NightShutdownEnabled));
            this.SaveKkmApiSettings(s => s.NightShutdownEnabled = value);
            this.Log("Ночное выключение компьютера в 01:00: " + (value ? "включено" : "выключено") + ".");
        }
    }

    // Время на архив ФН: при включённом ночном выключении автоматический прогон, начатый в первом
    // часу, укладывается до NightWorkDeadline (не меньше 2 мин и не больше NightArchiveBudget).
    private TimeSpan NightArchiveBudgetFor(bool manual, DateTime started)
    {
        // A manual run, a run with shutdown turned off, or a run started outside the hour after
        // midnight gets the full budget.
        if (manual || !this._nightShutdownEnabled || started.Hour != 0)
        {
            return MainViewModel.NightArchiveBudget;
        }

        // The remaining time is measured from now. For example, with a deadline one hour after
        // midnight, a start at 00:20 and now at 00:25, left is 35 min, and stopAt = 00:20 + 35 min
        // = 00:55.
        var left = started.Date + MainViewModel.NightWorkDeadline - DateTime.Now;
        if (left < TimeSpan.FromMinutes(2))
        {
            // Too little time left, or a deadline already passed, still gives the archive two
            // minutes.
            left = TimeSpan.FromMinutes(2);
        }

        // The result never exceeds NightArchiveBudget, whatever time remains before the deadline.
        return left < MainViewModel.NightArchiveBudget ? left : MainViewModel.NightArchiveBudget;
    }
}
