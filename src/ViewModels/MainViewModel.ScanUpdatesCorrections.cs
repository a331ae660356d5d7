/*
 * Adds the view model's network search for cash registers, its busy-state wrapper, monthly button
 * counters, the application update flow, last-error reporting, the shift steps for correction
 * receipts and the register refresh. The scan first sweeps the local /24 subnet with TCP connects
 * to port 5555, then probes each responding host through AtolFptr10Service and adds confirmed
 * devices to FoundDevices. Register operations run inside RunBusy, which sets _busy and re-raises
 * command states; after each one the code stores a fresh _snap, raises UI updates, rebuilds
 * notices and calls SmartUpdateToCloudAsync before saving a clone in _previousSnap. Update checks
 * store _pendingUpdate through ShowPendingUpdate, and DownloadUpdateAsync publishes _updateCts so
 * CancelUpdateDownload can cancel it.
 */
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EvvoDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        // ==========================================================
        // Поиск ККМ в локальной сети
        // ==========================================================
        private async Task ScanNetworkAsync()
        {
            // A second call while a scan is in progress returns immediately. The flag is cleared
            // only in the finally block.
            if (_isScanning)
            {
                return;
            }

            try
            {
                // The flag is raised before any work so bindings and the scan command's CanExecute
                // see the scan as running. The finally block repeats these notifications after
                // clearing the flag.
                _isScanning = true;
                OnPropertyChanged("IsScanning");
                RaiseDerivedUiState();
                ScanNetworkCommand.RaiseCanExecuteChanged();

                // Results from an earlier scan are dropped, so the list only holds devices
                // confirmed by this run.
                FoundDevices.Clear();
                Log("=== SCAN NETWORK ===");
                UiLog(LogLevel.Info, "Сканирую локальную сеть на порт 5555…");

                // TcpScanSubnet blocks on Task.WaitAll, so it runs on the thread pool. Arguments
                // are port 5555 and a 400 ms connect timeout per host.
                var hosts = await Task.Run(() => TcpScanSubnet(Log, 5555, 400));
                Log($"TCP-пинг: найдено {hosts.Count} хостов с открытым портом 5555.");

                // With no open ports the driver is never loaded. The finally block still resets
                // the scanning state.
                if (hosts.Count == 0)
                {
                    UiLog(LogLevel.Warning, "ККМ в сети не найдена: нет хостов с открытым портом 5555. Укажите IP вручную.");
                    return;
                }

                Log("Верификация через ATOL драйвер...");
                // Hosts are probed one after another, each awaited before the next, so only one
                // driver instance is open at a time.
                foreach (var (ip, port) in hosts)
                {
                    try
                    {
                        // A new service is created for each host and disposed inside the same pool
                        // task once ProbeByIp returns.
                        var probe = await Task.Run(() =>
                        {
                            using (var service = new AtolFptr10Service())
                            {
                                return service.ProbeByIp(Log, ip, port);
                            }
                        });

                        // The probe result is a nullable pair: Item1 is the model name and Item2
                        // the serial number. No value means the driver could not connect, so the
                        // host is logged and skipped.
                        if (probe.HasValue)
                        {
                            FoundDevices.Add(new FoundKkmDevice
                            {
                                IpAddress = ip,
                                Port = port,
                                ModelName = probe.Value.Item1,
                                SerialNumber = probe.Value.Item2
                            });
                            Log($"  ✅ {ip}:{port} → {probe.Value.Item1} / {probe.Value.Item2}");
                            continue;
                        }

                        Log($"  ❌ {ip}:{port} — не ККМ (драйвер не подключился)");
                    }
                    catch (Exception ex)
                    {
                        // An exception from one host is logged and the loop moves on, so one bad
                        // host does not end the scan.
                        Log($"  ❌ {ip}:{port} probe EX: {ex.Message}");
                    }
                }

                // Finding no registers after open ports were found is reported as a warning, not
                // as info.
                UiLog(FoundDevices.Count > 0 ? LogLevel.Info : LogLevel.Warning,
                    $"Сканирование завершено: найдено ККМ — {FoundDevices.Count}.");
            }
            catch (Exception ex)
            {
                // Errors outside the per-host loop are only logged. The finally block still
                // restores the scan state.
                Log("ScanNetworkAsync EX: " + ex.Message);
            }
            finally
            {
                _isScanning = false;
                OnPropertyChanged("IsScanning");
                RaiseDerivedUiState();
                ScanNetworkCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// TCP-пинг подсети /24 первого IPv4-адреса этого ПК: возвращает хосты с открытым портом.
        /// </summary>
        private static List<(string, int)> TcpScanSubnet(Action<string> log, int targetPort, int timeoutMs = 400)
        {
            // Up to 254 tasks share this list, so every Add happens under lockObj.
            var result = new List<(string, int)>();

            try
            {
                // Addresses come from resolving this machine's own host name. Anything that is not
                // IPv4 is skipped.
                foreach (var address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var parts = address.ToString().Split('.');
                    if (parts.Length != 4)
                        continue;

                    string prefix = $"{parts[0]}.{parts[1]}.{parts[2]}.";
                    log($"Сканирую подсеть {prefix}0/24 порт {targetPort}...");

                    var tasks = new List<Task>();
                    var lockObj = new object();
                    int unreachable = 0;

                    // The loop skips .0 and .255. The machine's own address is included if it
                    // listens on the port.
                    for (int i = 1; i <= 254; i++)
                    {
                        string ip = prefix + i;
                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                using (var tcp = new TcpClient())
                                {
                                    // The token cancels the connect after timeoutMs. Timeouts,
                                    // refusals and unreachable hosts all throw and land in the
                                    // catch as "unreachable".
                                    var cts = new CancellationTokenSource(timeoutMs);
                                    await tcp.ConnectAsync(ip, targetPort, cts.Token);
                                    lock (lockObj)
                                    {
                                        result.Add((ip, targetPort));
                                    }
                                }
                            }
                            catch
                            {
                                // Many tasks increment this counter at once, hence the Interlocked
                                // call instead of ++.
                                Interlocked.Increment(ref unreachable);
                            }
                        }));
                    }

                    // This blocks until every attempt has connected, failed or timed out, so
                    // result and unreachable are final when logged.
                    Task.WaitAll(tasks.ToArray());
                    log($"Скан подсети {prefix}0/24:{targetPort} — найдено {result.Count}, не ответили {unreachable}.");
                    // Only the first usable IPv4 address is scanned; any further adapters are not
                    // tried.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Errors such as a failing DNS lookup are logged, and whatever was collected so
                // far is returned.
                log("TcpScanSubnet EX: " + ex.Message);
            }

            // The list is empty when no IPv4 address was found.
            return result;
        }

        /// <summary>
        /// Runs at most one operation at a time. If _busy is set, the action is dropped without
        /// running, and callers that return a captured flag report false.
        /// </summary>
        private async Task RunBusy(Func<Task> action)
        {
            if (_busy)
            {
                return;
            }

            // Tracks whether the action threw, so the finally block keeps the error text visible
            // instead of clearing BusyText.
            bool failed = false;
            try
            {
                _busy = true;
                OnPropertyChanged(nameof(IsBusy));
                RaiseDerivedUiState();
                RaiseCommandStates();

                await action();
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while only its message is shown in BusyText.
                Log("EX: " + ex);
                BusyText = "Ошибка: " + ex.Message;
                failed = true;
            }
            finally
            {
                // Busy is cleared whether the action succeeded or threw, so commands become
                // available again.
                _busy = false;

                // После операции текст статуса не держим — кроме текста ошибки.
                if (!failed)
                    BusyText = "";

                OnPropertyChanged(nameof(IsBusy));
                RaiseDerivedUiState();
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Invoke marshals to the UI dispatcher synchronously, so CanExecuteChanged handlers run on
        /// the UI thread even when this is called from a background continuation.
        /// </summary>
        private void RaiseCommandStates()
        {
            _uiDispatcher.Invoke(() =>
            {
                ConnectCommand.RaiseCanExecuteChanged();
                DisconnectCommand.RaiseCanExecuteChanged();
                CheckShiftCommand.RaiseCanExecuteChanged();
                OpenShiftCommand.RaiseCanExecuteChanged();
                CloseShiftAllCommand.RaiseCanExecuteChanged();
                PrintLastDocCopyCommand.RaiseCanExecuteChanged();
                OpenCorrectionCommand.RaiseCanExecuteChanged();
                ExportFnChecksCommand.RaiseCanExecuteChanged();
                ExportKktSettingsCommand.RaiseCanExecuteChanged();
                ImportKktSettingsCommand.RaiseCanExecuteChanged();
                WriteToiletCodeCommand.RaiseCanExecuteChanged();
                // These three use null-conditional calls, so they are skipped while the commands
                // are still null.
                PrintXReportCommand?.RaiseCanExecuteChanged();
                CheckOfdCommand?.RaiseCanExecuteChanged();
                RunNightNowCommand?.RaiseCanExecuteChanged();
                RaiseDocumentsExportCommandStates();
                // CanOpenCorrections is re-notified together with the commands, so its binding
                // updates on every busy change.
                OnPropertyChanged(nameof(CanOpenCorrections));
            });
        }

        // ==========================================================
        // Счётчики нажатий кнопок
        // Запись в AppSettings по ключу-месяцу YYYY-MM сразу при нажатии.
        // ==========================================================
        private void IncrementButtonCounter(Func<AppSettings, Dictionary<string, int>> selector)
        {
            // Each press loads the whole settings store, increments the counter and saves it right
            // away. Any error is logged and that press goes uncounted.
            try
            {
                var store = new AppSettingsStore(AppIdentity.DataFolder);
                var s = store.Load();
                var d = selector(s);
                // The key is the local calendar month, so counts start fresh each month under a
                // new key.
                string key = DateTime.Now.ToString("yyyy-MM");
                // A missing key leaves cur at 0, so the first press of a month stores 1.
                d.TryGetValue(key, out int cur);
                d[key] = cur + 1;
                store.Save(s);
            }
            catch (Exception ex) { Log("IncrementButtonCounter EX: " + ex.Message); }
        }

        // Копия снимка — чтобы _previousSnap не делил ссылку с Snap
        // и сравнивался с актуальной кассой, а не зеркалом самого себя.
        private static KktSnapshot CloneSnap(KktSnapshot s) => new KktSnapshot
        {
            IsConnected = s.IsConnected,
            StatusText = s.StatusText,
            ComPort = s.ComPort,
            Baud = s.Baud,
            ModelName = s.ModelName,
            SerialNumber = s.SerialNumber,
            FnNumber = s.FnNumber,
            Inn = s.Inn,
            OrgName = s.OrgName,
            KktRegNumber = s.KktRegNumber,
            ShiftText = s.ShiftText,
            Shift24hText = s.Shift24hText,
            ShiftNumber = s.ShiftNumber,
            IsShiftExpired24h = s.IsShiftExpired24h,
            FnDaysLeft = s.FnDaysLeft,
            FnValidTo = s.FnValidTo,
            TaxSystems = s.TaxSystems,
            FfdNumber = s.FfdNumber,
            FfdKkt = s.FfdKkt,
            FfdFn = s.FfdFn,
            OfdInn = s.OfdInn,
            OfdName = s.OfdName,
            RetailAddress = s.RetailAddress,
            PlaceOfSettlement = s.PlaceOfSettlement,
            MarkingEnabled = s.MarkingEnabled,
            ExciseEnabled = s.ExciseEnabled,
            OfdHasUnsent = s.OfdHasUnsent,
            OfdUnsentDocumentsCount = s.OfdUnsentDocumentsCount,
            CanOpenShift = s.CanOpenShift,
            OperatorInfoText = s.OperatorInfoText
        };

        // ==========================================================
        // Обновления приложения
        // ==========================================================

        /// <summary>
        /// Стартовая проверка обновлений. Ждёт пока UI рисуется, чтобы не подвешивать старт.
        /// </summary>
        private async Task CheckForUpdatesOnStartupAsync()
        {
            // Unlike the manual check, a check that finds nothing or fails stays silent here apart
            // from the log.
            try
            {
                await Task.Delay(2000);
                var result = await _updateService.CheckForUpdateDetailedAsync(Log);
                // Info is set only when an update is available, and then the rejection branch is
                // not reached.
                if (result.Info != null)
                {
                    ShowPendingUpdate(result.Info);
                    return;
                }

                // Манифест обновления не прошёл проверку — предупреждаем оператора.
                if (result.IsRejected)
                {
                    UiLog(LogLevel.Warning, result.Message);
                }
            }
            catch (Exception ex)
            {
                // Startup errors are only logged, so a failed check never interrupts the operator.
                Log("CheckForUpdatesOnStartup EX: " + ex.Message);
            }
        }

        private void ShowPendingUpdate(UpdateInfo info)
        {
            // The update is stored even when postponed, so the button text and DownloadUpdateAsync
            // still have it.
            _pendingUpdate = info;
            UpdateButtonText = "Обновить до " + info.NewVersion.ToString(3);

            if (_updatePostponed)
            {
                Log($"Доступно обновление {info.NewVersion}, но пользователь отложил его.");
                return; // Не показываем UI-плашку — пользователь выбрал отложить
            }

            UpdateAvailable = true;
            Log($"Доступно обновление: {info.NewVersion}");
            // Being connected does not hide the banner; it only changes the message.
            // DownloadUpdateAsync is what refuses to start while connected.
            if (IsConnected)
            {
                UiLog(LogLevel.Info, "Доступно обновление " + info.NewVersion.ToString(3) + ". ККМ подключена — обновление подождёт до отключения.");
                return;
            }

            UiLog(LogLevel.Info, "Доступно обновление " + info.NewVersion.ToString(3) + ".");
        }

        /// <summary>
        /// Пользователь отказался обновляться прямо сейчас.
        /// Скрываем плашку. Отказ действует до следующего перезапуска приложения или ручной проверки.
        /// </summary>
        private void PostponeUpdate()
        {
            // Does nothing unless the banner is showing. The flag set here is read by
            // ShowPendingUpdate on later checks.
            if (!UpdateAvailable) return;
            _updatePostponed = true;
            UpdateAvailable = false;
            Log("Обновление отложено пользователем.");
            UiLog(LogLevel.Info, "Обновление отложено. Установить позже — кнопка «Проверить обновления».");
        }

        /// <summary>
        /// Ручная проверка обновлений по кнопке "Проверить обновления".
        /// Всегда делает свежий запрос и сбрасывает ранее отложенное обновление.
        /// </summary>
        private async Task ManualCheckForUpdatesAsync()
        {
            try
            {
                // BusyText is set directly rather than through RunBusy, so _busy is not set and
                // other commands stay enabled during the check.
                BusyText = "Проверка обновлений...";
                var result = await _updateService.CheckForUpdateDetailedAsync(Log);
                var info = result.Info;
                if (info != null)
                {
                    _updatePostponed = false; // Сбрасываем — пользователь проверил вручную
                    ShowPendingUpdate(info);
                }
                else if (result.IsRejected)
                {
                    // Манифест не прошёл проверки — предупреждаем пользователя.
                    UiLog(LogLevel.Warning, result.Message);
                }
                else if (result.Status == UpdateCheckStatus.Failed)
                {
                    // Ручная проверка — показываем причину сбоя оператору, не только в лог.
                    UiLog(LogLevel.Warning, "Не удалось проверить обновления: " + result.Message);
                }
                else
                {
                    // A check with no update and no error is logged only, with the installed
                    // version.
                    Log($"Обновлений нет, установлена последняя версия ({AppVersion.Current}).");
                }
                // Reached after every branch that did not throw, leaving the status at the
                // finished text.
                BusyText = "Готово";
            }
            catch (Exception ex)
            {
                Log("ManualCheckForUpdates EX: " + ex.Message);
            }
        }

        /// <summary>
        /// Отменяет текущее скачивание обновления (по кнопке "Отменить").
        /// После отмены UI возвращает кнопку "Обновить", чтобы скачивание можно было запустить заново.
        /// </summary>
        private void CancelUpdateDownload()
        {
            // Reads the field into a local, so the finally block in DownloadUpdateAsync nulling
            // _updateCts cannot change this call mid-way.
            var cts = _updateCts;
            // With nothing running or cancellation already requested, nothing more is done, so
            // repeated clicks do not log again.
            if (cts == null || cts.IsCancellationRequested)
                return;
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { return; } // Гонка с finally: скачивание уже завершилось
            // This status stays until DownloadUpdateAsync handles the cancellation and clears
            // DownloadStatusText.
            DownloadStatusText = "Отмена скачивания...";
            Log("Пользователь отменил скачивание обновления.");
        }

        /// <summary>
        /// Запускает скачивание и установку обновления с прогрессом в UI.
        /// После успешной установки приложение закрывается для перезапуска.
        /// </summary>
        private async Task DownloadUpdateAsync()
        {
            // Without a pending update, or while a download is already in progress, nothing
            // happens.
            if (_pendingUpdate == null) return;
            if (_isDownloading) return;

            // Пока ККМ подключена или перезапуск заблокирован — обновление не начинаем.
            if (IsConnected)
            {
                BusyText = "ККМ подключена — сначала отключитесь от ККМ.";
                Log("Обновление отложено: активно подключение к ККМ.");
                UiLog(LogLevel.Warning, "Обновление ждёт: отключитесь от ККМ, затем нажмите «Обновить».");
                return;
            }

            // Even when disconnected, KktConnectionGate can block a restart. Its reason is shown,
            // or a default text when the reason is null.
            if (!KktConnectionGate.CanRestartApp)
            {
                string reason = KktConnectionGate.RestartBlockedReason ?? "подключена ККМ";
                BusyText = "Обновление подождёт: " + reason + ".";
                Log("Обновление отложено: " + reason + ".");
                UiLog(LogLevel.Warning, "Обновление ждёт: " + reason + ". Дождитесь окончания, затем нажмите «Обновить».");
                return;
            }

            // Captured once, so replacing _pendingUpdate during the download does not change what
            // this run installs or reports.
            var info = _pendingUpdate;
            // Each download gets its own token source, published in _updateCts for the Cancel
            // button and cleared and disposed in the finally block.
            var cts = new CancellationTokenSource();
            _updateCts = cts;

            try
            {
                IsDownloading = true;
                DownloadPercent = 0;
                DownloadStatusText = "Скачивание v" + info.NewVersion.ToString(3) + "...";
                // The update button is hidden while downloading. Every outcome except Applied sets
                // UpdateAvailable back to true.
                UpdateAvailable = false;

                Log("=== UPDATE START ===");

                // Лог только на каждые скачанные 10%, без дубликатов.
                int lastPct = 0;
                // Shared by both callbacks: the progress callback recomputes it and the phase
                // callback appends the latest value to the status text.
                string mbDetail = "";

                var done = await _updateService.DownloadAndApplyAsync(
                    info,
                    Log,
                    pctInt =>
                    {
                        // For example, with lastPct at 0, progress 7 is skipped, 13 is logged as
                        // 10%, 19 is skipped against 10, and 20 is logged. 100 is always logged.
                        bool logIt = pctInt - lastPct >= 10 || pctInt == 100;

                        DownloadPercent = pctInt;

                        // МБ-деталь рассчитываем всегда.
                        if (info.SizeBytes > 0)
                        {
                            // Multiplying before dividing keeps precision, and long prevents
                            // overflow. For example, 52428800 bytes at 40% gives 20 of 50 MB.
                            // Files under 1 MiB give a total of 0, so no MB detail is shown.
                            long doneMb = info.SizeBytes * pctInt / 100 / 1048576;
                            long totalMb = info.SizeBytes / 1048576;
                            mbDetail = totalMb > 0 ? " · " + doneMb + "/" + totalMb + " МБ" : "";
                        }

                        if (logIt)
                        {
                            // Rounds down to a multiple of ten, so the log shows 10% for a
                            // callback at 13%, and later steps are measured from that rounded
                            // value.
                            lastPct = (pctInt == 100) ? 100 : (pctInt / 10) * 10;
                            Log(pctInt == 100
                                ? $"✅ Обновление {info.NewVersion} скачано."
                                : $"Скачано {lastPct}%");
                        }
                    },
                    phase =>
                    {
                        // Этап (проверка подписи, распаковка…) и МБ-деталь.
                        DownloadStatusText = "v" + info.NewVersion.ToString(3) + ": " +
                            phase + mbDetail;
                    },
                    () => !IsConnected && KktConnectionGate.CanRestartApp, // ✅ Не даём обновиться пока подключена касса
                    cts.Token);

                // DownloadAndApplyAsync завершился. Если Applied — приложение закрывается для перезапуска.
                // Если Postponed (подключена касса или перезапуск заблокирован) — обновление отложено.
                switch (done)
                {
                    // The app exits through the UI dispatcher, so the download state is not reset
                    // in this branch.
                    case UpdateApplyResult.Applied:
                        DownloadStatusText = "Скачано. Установка и перезапуск — секунда-другая...";
                        Log("Обновление скачано, перезапуск...");
                        _uiDispatcher.Invoke(() => Application.Current.Shutdown());
                        break;
                    case UpdateApplyResult.Canceled:
                        // Пользователь нажал "Отменить" — возвращаем кнопку "Обновить", чтобы
                        // скачивание можно было запустить заново.
                        IsDownloading = false;
                        DownloadPercent = 0;
                        DownloadStatusText = "";
                        UpdateAvailable = true;
                        UiLog(LogLevel.Info, "Скачивание обновления отменено.");
                        break;
                    case UpdateApplyResult.Postponed:
                        IsDownloading = false;
                        DownloadPercent = 0;
                        DownloadStatusText = "";
                        UpdateAvailable = true; // Возвращаем кнопку "Обновить" для повторной попытки
                        // A connected register gets its own message; otherwise the gate's reason,
                        // or the default text, is shown.
                        if (IsConnected)
                        {
                            UiLog(LogLevel.Warning, "Обновление скачано, но ККМ подключена — установка ждёт. Отключитесь от ККМ и нажмите «Обновить».");
                            break;
                        }
                        UiLog(LogLevel.Warning, "Обновление скачано, но " + (KktConnectionGate.RestartBlockedReason ?? "подключена ККМ") + " — установка ждёт. Дождитесь окончания и нажмите «Обновить».");
                        break;
                    // Covers any other UpdateApplyResult value. The button comes back so the
                    // operator can retry.
                    default:
                        Log("Не удалось скачать обновление.");
                        IsDownloading = false;
                        DownloadPercent = 0;
                        DownloadStatusText = "";
                        UpdateAvailable = true;
                        UiLog(LogLevel.Warning, "Не удалось скачать обновление. Попробуйте позже.");
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Пользователь отменил скачивание ("Отменить"), так что UI возвращает кнопку
                // "Обновить" — можно запустить снова.
                IsDownloading = false;
                DownloadPercent = 0;
                DownloadStatusText = "";
                UpdateAvailable = true;
                UiLog(LogLevel.Info, "Скачивание обновления отменено.");
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and the update button is restored, with no operator
                // message.
                Log("DownloadUpdate EX: " + ex.Message);
                IsDownloading = false;
                DownloadPercent = 0;
                DownloadStatusText = "";
                UpdateAvailable = true;
            }
            finally
            {
                // Освобождаем CTS, чтобы кнопка «Отменить» не дёргала
                // удалённый CTS при гонке.
                _updateCts = null;
                // Errors from Dispose are ignored so the finally block always completes.
                try { cts.Dispose(); } catch { }
            }
        }

        // ==========================================================
        // Последняя ошибка ККТ
        // ==========================================================
        public int LastKktErrorCode => _kkt.Service.LastErrorCode;

        /// <summary>
        /// This and the neighbouring error properties read _kkt.Service on every get, so they show
        /// the service's current values without caching.
        /// </summary>
        public string LastKktErrorRawText => _kkt.Service.LastErrorText;

        public string LastKktErrorStage => _kkt.Service.LastErrorStage;

        public string LastKktErrorFriendly
        {
            get
            {
                // A code of 0 means no error, so the friendly text is empty even if raw text
                // exists.
                int code = LastKktErrorCode;
                if (code == 0)
                {
                    return string.Empty;
                }

                // A non-empty override from the service takes priority over the formatted code and
                // raw text.
                string overrideText = _kkt.Service.LastErrorOverride;
                if (!string.IsNullOrEmpty(overrideText))
                {
                    return overrideText;
                }

                // Otherwise the text is built by LibFptrErrors.Format from the code and the raw
                // driver text.
                return LibFptrErrors.Format(code, LastKktErrorRawText);
            }
        }

        // ==========================================================
        // Коррекции
        // ==========================================================
        public async Task<bool> PrintCorrectionReceiptAsync(CorrectionReceiptRequest request)
        {
            // Stays false if RunBusy skipped the action because of a running operation, or if
            // printing threw.
            bool ok = false;

            await RunBusy(async () =>
            {
                BusyText = "Пробиваю чек коррекции...";
                // The request takes its FFD 1.2 flag from the current snapshot before being sent
                // to the register.
                request.IsFfd12OrHigher = _snap.IsFfd12OrHigher;
                ok = await _kkt.PrintCorrectionReceiptAsync(request, Log);

                // The shift state is re-read after printing whether or not printing succeeded.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                // SmartUpdateToCloudAsync runs before this, so at that point _previousSnap still
                // holds the state from before the operation.
                _previousSnap = CloneSnap(_snap);
                // The correction log is synced last, after the snapshot bookkeeping.
                await SyncCorrectionLogToCloudAsync();
            });

            return ok;
        }

        public FfdCorrectionsCheck CheckFfdBeforeCorrections(IReadOnlyCollection<CorrectionReceiptType> receiptTypes, out string error)
        {
            error = "";
            // A null FFD number is treated as "-", so both null and "-" reach the undetermined
            // branch.
            string ffd = _snap.FfdNumber ?? "-";

            // The checks run in order: unknown version, then returns on an old FFD, then success.
            // The first failing check sets error and returns.
            if (string.IsNullOrWhiteSpace(ffd) || ffd == "-")
            {
                error = "Не удалось определить версию ФФД кассы. Переподключите кассу и повторите отправку.";
                Log("❌ ФФД-проверка: версия ФФД не определена (FfdNumber = '-'). Отправка заблокирована, смена не тронута.");
                return FfdCorrectionsCheck.VersionUndetermined;
            }

            // Only the two return types depend on the FFD version. Income and expense corrections
            // pass on any known version.
            bool hasReturns = receiptTypes.Any(t =>
                t == CorrectionReceiptType.ReturnIncome || t == CorrectionReceiptType.ReturnExpense);

            if (hasReturns && !_snap.IsFfd11OrHigher)
            {
                error = "Касса работает на ФФД " + ffd + ". Чеки «возврат прихода» и «возврат расхода» на этой версии ФФД не поддерживаются — нужна перерегистрация ККМ на ФФД 1.2. Обратитесь в техподдержку КТО.";
                Log("❌ ФФД-проверка: в пачке есть возвраты, но касса на ФФД " + ffd + " (< 1.1). Нужно решение пользователя.");
                return FfdCorrectionsCheck.ReturnsRequireFfd11;
            }

            // Both branches return Ok; the FFD 1.2 check only changes the log text.
            if (_snap.IsFfd12OrHigher)
            {
                Log("✅ ФФД-проверка: касса на ФФД " + ffd + " (≥ 1.2) — теги 2108/1212/1214 будут переданы автоматически. Можно готовить смену.");
            }
            else
            {
                Log("✅ ФФД-проверка: касса на ФФД " + ffd + " — пачка совместима, можно готовить смену.");
            }

            return FfdCorrectionsCheck.Ok;
        }

        public async Task<bool> PrepareShiftForCorrectionsAsync()
        {
            bool result = false;

            await RunBusy(async () =>
            {
                Log("=== PREPARE SHIFT FOR CORRECTIONS ===");

                // Shift state is judged by comparing ShiftText to the open status text, ignoring
                // case. Any other text, including null, skips the Z-report and goes straight to
                // opening.
                if (string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase))
                {
                    BusyText = "Закрытие смены перед коррекциями (Z-отчёт)...";
                    _snap = await _kkt.CloseShiftAndRefreshAsync(Log, false);
                    RaiseAll();
                    RebuildNotices();
                    await SmartUpdateToCloudAsync();
                    _previousSnap = CloneSnap(_snap);

                    if (!string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
                    {
                        Log("❌ Не удалось закрыть смену перед отправкой коррекций.");
                        result = false;
                        // This return leaves only the lambda. The result stays false, and no shift
                        // is opened after a failed close.
                        return;
                    }
                }
                else
                {
                    Log("Смена уже закрыта — Z-отчёт до коррекций не нужен, сразу открываем.");
                }

                BusyText = "Открытие смены для коррекций...";
                // The open call is followed by the same refresh, notices, SmartUpdateToCloudAsync
                // and clone steps as the close.
                _snap = await _kkt.OpenShiftIfClosedAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);

                // Success is measured by the refreshed snapshot showing an open shift, not by the
                // call returning.
                result = string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase);
                Log(result
                    ? "✅ Смена открыта, можно отправлять коррекции."
                    : "❌ Не удалось открыть смену перед отправкой коррекций.");
            });

            return result;
        }

        public async Task<bool> FinishCorrectionsShiftAsync()
        {
            bool result = false;

            await RunBusy(async () =>
            {
                Log("=== FINISH SHIFT AFTER CORRECTIONS ===");
                BusyText = "Закрытие смены после коррекций (Z-отчёт)...";
                // The shift is closed without first checking its state. Success is judged only by
                // the snapshot afterwards showing a closed shift.
                _snap = await _kkt.CloseShiftAndRefreshAsync(Log, false);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);

                result = string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase);
                Log(result ? "✅ Финальный Z-отчёт после коррекций сделан." : "❌ Не удалось закрыть смену после коррекций.");
            });

            return result;
        }

        // ==========================================================
        // Обновление данных ККТ
        // ==========================================================
        public async Task RefreshKktInfoAsync()
        {
            // Goes through RunBusy, so a refresh asked for during another operation is dropped.
            await RunBusy(async () =>
            {
                BusyText = "Обновляю данные ККТ...";
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        public async Task AutoRefreshKktInfoSilentlyAsync()
        {
            // The timed refresh is skipped when disposed, busy or disconnected. It does not use
            // RunBusy, so it sets neither _busy nor BusyText.
            if (_disposed || _busy || !_snap.IsConnected)
            {
                return;
            }

            try
            {
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                // Activation is re-read only after the new snapshot is stored and cloned. Any
                // failure here is logged like a refresh failure.
                await RereadActivationAsync();
            }
            catch (Exception ex)
            {
                Log("AUTO REFRESH EX: " + ex.Message);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string OperatorInn
        {
            get => _operatorInn;
            set
            {
                // Input is normalized before comparing, so equivalent forms of the same INN cause
                // no notification and no save.
                string normalized = InnRuntimeStore.NormalizeInn(value);
                if (_operatorInn == normalized)
                {
                    return;
                }

                _operatorInn = normalized;
                OnPropertyChanged(nameof(OperatorInn));
                // The INN is saved on every real change, after listeners have been told.
                InnRuntimeStore.SetAndSave(_operatorInn, Log);
            }
        }
    }
}
