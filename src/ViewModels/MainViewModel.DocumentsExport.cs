/*
 * Exports the cash register's receipts, day by day, into the Documents folder and then reports the
 * outcome in a message box. Work that touches the device runs on thread-pool tasks inside
 * svc.WithDeviceLock. Each await resumes on the calling context so that BusyText, the log and
 * dialogs are updated from there. The export first reads the shift state to decide how far the
 * archive can be trusted. It then fills in missing finished days from the FN, mirrors the archive
 * and syncs unread days to the cloud. Unless stopped, it finally writes today's file. The local
 * cts is registered through SetChecksExportCts so that a stop request can cancel it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Models;

namespace EvvoDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private sealed record PendingRebuild(string Type, DateTime From, DateTime To, string FileName, string RawInput);

        public sealed record TrayMessage(string Title, string Text, StatusLevel Level);

        /// <summary>Выгрузка чеков по дням в папку «Документы»: дочитывает из ФН недостающие
        /// завершённые дни, зеркалирует архив, затем пишет файл за сегодня.</summary>
        private async Task ExportChecksToDocumentsAsync(KktIdentity kkt)
        {
            BusyText = "Выгрузка в Документы: чтение недостающих дней из ФН…";
            UiLog(LogLevel.Info, "Выгрузка чеков по дням в Документы…");
            var svc = _kkt.Service;
            var watch = Stopwatch.StartNew();
            using var cts = new CancellationTokenSource();

            // Progress is reported from worker threads. Once cancellation is requested, the check
            // keeps late reports from overwriting the busy text, for example "Выгрузка в
            // Документы: <p> · прошло <elapsed>".
            void ReportProgress(string p)
            {
                if (!cts.IsCancellationRequested)
                    BusyText = "Выгрузка в Документы: " + p + " · прошло " + FormatElapsed(watch.Elapsed);
            }

            ChecksUploadTask.SyncResult sync;
            DocumentsChecksExport.Summary summary;
            ChecksUploadTask.TodayResult? today = null;
            bool stopped;
            // The registration is removed in the finally block, before the using statement
            // disposes cts, so that no stop request reaches a disposed source.
            SetChecksExportCts(cts);
            try
            {
                DateTime? openShiftSince = null;
                try
                {
                    var (state, openedAt) = await Task.Run(() => svc.WithDeviceLock(() => ReadShiftStateForExport(svc)))
                        .ConfigureAwait(true);
                    // For an opened or expired shift, the sync is limited from the shift's opening
                    // date. A shift opened yesterday at 22:00 gives yesterday at midnight. An
                    // opening time with a year below 2000, or no time at all, falls back to
                    // yesterday. A closed shift leaves the value null.
                    if (state is ShiftState.Opened or ShiftState.Expired)
                        openShiftSince = openedAt is DateTime opened && opened.Year >= 2000
                            ? opened.Date
                            : DateTime.Today.AddDays(-1);
                }
                catch (Exception ex)
                {
                    // If the shift state cannot be read, the shift is treated as open since
                    // yesterday. IsArchiveSyncComplete then returns false, so the archive is not
                    // marked complete.
                    openShiftSince = DateTime.Today.AddDays(-1);
                    Log("Выгрузка в Документы: состояние смены не прочиталось — считаю смену открытой со вчера: " + ex.Message);
                }

                // Only the missing-days sync observes program shutdown. It is linked with the stop
                // token there, while today's export observes only the stop token.
                var closingCt = _kkmApiCts.Token;
                sync = await Task.Run(() => SyncMissingDaysToDocuments(svc, kkt, openShiftSince, ReportProgress, closingCt, cts.Token))
                    .ConfigureAwait(true);
                // The archive-incomplete flag is cleared only when yesterday is ready, nothing was
                // unreadable, nothing interrupted the sync, and no shift is open from before
                // today.
                if (IsArchiveSyncComplete(sync, openShiftSince))
                    SetArchiveIncomplete(kkt.Rnm, false, "");

                // The archive is mirrored even after a stop, so summary.Folder is always available
                // for the stop dialog further down.
                summary = await Task.Run(() => DocumentsChecksExport.MirrorArchive(kkt.Rnm, Log)).ConfigureAwait(true);
                await SyncUnreadDaysToCloudAsync(kkt.Rnm).ConfigureAwait(true);

                // A stop is recognised either when the sync reports a user stop or when the local
                // token was cancelled after the sync returned.
                stopped = sync.StoppedByUser || cts.IsCancellationRequested;
                if (!stopped)
                {
                    try
                    {
                        today = await Task.Run(() => ExportTodayToDocuments(svc, kkt, ReportProgress, cts.Token))
                            .ConfigureAwait(true);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation during today's export counts as a stop. Any other exception
                        // is only logged, which leaves today null so the summary reports that the
                        // FN could not be read.
                        stopped = true;
                    }
                    catch (Exception ex)
                    {
                        Log("Выгрузка в Документы: сегодняшний день EX: " + ex);
                    }
                }
            }
            finally
            {
                SetChecksExportCts(null);
            }

            watch.Stop();
            string elapsed = FormatElapsed(watch.Elapsed);
            Log($"Выгрузка в Документы: {(stopped ? "остановлена" : "завершена")}, заняла {elapsed}.");

            // The stop path reports only the sync counters, because today's export did not run or
            // was cancelled.
            if (stopped)
            {
                UiLog(LogLevel.Warning,
                    $"Выгрузка в Документы остановлена: сохранено дней {sync.DaysSaved}, чеков {sync.ChecksCount}, время {elapsed}.");
                if (MessageBox.Show(
                        $"Выгрузка остановлена.\nВремя: {elapsed}\n\n" +
                        $"Сохранено дней: {sync.DaysSaved}, чеков: {sync.ChecksCount}.\n" +
                        "Прочитанное не пропало — следующая выгрузка продолжит с того же места.\n\nПапка: " +
                        summary.Folder + "\n\nОткрыть папку?",
                        "Выгрузка в Документы", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    OpenFolder(summary.Folder);
                return;
            }

            // If days were saved, their counts are shown. If none were saved but some documents
            // were unreadable, the text is left empty because the unreadable line below explains
            // it. Otherwise the text says nothing new was found.
            string daysText = sync.DaysSaved > 0
                ? $"Дочитано из ФН дней: {sync.DaysSaved}, чеков: {sync.ChecksCount}.\n"
                : sync.DocumentsUnreadable > 0 ? "" : "Новых завершённых дней в ФН нет — всё уже было выгружено.\n";
            if (sync.DocumentsUnreadable > 0)
            {
                // At most eight dates are listed, followed by an ellipsis. For example, ten
                // incomplete days show "(10)", eight dates and "…".
                List<DateTime> days = sync.IncompleteDays;
                daysText += $"Есть в ФН, но целиком не прочиталось чеков: {sync.DocumentsUnreadable}. " +
                            (days.Count <= 0
                                ? "Подробности — в журнале.\n"
                                : $"Дни с такими чеками ({days.Count}): {string.Join(", ", days.Take(8).Select(d => d.ToString("dd.MM.yyyy")))}{(days.Count > 8 ? "…" : "")} — " +
                                  "они записаны в файл дня в список «unread» (номер ФД, дата, ФП); при следующей выгрузке дочитаю только их.\n");
            }

            // The checks are made in order: a missing result, then unreadable documents (the file
            // is not written), then zero receipts, and only then the count and the current time,
            // with a note if the file was not written.
            string todayText = today == null
                ? "Сегодняшний день: не удалось прочитать ФН (подробности в логе).\n"
                : today.DocumentsUnreadable > 0
                    ? $"Сегодняшний день: не прочиталось документов ФН: {today.DocumentsUnreadable} — файл за сегодня не записан.\n"
                    : today.ChecksCount == 0
                        ? "Сегодня чеков пока нет.\n"
                        : $"Сегодня ({DateTime.Today:dd.MM.yyyy}): чеков {today.ChecksCount} на {DateTime.Now:HH:mm}" +
                          (today.Written ? "" : " — файл не записан (см. лог)") +
                          ". Ночью файл дополнится до полного дня.\n";

            UiLog(LogLevel.Success,
                $"Выгрузка в Документы: дней с чеками {summary.DaysWithChecks}, новых файлов {summary.FilesWritten}" +
                ((today?.Written ?? false) ? $", сегодня чеков {today!.ChecksCount}" : "") +
                ", время " + elapsed + ".");

            if (MessageBox.Show(
                    "Время выгрузки: " + elapsed + "\n\n" + daysText + todayText +
                    $"\nЗавершённых дней с чеками в папке: {summary.DaysWithChecks} (новых/обновлённых файлов: {summary.FilesWritten}).\n\n" +
                    "Папка: " + summary.Folder + "\n\nОткрыть папку?",
                    "Выгрузка в Документы", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                OpenFolder(summary.Folder);
        }

        /// <summary>Состояние смены и, для открытой или истёкшей, время её открытия.</summary>
        private (ShiftState State, DateTime? OpenedAt) ReadShiftStateForExport(AtolFptr10Service svc)
        {
            var state = KktChecks.CheckShift(svc, Log);
            // The opening time is read only for an opened or expired shift; for any other state it
            // stays null.
            return (state, state is ShiftState.Opened or ShiftState.Expired ? KktChecks.TryReadShiftOpenedAt(svc, Log) : null);
        }

        /// <summary>Недостающие завершённые дни из ФН — в архив; остановка и закрытие программы прерывают чтение.</summary>
        private ChecksUploadTask.SyncResult SyncMissingDaysToDocuments(AtolFptr10Service svc, KktIdentity kkt, DateTime? openShiftSince,
            Action<string> progress, CancellationToken closingCt, CancellationToken stopCt)
        {
            // The linked source cancels the read on either program shutdown or a user stop. It is
            // disposed when RunSync returns, and the whole sync holds the device lock until then.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(closingCt, stopCt);
            return svc.WithDeviceLock(() => ChecksUploadTask.RunSync(svc, kkt.Rnm, kkt.Fn, TimeSpan.Zero, Log, linked.Token,
                kkt.Inn, kkt.Address, Clean(_snap.PlaceOfSettlement), progress: progress, openShiftSince: openShiftSince, noConnect: true));
        }

        /// <summary>Чеки за сегодня — в файл дня в «Документах».</summary>
        private ChecksUploadTask.TodayResult ExportTodayToDocuments(AtolFptr10Service svc, KktIdentity kkt, Action<string> progress, CancellationToken ct) =>
            svc.WithDeviceLock(() => ChecksUploadTask.ExportTodayToDocuments(svc, kkt, Log, progress, ct));

        /// <summary>Вчерашний день в архиве целиком: всё прочитано, выгрузка не прервана, и смена не открыта раньше сегодняшнего дня.</summary>
        private static bool IsArchiveSyncComplete(ChecksUploadTask.SyncResult sync, DateTime? openShiftSince) =>
            sync.YesterdayReady && sync.DocumentsUnreadable == 0 && !sync.StoppedByBudget && !sync.StoppedByUser
            && (openShiftSince == null || openShiftSince.Value.Date >= DateTime.Today);
    }
}
