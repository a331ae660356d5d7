using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using Microsoft.Win32;

namespace EvvoDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task<(ShiftState State, DateTime? OpenedAt)> CheckShiftAsync()
    {
        var svc = _kkt.Service;
        var (state, openedAt) = await svc.WithDeviceLockAsync(() =>
        {
            var state = KktChecks.CheckShift(svc, Log);
            // The opening time is read only for an open or expired shift and is null otherwise.
            // Both reads happen under the same device lock.
            var openedAt = state is ShiftState.Open or ShiftState.Expired24h
                ? KktChecks.TryReadShiftOpenedAt(svc, Log) : null;
            return (state, openedAt);
        }).ConfigureAwait(false);
        Log($"Смена: {state}" + (openedAt is { } t ? $" — открыта {t:dd.MM.yyyy HH:mm}" : ""));
        return (state, openedAt);
    }

    private async Task SyncArchiveAsync(bool manual, CancellationToken closingCt = default)
    {
        try
        {
            BusyText = "Выгружаю архив чеков...";
            Log($"=== ChecksUpload (archive, manual={manual}) ===");
            var info = DateTime.Now.ToString("HH:mm:ss") + " — ";
            // The app-closing token goes in as ct, separate from the task token in cts. The first
            // catch below uses this split to tell shutdown apart from another device operation
            // taking over.
            var ct = closingCt;
            var svc = _kkt.Service;
            var cts = BeginTaskCancellation();
            DateTime? openShiftSince = null;
            ChecksUploadTask.SyncResult result;
            try
            {
                result = await svc.WithDeviceLockAsync(() =>
                {
                    var report = ChecksUploadTask.SyncArchive(svc, _kkt, Log, msg => Log("    " + msg), ct,
                        ignoreQuietPeriod: false, cancellationToken: cts.Token, openShiftSince: openShiftSince);
                    return report;
                }, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so the task token source is ended even when the sync throws.
                EndTaskCancellation(cts);
            }
            // Order matters: a closed shift wins over a scheduled retry, which wins over a
            // postponement for cashier activity.
            info += result.NoShift
                ? "смена сейчас закрыта"
                : result.RetryTodayAfter is { } retryAt
                    ? $"чеки сохранены; продолжу выгрузку в {retryAt:HH:mm}"
                : result.PostponedDueToActivity
                    ? "кассир работает; повторю позже"
                    : result.HasChecks
                        ? $"чеков: {result.Total} (нал {result.Cash}, безнал {result.NonCash}), архив: {result.Archived} документ(ов)"
                        : $"архив: {result.Archived} документ(ов)";
            Log(manual
                ? $"Выгрузка архива выполнена: {info}"
                : $"Архив проверен автоматически: {info}");
        }
        catch (OperationCanceledException) when (!manual && closingCt.IsCancellationRequested)
        {
            Log("Работа приложения завершается — проверка архива отменена.");
            try { await Task.Delay(2500).ConfigureAwait(false); } catch { }
        }
        catch (OperationCanceledException)
        {
            Log("Проверка архива остановлена операцией ККТ.");
            // Automatic checks only log; a dialog appears just for manual runs.
            if (manual)
                Dispatch(() => MessageBox.Show("Проверка архива остановлена, потому что касса выполняет другую операцию.",
                    "Чеки в SYSATRO", MessageBoxButton.OK, MessageBoxImage.Information));
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА выгрузки архива [{ex.GetType().Name}]: {ex.Message}");
            if (manual)
                Dispatch(() => MessageBox.Show($"Сбой при выгрузке архива:\r\n{ex.Message}",
                    "Чеки в SYSATRO", MessageBoxButton.OK, MessageBoxImage.Warning));
        }
        finally
        {
            RaiseAll();
        }
    }

    /// <summary>Выгрузить сегодняшние чеки в документы.</summary>
    private async Task<ChecksUploadTask.TodayResult> ExportTodayChecksCoreAsync(Action<string>? progress)
    {
        var svc = _kkt.Service;
        var cts = BeginTaskCancellation();
        try
        {
            return await svc.WithDeviceLockAsync(() =>
                ChecksUploadTask.ExportTodayToDocuments(svc, _kkt, Log, progress, cts.Token)).ConfigureAwait(false);
        }
        finally
        {
            EndTaskCancellation(cts);
        }
    }

    // --- Код от туалета ---
    private async Task WriteToiletCodeAsync()
    {
        try
        {
            BusyText = "Записываю код от туалета в клише...";
            var code = ToiletCodeText;
            var template = SelectedCliche;
            // For the newline template the terminator is always a newline, whatever is in
            // TerminatorText.
            var terminator = template == "\n" ? "\n" : TerminatorText;
            Log($"=== TOILET CODE → CLICHE: '{code}', конец строки: '{(terminator == "\n" ? "<Enter>" : terminator.Length == 0 ? "<нет>" : terminator)}' ===");
            // The device call runs off the UI thread. The continuation returns to the UI context
            // because the dialogs and settings below need it.
            var (r, msg) = await Task.Run(() => KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, code, terminator, Log));
            Log($"Код от туалета: {r} — {msg}");
            // A code that was already written still counts as success, so the setting is saved in
            // both cases.
            if (r is KktChecks.ToiletCodeWriteResult.Written or KktChecks.ToiletCodeWriteResult.AlreadyWritten)
            {
                SaveToiletCodeSetting(ToiletCodeText);
                MessageBox.Show(msg + "\n\nКод будет печататься в шапке каждого чека. Проверьте на копии последнего документа или тестовом чеке.",
                    "Код от туалета", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(msg, "Код от туалета", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА записи кода от туалета [{ex.GetType().Name}]: {ex.Message}");
            // Shows the inner exception's message when there is one, since that carries the
            // device-level reason.
            MessageBox.Show((ex.InnerException ?? ex).Message, "Код от туалета", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            RaiseAll();
        }
    }

    private async Task RemoveToiletCodeAsync()
    {
        try
        {
            BusyText = "Убираю код от туалета из клише...";
            Log("=== TOILET CODE → REMOVE FROM CLICHE ===");
            var (r, msg) = await Task.Run(() => KktChecks.TryRemoveToiletCodeFromCliche(_kkt.Service, Log));
            Log($"Код от туалета: {r} — {msg}");
            // The saved code is cleared when it was removed and also when none was found, so the
            // setting matches a header without a code.
            if (r is KktChecks.ToiletCodeWriteResult.Removed or KktChecks.ToiletCodeWriteResult.NotPresent)
                SaveToiletCodeSetting(null);
            // This message always shows; it is a warning only for Failed.
            MessageBox.Show(msg, "Код от туалета", MessageBoxButton.OK,
                r is KktChecks.ToiletCodeWriteResult.Failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА удаления кода от туалета [{ex.GetType().Name}]: {ex.Message}");
            MessageBox.Show((ex.InnerException ?? ex).Message, "Код от туалета", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            RaiseAll();
        }
    }

    /// <summary>
    /// Ручной экспорт настроек ККТ в JSON.
    /// </summary>
    private async Task ExportSettingsAsync()
    {
        // The connection is checked before the dialog so the user is not asked for a path that
        // cannot be filled.
        if (!IsConnected)
        {
            MessageBox.Show("Подключите ККТ – без аппарата прочитать настройки нельзя.", "Экспорт настроек ККТ",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Сохранить настройки ККТ",
            Filter = "Настройки ККТ (*.json)|*.json",
            FileName = KktSettingsBackupService.DefaultFileName(),
        };
        try
        {
            // Cancelling the dialog returns before BusyText is set; the finally block still
            // refreshes the bindings.
            if (dlg.ShowDialog() != true) return;
            BusyText = "Читаю настройки ККТ...";
            Log("=== EXPORT KKT SETTINGS CLICK ===");
            UiLog(LogLevel.Info, "Чтение настроек ККТ в JSON…");
            // The progress callback sets BusyText from the worker thread for each setting read.
            var result = await Task.Run(() =>
                KktSettingsBackupService.ExportSettings(_kkt.Service, Log, (cur, total) => BusyText = $"Чтение настроек: {cur} из {total}..."));
            // The file is written only after the whole export succeeds, so a failed read leaves
            // nothing on disk.
            await File.WriteAllTextAsync(dlg.FileName, result.Json);
            Log($"Настройки ККТ сохранены: {dlg.FileName} (настроек: {result.SettingsCount}).");
            MessageBox.Show($"Готово!\n\nККТ: {result.ModelName}\nЗаводской номер: {result.Serial}\n" +
                            $"Настроек сохранено: {result.SettingsCount}\n\nФайл: {dlg.FileName}",
                "Экспорт настроек ККТ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (KktSettingsBackupException ex)
        {
            Log($"Ошибка экспорта настроек: {ex.Message}");
            MessageBox.Show(ex.Message, "Экспорт настроек ККТ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА экспорта настроек [{ex.GetType().Name}]: {ex.Message}");
            MessageBox.Show(ex.Message, "Ошибка экспорта", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            RaiseAll();
        }
    }

    /// <summary>
    /// Ручной импорт настроек ККТ из JSON; если файл от другого аппарата — спрашивает подтверждение.
    /// </summary>
    private async Task ImportSettingsAsync()
    {
        if (!IsConnected)
        {
            MessageBox.Show("Подключите ККТ – без аппарата настройки записать нельзя.", "Импорт настроек ККТ",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new OpenFileDialog
        {
            Title = "Выберите файл настроек ККТ",
            Filter = "Настройки ККТ (*.json)|*.json",
        };
        try
        {
            if (dlg.ShowDialog() != true) return;
            string json;
            KktSettingsBackupService.BackupFileInfo info;
            // Only backup-format errors are handled here. File read errors reach the outer catch
            // and show as an import error.
            try
            {
                json = await File.ReadAllTextAsync(dlg.FileName).ConfigureAwait(false);
                info = KktSettingsBackupService.ParseBackup(json);
            }
            catch (KktSettingsBackupException ex)
            {
                Log($"Файл настроек не подошёл: {ex.Message}");
                MessageBox.Show(ex.Message, "Импорт настроек ККТ", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The serial comparison is made only when the file carries a serial. If the device
            // reports a blank serial, the import goes ahead without asking.
            if (!string.IsNullOrWhiteSpace(info.Serial))
            {
                var device = await Task.Run(() =>
                    KktSettingsBackupService.ReadDeviceInfo(_kkt.Service, Log)).ConfigureAwait(false);
                Log($"В ККТ сейчас: {device.ModelName}, S/N {device.Serial}");
                if (!string.IsNullOrWhiteSpace(device.Serial) && device.Serial != info.Serial)
                {
                    var go = MessageBox.Show(
                        $"Файл от другого аппарата!\n\nВ ККТ: {device.Serial}\nВ файле:  {info.Serial}\n\nВсё равно записать?",
                        "Импорт настроек ККТ", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (go != MessageBoxResult.Yes) { Log("Импорт отменён."); return; }
                }
            }
            BusyText = "Записываю настройки в ККТ...";
            Log("=== IMPORT KKT SETTINGS CLICK ===");
            UiLog(LogLevel.Warning, "Запись настроек в ККТ из файла…");
            Log($"Файл: {dlg.FileName} ({info.Name}, S/N {info.Serial}, настроек: {info.ParamsCount})");
            var result = await Task.Run(() => KktSettingsBackupService.ImportSettings(_kkt.Service, json, Log,
                (cur, total) => BusyText = $"Запись настроек: {cur} из {total}..."));
            // A non-zero Failed count is expected for read-only or unsupported IDs and does not
            // block the commit message.
            var failedText = result.Failed > 0 ? $"\nНе записано: {result.Failed} (read-only или неподдерживаемые ID — это нормально)" : "";
            var commitText = result.Committed
                ? "\n\nНастройки зафиксированы в ККТ. Рекомендуется перезагрузить кассу."
                : "\n\n⚠ commitSettings не подтвердил фиксацию — проверьте настройки и перезагрузите кассу.";
            MessageBox.Show($"Готово!\n\nЗаписано настроек: {result.Written} из {result.Total}{failedText}{commitText}",
                "Импорт настроек ККТ", MessageBoxButton.OK,
                result.Committed ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Log($"ОШИБКА импорта настроек [{ex.GetType().Name}]: {ex.Message}");
            MessageBox.Show(ex.Message, "Ошибка импорта", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            RaiseAll();
        }
    }

    // --- сервис ККМ: очередь задач ---

    /// <summary>
    /// Задача из очереди сервиса: сообщает результат; если сервис отклонил задачу — повторно её не берём.
    /// </summary>
    private async void OnKkmApiTaskAvailable(KktTasks.TaskEnvelope envelope)
    {
        var taskId = envelope.Id;
        UiLog(LogLevel.Warning, $"Сервис ККМ: задача #{taskId} — чеки коррекции на регистрацию (касса свободна).");
        var cts = BeginTaskCancellation();
        try
        {
            var (success, summary) = await KktTasks.RunAsync(_kkt, envelope, Log, cts.Token).ConfigureAwait(false);
            Dispatch(() => UiLog(success ? LogLevel.Info : LogLevel.Warning, $"Сервис ККМ: задача #{taskId} — {summary}."));
        }
        catch (KkmApiException ex)
        {
            Dispatch(() => UiLog(LogLevel.Error, $"Сервис ККМ: задача #{taskId} отклонена сервисом ({ex.StatusCode}) — повторно не беру."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Dispatch(() => UiLog(LogLevel.Error, $"Сервис ККМ: результат задачи #{taskId} не отправлен — дошлю позже."));
        }
        finally
        {
            EndTaskCancellation(cts);
        }
    }

    /// <summary>
    /// Nothing runs here; the task waits for a connected device or the night run.
    /// </summary>
    private void OnKkmApiTaskBusy(KktTasks.TaskEnvelope envelope)
    {
        var taskId = envelope.Id;
        Dispatch(() => UiLog(LogLevel.Warning, $"Сервис ККМ: задача #{taskId} (чеки коррекции) ждёт подключения ККМ или ночного прогона."));
    }

    // --- ночное обслуживание (00:00) ---

    private async Task RunNightMaintenanceAsync(bool manual)
    {
        Log(manual ? "Ночной прогон запущен вручную." : "Ночной прогон (00:00) запущен.");
        Dispatch(() => UiLog(LogLevel.Info, manual ? "Ночной прогон запущен вручную." : "Ночной прогон (00:00) запущен."));
        var steps = new List<string>();
        var started = DateTime.Now;
        var failed = false;
        void Step(string text)
        {
            steps.Add(text);
            Log($"Ночной прогон: {text}");
        }

        var ct = NightRunCancellation(manual).Token;
        try
        {
            // The start time is stored with NightRunKkmConnected reset to false first, so it
            // becomes true only after the archive sync below completes.
            SaveNightRun(s =>
            {
                s.NightRunStartedAt = started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                s.NightRunKkmConnected = false;
            });

            var kkt = _kkt;
            var svc = kkt.Service;
            DateTime? openShiftSince = null;
            if (IsConnected)
            {
                // Shift state and opening time are taken under two separate device locks here,
                // unlike CheckShiftAsync, which reads both under one lock.
                var shift0 = await Task.Run(() => svc.WithDeviceLock(() =>
                    KktChecks.CheckShift(svc, Log))).ConfigureAwait(false);
                // Only an open shift gets its opening time read and passed on; an expired shift is
                // handled like any non-open state.
                if (shift0 == ShiftState.Open)
                {
                    SaveNightRun(s =>
                    {
                        s.NightRunShiftKnown = true;
                        s.NightRunShiftOpen = true;
                    });
                    openShiftSince = await Task.Run(() => svc.WithDeviceLock(() =>
                        KktChecks.TryReadShiftOpenedAt(svc, Log))).ConfigureAwait(false);
                    Step($"смена открыта с {openShiftSince:dd.MM HH:mm} — наличные не обнуляю");
                }
                else
                {
                    Step(shift0 switch
                    {
                        ShiftState.Closed => "смена закрыта",
                        ShiftState.Expired24h => "открытая смена старше 24 часов",
                        _ => "состояние смены не определено",
                    });
                }
                var archive = await Task.Run(() =>
                    ChecksUploadTask.SyncArchive(svc, kkt, Log, p => BusyText = "Ночной прогон: " + p, ct,
                        false, NightArchiveBudgetFor(manual, started), default, openShiftSince)).ConfigureAwait(false);
                // Checks run in order: closed shift, active cashier, deferred daytime upload, then
                // a count of archived checks.
                Step(archive.NoShift ? "смена уже закрыта - доберу при следующем кассире" : archive.PostponedDueToActivity ? "кассир работает - архив доберу позже" : archive.RetryTodayAfter is { } nextAt ? $"чеки сохранены; дневная выгрузка продолжится в {nextAt:HH:mm}" : archive.Archived > 0 ? $"выгрузка оставшихся чеков: {archive.Archived}" : "новых чеков нет");
                SaveNightRun(s => s.NightRunKkmConnected = true);
            }
            else
            {
                Step("сам драйвер ККТ — работа на рассвет (потом перезагрузите кассу)");
            }

            svc.ServiceError = null;

            Step("сервис KKT: архив чеков, настройки и задачи уже собраны");
            // Only reached when every step above finished; a cancelled or failing run leaves the
            // previous NightRunLastDate in place.
            SaveNightRun(s => s.NightRunLastDate = started.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (OperationCanceledException)
        {
            Log("Ночной прогон остановлен по просьбе пользователя.");
            UiLog(LogLevel.Warning, "Ручной ночной прогон остановлен. Следующая попытка переносится на завтра.");
            try { await Task.Delay(3000).ConfigureAwait(false); } catch { }
        }
        finally
        {
            Dispatch(() => BusyText = null);

            // The run counts as failed only when a step text starts with "ошибка:" or
            // "пропущено:", so any failure step must keep one of those prefixes to turn the final
            // message into a warning.
            failed = steps.Any(s => s.StartsWith("ошибка:") || s.StartsWith("пропущено:"));
            Dispatch(() => UiLog(failed ? LogLevel.Warning : LogLevel.Info,
                failed ? "Ночной прогон завершён с ошибками — подробности в карточке «Сервис ККМ»."
                       : "Ночной прогон завершён."));
            Dispatch(() =>
            {
                RaiseAll();
                RebuildNotices();
            });
            // Cleared in every outcome, including cancellation.
            _nightRunCts = null;
        }
    }

    private async Task DownloadInstallAndRestartAsync(UpdateInfo info)
    {
        try
        {
            // Both callbacks touch these only inside the UI dispatcher, so the status line
            // combines the latest percent and detail. For example, 42 and "12/30 MB" give
            // "Скачивание v<Major.Minor.Build>: 42% (12/30 MB)...". At 0% the percent is left out.
            var lastPct = 0;
            var mbDetail = "";
            void UpdateDownloadStatus()
            {
                var text = "Скачивание v" + info.NewVersion.ToString(3);
                if (lastPct > 0)
                    text += $": {lastPct}%";
                if (mbDetail.Length > 0)
                    text = text + " (" + mbDetail + ")";
                DownloadStatusText = text + "...";
            }
            await UpdateChecker.DownloadAndInstallAsync(info,
                pct => _uiDispatcher.Invoke(() =>
                {
                    lastPct = pct;
                    DownloadPercent = pct;
                    UpdateDownloadStatus();
                }),
                detail => _uiDispatcher.Invoke(() =>
                {
                    mbDetail = detail;
                    UpdateDownloadStatus();
                }));
        }
        catch (Exception ex)
        {
            Log($"Download failed: {ex.Message}");
            UiLog(LogLevel.Error, $"Не удалось скачать обновление: {ex.Message}");
            MessageBox.Show($"Не удалось скачать обновление:\r\n{ex.Message}",
                "Обновление", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A failed download returns here, so the restart check below never runs.
            return;
        }

        // Restart happens only while no device is connected and the gate allows it; the state is
        // read on the UI thread.
        if (_uiDispatcher.Invoke(() => !IsConnected && KktConnectionGate.CanRestartApp))
        {
            Log($"Update {info.NewVersion.Major}.{info.NewVersion.Minor}.{info.NewVersion.Build} staged — restarting.");
            TryRestart();
        }
    }
}
