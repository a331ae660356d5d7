/*
 * Main window state and commands for one connected cash register, plus its links to a Google
 * Sheets record, the checks-upload service polling, the night cycle, checks export to Documents
 * and app updates. The constructor loads saved settings, builds commands whose CanExecute checks
 * share the _busy, _disposed, connection and activation flags, starts two 30-second timers and
 * starts cloud initialization on a background thread. FindAndApplyActivationAsync locates the
 * sheet row by registration number and stores its row and license key. ApplySheetRowData turns the
 * row into activation and subscription flags, which later gate commands and notices. Dispose stops
 * timers and polling before waiting for a running register operation and releasing the driver.
 */
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvvoDex.Services.KkmApi;
using static EvvoDex.Services.KktChecks;

namespace EvvoDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly GoogleSheetsKktLogService _cloudLog = new GoogleSheetsKktLogService(AppIdentity.DataFolder);
        private readonly AppUpdateService _updateService = new AppUpdateService();
        private string _busyText = "";
        private KktSnapshot _snap = new KktSnapshot();
        private string _subscriptionEndDateStr = "";
        /// <summary>
        /// Sheet row of the connected register; -1 until a row is found, and any value below 2
        /// makes the reread and cloud update methods do nothing.
        /// </summary>
        private int _currentSheetRow = -1;
        private string _currentLicenseKey = "";
        // Лента событий
        public ObservableCollection<string> LogEntries { get; } = new ObservableCollection<string>();

        // ---------------- Кэш 2108 (KKT_LOG) ----------------
        private readonly CorrectionSendArchiveService _correctionArchive = new CorrectionSendArchiveService(AppIdentity.DataFolder);
        private readonly NetworkInfoService _networkInfo = new NetworkInfoService();
        private string _operatorInn = "";
        // ---------------- Сервис ККМ (KKT_API) ----------------
        private readonly CancellationTokenSource _kkmApiCts = new CancellationTokenSource();
        private readonly object _kkmApiClientLock = new object();
        private bool _kkmApiEnabled = true;
        private string _kkmApiEnvironment = "prod";   // "prod" | "test"
        private string _kkmApiStatusText = "";
        private string _kkmApiLastTaskText = "";
        private string _kkmApiToken = "";
        // «Разбудить» цикл опроса KKT_API, например когда оператор ввёл новый токен
        private readonly SemaphoreSlim _kkmApiWake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Ordinal comparison: task identifiers are matched exactly, with no culture or case
        /// folding.
        /// </summary>
        private readonly HashSet<string> _kkmApiRejectedTasks = new(StringComparer.Ordinal);
        private string _kkmRememberedKey = "";
        private readonly HashSet<string> _kkmTokenCleaned = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (DateTime First, int Suppressed)> _kkmApiLogSeen = new();

        // ---------------- Ночной цикл ----------------
        private readonly AsyncLocal<bool> _nightRunFlow = new AsyncLocal<bool>();
        private bool _nightRunEnabled = true;
        private string _nightRunStatusText = "";
        private bool _nightShutdownEnabled = true;
        /// <summary>Предупреждения для UI.</summary>
        public ObservableCollection<UiNotice> Notices { get; } = new ObservableCollection<UiNotice>();

        /// <summary>Краткий текст причин блокировки для колонки Google-таблицы.</summary>
        public string KkmBlockReasonsText { get; private set; } = "";
        private string _lastLoggedBlockReasons = "";


        // --- Кэш и состояние подключения ---
        private string _cloudLastError = "";
        private ZeroSumsDisableResult _zeroSumsState = ZeroSumsDisableResult.NotSupported;
        private string _toiletCodeText = "";
        private string _exportLastNText = "10";
        private string _updateButtonText = "Обновить";
        private string _downloadStatusText = "";
        private string _rudeskId = "---";
        private string _kkmIpAddress = "";
        /// <summary>
        /// Default port, replaced in LoadSavedIpSettings only when a saved port is greater than
        /// zero.
        /// </summary>
        private string _kkmIpPort = "5555";
        public ObservableCollection<FoundKkmDevice> FoundDevices { get; } = new ObservableCollection<FoundKkmDevice>();
        public ObservableCollection<LogEvent> LiveLog { get; } = new ObservableCollection<LogEvent>();
        private bool _startWithWindows = true;
        private bool _trayNotifications = true;

        /// <summary>
        /// Call order matters: saved IP and UI settings load before the commands exist, and the
        /// sub-inits run before the first RaiseAll so every bound command and property is in place
        /// when the view first reads them.
        /// </summary>
        public MainViewModel(FileLogger logger = null)
        {
            // The dispatcher is captured once here, so later calls from background threads can
            // marshal to the UI; outside a WPF application it falls back to the creating thread's
            // dispatcher.
            _uiDispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _logger = logger ?? new FileLogger(AppIdentity.DataFolder);
            _kkt = new KktFacade();
            _healthService = new KktHealthService();
            _noticeBuilder = new NoticeBuilder("https://shop.example/order/fn-replacement");

            OperatorInn = InnRuntimeStore.GetCurrentInn() ?? "";
            LoadSavedIpSettings();
            LoadUiSettings();
            // Cloud initialization runs on the thread pool so a slow network does not block the
            // constructor; its exceptions are only logged.
            _ = Task.Run(() => { try { InitializeCloudLoggingFromEnvironment(); } catch (Exception ex) { Log($"Cloud init (bg) EX: {ex.Message}"); } });

            // Each command also refuses to run after Dispose; most register operations
            // additionally require a connection and no running busy operation.
            ConnectCommand = new RelayCommand(() => ConnectAsync(), () => !_busy && !_disposed);
            DisconnectCommand = new RelayCommand(() => DisconnectAsync(), () => IsConnected && !_busy && !_disposed);
            CheckShiftCommand = new RelayCommand(() => RefreshAsync(), () => IsConnected && !_busy && !_disposed);
            // Shift and reprint operations also need IsActivated, which comes only from the sheet
            // row through ApplySheetRowData.
            OpenShiftCommand = new RelayCommand(() => OpenShiftAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            CloseShiftAllCommand = new RelayCommand(() => CloseShiftAllAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            PrintLastDocCopyCommand = new RelayCommand(() => PrintLastDocCopyAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            OpenCorrectionCommand = new RelayCommand(OpenCorrection, () => CanOpenCorrections && !_disposed);
            ExportFnChecksCommand = new RelayCommand(() => ExportFnChecksJsonAsync(), () => IsConnected && !_busy && !_disposed);
            ExportKktSettingsCommand = new RelayCommand(() => ExportKktSettingsAsync(), () => IsConnected && !_busy && !_disposed);
            ImportKktSettingsCommand = new RelayCommand(() => ImportKktSettingsAsync(), () => IsConnected && !_busy && !_disposed);
            WriteToiletCodeCommand = new RelayCommand(() => WriteToiletCodeAsync(), () => IsConnected && !_busy && !_disposed);

            // Автопоиск
            ScanNetworkCommand = new RelayCommand(() => ScanNetworkAsync(), () => !_isScanning && !_disposed);

            // UI команды
            InitUiCommands();

            // Сервис ККМ: опрос задач для сервера выгрузки чеков
            InitKkmApi();

            // Ночной цикл
            InitNightRun();

            // Выгрузка чеков пользователю в «Документы» (json) и токен для неё
            InitDocumentsExport();

            // Команды обновления
            UpdateCommand = new RelayCommand(() => DownloadUpdateAsync(), () => _updateAvailable && !_isDownloading && !IsConnected && !_disposed);
            PostponeUpdateCommand = new RelayCommand(() => PostponeUpdate(), () => _updateAvailable && !_isDownloading && !_disposed);
            CancelUpdateCommand = new RelayCommand(() => CancelUpdateDownload(), () => _isDownloading && !_disposed);
            CheckUpdatesCommand = new RelayCommand(() => ManualCheckForUpdatesAsync(), () => !_busy && !_disposed);

            // Тихий однократный опрос update.json (без пуша при ошибке)
            CheckForUpdatesOnStartupAsync();

            // Таймер проверки истечения подписки (каждые 30 сек)
            _subscriptionCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _subscriptionCheckTimer.Tick += (_, _) => CheckSubscriptionExpiry();
            _subscriptionCheckTimer.Start();

            // Retry-timer: пере-подключаем к Google Sheets, как только сеть восстановится
            _cloudRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Retries happen only when the window is alive, a register is connected and the last
            // cloud attempt ended Offline, so a healthy or never-connected state does not trigger
            // extra sheet calls.
            _cloudRetryTimer.Tick += async (_, _) =>
            {
                if (_disposed) return;
                if (!_snap.IsConnected) return;
                if (CloudState != CloudConnState.Offline) return;

                Log("Авто-retry FindAndApplyActivation (CloudState=Offline)…");
                try { await FindAndApplyActivationAsync(); }
                catch (Exception ex) { Log($"Cloud retry EX: {ex.Message}"); }
            };
            _cloudRetryTimer.Start();

            WireNotices();
            RebuildNotices();
            RaiseAll();

            UiLog(LogLevel.Info, $"Программа запущена, версия {AppVersion.Current}.");
        }

        /// <summary>
        /// Idempotent through _disposed; every step has its own try/catch so one failing step does
        /// not skip the rest of the shutdown.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try { _subscriptionCheckTimer.Stop(); } catch { }
            try { _cloudRetryTimer.Stop(); } catch { }
            try { StopNightRun(); } catch { }
            try { _checksExportCts?.Cancel(); } catch { }
            // Остановить опрос KKT_API ДО ожидания busy/освобождения ККМ
            try { DisposeKkmApi(); } catch { }
            // Waits at most 5 seconds; after that the driver is disposed even if an operation is
            // still running.
            try { WaitBusyReleased(TimeSpan.FromSeconds(5)); } catch { }
            try { _kkt.Dispose(); } catch { }
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Polls _busy until it clears or the limit passes; the limit is checked only between 50 ms
        /// sleeps.
        /// </summary>
        private void WaitBusyReleased(TimeSpan limit)
        {
            var sw = Stopwatch.StartNew();
            // On the UI thread, a plain sleep would block the dispatcher, and any queued UI work
            // that ends the busy operation could never run.
            bool haveDispatcher = _uiDispatcher.CheckAccess();
            while (_busy && sw.Elapsed < limit)
            {
                if (haveDispatcher)
                {
                    // Pushing a nested frame that ends at Background priority lets all queued
                    // higher-priority work run first, then returns to the loop.
                    var frame = new DispatcherFrame();
                    _uiDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                    Dispatcher.PushFrame(frame);
                }
                Thread.Sleep(50);
            }
            if (_busy) Log("Закрытие программы: операция с кассой не завершилась за 5 с — закрываю драйвер ККМ.");
        }

        // -------------------------------------------------------------
        // Проверка истечения подписки (из ТЗ)
        // -------------------------------------------------------------
        private void CheckSubscriptionExpiry()
        {
            // No parsed end date means the subscription never expires here; ApplySheetRowData
            // leaves it null when the sheet cell is blank or unparseable.
            if (!_subscriptionEndDateTime.HasValue) return;
            if (DateTime.Now <= _subscriptionEndDateTime.Value) return;
            if (!_isSubscriptionActive) return;

            _isSubscriptionActive = false;
            // Corrections are tied to the same subscription, so both flags drop together.
            _hasCorrectionsSubscription = false;

            Log($"Подписка истекла (срок: {_subscriptionEndDateStr}).");

            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(HasCorrectionsSubscription));
            OnPropertyChanged(nameof(CanOpenCorrections));
            OnPropertyChanged(nameof(SubscriptionHint));
            RaiseCommandStates();
            RebuildNotices();
        }
        // -------------------------------------------------------------
        // Облачная интеграция (Google Sheets)
        // -------------------------------------------------------------
        public async Task FindAndApplyActivationAsync()
        {
            string rnmForFail = _snap.KktRegNumber;
            // The value "-" is treated like an empty number, and the method leaves CloudState
            // unchanged.
            if (string.IsNullOrWhiteSpace(rnmForFail) || rnmForFail == "-")
                return; // касса не подключена или рнм неизвестен

            // UI-лампочка: запускаем проверку. Фактический результат перезапишет ниже.
            await UiInvokeAsync(() => CloudState = CloudConnState.Checking).ConfigureAwait(false);

            // Pre-check доступности Google Sheets — быстрый TCP-петинг vs ~10 с зависания HTTP
            var probe = await CloudConnectivityCheck.ProbeAsync(2000).ConfigureAwait(false);
            if (!probe.Reachable)
            {
                Log($"Облако недоступно: {probe}");
                await UiInvokeAsync(() =>
                {
                    // This text shows in CloudLastError; CloudState becomes Offline, which lets
                    // the 30-second retry timer try again.
                    CloudLastError = probe.Reason.ToString() + ": " + probe.Detail;
                    CloudState = CloudConnState.Offline;
                }).ConfigureAwait(false);
                return;
            }

            const int maxAttempts = 4;
            Exception lastEx = null;
            int[] backoffsMs = { 0, 1000, 2000, 4000 };

            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (backoffsMs[attempt] > 0)
                    await Task.Delay(backoffsMs[attempt]).ConfigureAwait(false);

                try
                {
                    // "---" or null sends no client id; otherwise spaces are removed, e.g. "123
                    // 456 789" becomes "123456789".
                    string redClientForSheet = (RudeskId == null || RudeskId == "---")
                        ? null
                        : RudeskId.Replace(" ", "").Trim();

                    var data = await _cloudLog.FindOrCreateByRnmAsync(rnmForFail, _snap, Log, redClientForSheet).ConfigureAwait(false);
                    if (data == null)
                    {
                        // Не исключение, но и не строка — идём по retry-петле.
                        Log($"FindOrCreateByRnm: попытка {attempt + 1}/{maxAttempts} вернула null.");
                        // Clearing lastEx means that if the last attempt returned null, the final
                        // error reads as an empty response even when earlier attempts threw.
                        lastEx = null;
                        continue;
                    }

                    await UiInvokeAsync(() =>
                    {
                        // Row and license key are set before ApplySheetRowData, so the notices it
                        // rebuilds already see the new row.
                        _currentSheetRow = data.SheetRow;
                        // ИНН из строки таблицы не затираем.
                        _currentLicenseKey = data.LicenseKey ?? "";
                        ApplySheetRowData(data);
                        CloudLastError = "";
                        CloudState = CloudConnState.Online;
                    }).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log($"FindOrCreateByRnm (attempt {attempt + 1}): {ex.Message}");
                }
            }

            // Все попытки исчерпаны — Offline + описание последней ошибки в log
            await UiInvokeAsync(() =>
            {
                CloudState = CloudConnState.Offline;
                // lastEx is set only when the final attempt threw; otherwise the empty-response
                // text is used.
                CloudLastError = lastEx != null ? $"API: {lastEx.Message}" : "API: получен пустой ответ от Google Sheets";
            }).ConfigureAwait(false);
            if (lastEx != null)
                Log($"FindAndApplyActivationAsync: все попытки исчерпаны. Last EX: {lastEx.Message}");
        }

        /// <summary>
        /// Refreshes activation from the already known sheet row; it does nothing before
        /// FindAndApplyActivationAsync has stored a row of 2 or more.
        /// </summary>
        public async Task RereadActivationAsync()
        {
            if (_currentSheetRow < 2) return;
            try
            {
                // No ConfigureAwait here, so when called from the UI thread the property
                // notifications in ApplySheetRowData are raised back on that thread.
                var data = await _cloudLog.RereadActivationAsync(_currentSheetRow, Log);
                if (data == null) return;
                // Обновляем только если лицензия вернула значение (не затираем кэш null-ом). ИНН не перечитывается.
                if (!string.IsNullOrWhiteSpace(data.LicenseKey))
                    _currentLicenseKey = data.LicenseKey;
                ApplySheetRowData(data);
            }
            catch (Exception ex)
            {
                Log($"RereadActivationAsync EX: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps sheet cells to flags. Activation and subscription count as "on" only for the text
        /// "Да", compared case-insensitively. Example: Subscription "да" with an end date of
        /// yesterday gives notExpired false, so the subscription is off; the same row with a blank
        /// or unparseable date stays on, unless clock tampering is flagged.
        /// </summary>
        private void ApplySheetRowData(SheetRowData data)
        {
            bool newActivated = string.Equals(data.Activation, "Да", StringComparison.OrdinalIgnoreCase);
            if (newActivated != _isActivated)
            {
                Log($"Активация изменена: {_isActivated} → {newActivated} (из Google Sheets, колонка H='{data.Activation}')");
            }
            _isActivated = newActivated;
            // The clock-tampering flag is read from the sheet, and it overrides the subscription
            // cell below.
            _clockTampered = data.ClockTampered;

            _subscriptionEndDateStr = data.SubscriptionEndDate;
            _subscriptionEndDateTime = null;
            if (!string.IsNullOrWhiteSpace(data.SubscriptionEndDate))
            {
                _subscriptionEndDateTime = GoogleSheetsKktLogService.TryParseDate(data.SubscriptionEndDate);
            }

            bool subActive = string.Equals(data.Subscription, "Да", StringComparison.OrdinalIgnoreCase);
            bool notExpired = !_subscriptionEndDateTime.HasValue || DateTime.Now <= _subscriptionEndDateTime.Value;
            // Если зафиксирован сдвиг часов — подписку не трактуем как активную.
            bool newSubActive = subActive && notExpired && !_clockTampered;
            if (newSubActive != _isSubscriptionActive)
            {
                Log($"Подписка изменена: {_isSubscriptionActive} → {newSubActive} (колонка I='{data.Subscription}', срок='{data.SubscriptionEndDate}', истёк={!notExpired}, часы={_clockTampered})");
            }
            _isSubscriptionActive = newSubActive;
            _hasCorrectionsSubscription = _isSubscriptionActive; // архивация 2108 привязана к той же подписке

            // Every derived property and command state is refreshed because activation and
            // subscription feed CanExecute checks and the notices list.
            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(HasCorrectionsSubscription));
            OnPropertyChanged(nameof(CanOpenCorrections));
            OnPropertyChanged(nameof(SubscriptionHint));
            OnPropertyChanged(nameof(ActivationHint));
            OnPropertyChanged(nameof(ClockTampered));
            RaiseCommandStates();
            RebuildNotices();
        }

        /// <summary>
        /// Pushes the current snapshot to the sheet row. The previous snapshot is passed along so
        /// the service can compare the two, and the block reasons are computed from the current
        /// error state and written as one sheet value.
        /// </summary>
        public async Task SmartUpdateToCloudAsync()
        {
            // A row and a live connection are both required; otherwise nothing is sent.
            if (_currentSheetRow < 2 || !_snap.IsConnected) return;

            try
            {
                string redClient = (RudeskId == null || RudeskId == "---")
                    ? null
                    : RudeskId.Replace(" ", "").Trim();
                var blockReasons = KktBlockReasons.Analyze(_snap, BlockErrorCode, LastKktErrorRawText, null);
                string blockReasonsSheet = KktBlockReasons.ToSheetValue(_snap, blockReasons, null);
                await _cloudLog.UpdateDeviceDataIfChangedAsync(_currentSheetRow, _snap, _previousSnap, _clockTampered, Log, _currentLicenseKey, _tag2108Enabled, redClient, blockReasonsSheet);
            }
            catch (Exception ex)
            {
                Log($"SmartUpdateToCloudAsync EX: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the monthly correction statistics from the local archive, together with the saved
        /// close-shift and reprint counters read fresh from settings on each call.
        /// </summary>
        public async Task SyncCorrectionLogToCloudAsync()
        {
            if (!_snap.IsConnected) return;
            try
            {
                var allStats = _correctionArchive.GetAllMonthlyStats();
                if (allStats.Count == 0) { Log($"KKT_LOG: нет данных для выгрузки."); return; }
                var settings = new AppSettingsStore(AppIdentity.DataFolder).Load();
                Log($"KKT_LOG: найдено {allStats.Count} месяцев с данными.");
                await _cloudLog.SyncCorrectionStatsToLogAsync(_snap, allStats, Log, settings.CloseShiftCounts, settings.PrintLastDocCopyCounts);
            }
            catch (Exception ex)
            {
                Log($"SyncCorrectionLogToCloudAsync EX: {ex.Message}");
            }
        }

        /// <summary>
        /// Saved values replace the defaults only when they are meaningful: a blank address, a port
        /// of 0 or less, or a mode other than "IP" leaves the current field as it is.
        /// </summary>
        private void LoadSavedIpSettings()
        {
            try
            {
                var store = new AppSettingsStore(AppIdentity.DataFolder);
                var s = store.Load();
                if (!string.IsNullOrWhiteSpace(s.LastIpAddress)) _kkmIpAddress = s.LastIpAddress;
                if (s.LastIpPort > 0) _kkmIpPort = s.LastIpPort.ToString();
                if (s.LastConnectionMode == "IP") _isIpMode = true;
                if (!string.IsNullOrWhiteSpace(s.ToiletCode)) _toiletCodeText = s.ToiletCode;
                // Cached network details are loaded so they are known before any new network
                // lookup.
                _networkInfo.LoadFromCache(s.CachedExternalIp, s.CachedInternalIp, s.CachedMacAddress);
            }
            catch (Exception ex) { Log($"LoadSavedIpSettings EX: {ex.Message}"); }
        }

        /// <summary>
        /// Writes to the file log and the live log; each sink is guarded, so logging never throws
        /// into the caller.
        /// </summary>
        internal void Log(string s)
        {
            try { _logger.WriteLine(s); } catch { }
            try { PushLiveLog(s); } catch { }
        }

        private void OnPropertyChanged([CallerMemberName] string p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        /// <summary>
        /// Выполнить действие на UI-Dispatcher. Если Application.Current == null или мы уже
        /// на UI-потоке — действие выполняется сразу.
        /// </summary>
        private static Task UiInvokeAsync(System.Action action)
        {
            // Application.Current is read on each call because the method is static and has no
            // access to _uiDispatcher; without an application the action runs on the calling
            // thread.
            var disp = Application.Current?.Dispatcher;
            if (disp == null || disp.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            // InvokeAsync queues the action; the returned task completes after the action has run
            // on the UI thread.
            return disp.InvokeAsync(action).Task;
        }

        // Выгрузка чеков пользователю в «Документы» (json) и токен для неё.
        public RelayCommand ExportChecksToDocumentsCommand { get; private set; }
        public RelayCommand OpenChecksDocumentsFolderCommand { get; private set; }
        public RelayCommand RefreshKkmApiTokenCommand { get; private set; }
        /// <summary>Остановить текущую выгрузку вручную.</summary>
        public RelayCommand StopChecksExportCommand { get; private set; }
        /// <summary>Выгрузка в Документы сейчас идёт — кнопка показывает «Остановить».</summary>
        public bool IsChecksExportRunning => _checksExportCts != null;
        /// <summary>
        /// Смена источника отмены выгрузки: обновление привязки IsChecksExportRunning и
        /// пересчёт CanExecute кнопки «Остановить» на UI-Dispatcher.
        /// </summary>
        private void SetChecksExportCts(CancellationTokenSource cts)
        {
            _checksExportCts = cts;
            OnPropertyChanged(nameof(IsChecksExportRunning));
            _uiDispatcher.Invoke(() => StopChecksExportCommand?.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// The field is copied to a local first, so a concurrent SetChecksExportCts(null) cannot
        /// turn it null between the check and Cancel.
        /// </summary>
        private void StopChecksExport()
        {
            CancellationTokenSource cts = _checksExportCts;
            // A second press after cancellation has been requested does nothing.
            if (cts == null || cts.IsCancellationRequested) return;
            Log("Выгрузка в Документы: нажата «Остановить».");
            BusyText = "Выгрузка в Документы: останавливаю (дочитываю текущий документ)…";
            // The export may dispose its source between the read and Cancel; that case is ignored.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            StopChecksExportCommand.RaiseCanExecuteChanged();
        }

        /// <summary>Время раунда для подписи: «12 с», «7 мин 03 с», «2 ч 14 мин».</summary>
        private static string FormatElapsed(TimeSpan t)
        {
            // Examples: 45 s gives "45 с", 7 min 3 s gives "7 мин 03 с", 2 h 14 min 50 s gives "2
            // ч 14 мин". A negative span falls through to the last line and gives "0 с".
            if (t.TotalHours >= 1.0) return (int)t.TotalHours + " ч " + t.Minutes.ToString("00") + " мин";
            if (t.TotalMinutes >= 1.0) return (int)t.TotalMinutes + " мин " + t.Seconds.ToString("00") + " с";
            return Math.Max(0, (int)t.TotalSeconds) + " с";
        }

        public string ChecksDocumentsFolderText
        {
            get { return "Папка: " + Services.KkmApi.DocumentsChecksExport.BaseDir; }
        }

        private void InitDocumentsExport()
        {
            ExportChecksToDocumentsCommand = new RelayCommand(() => ExportChecksToDocumentsAsync(), () => IsConnected && !_busy && !_disposed);
            // Stop is enabled only between the start of an export and the first cancellation
            // request.
            StopChecksExportCommand = new RelayCommand(StopChecksExport, () => { var c = _checksExportCts; return c != null && !c.IsCancellationRequested; });
            // Opening the folder has no CanExecute, so it works without a connected register.
            OpenChecksDocumentsFolderCommand = new RelayCommand(OpenChecksDocumentsFolder);
            RefreshKkmApiTokenCommand = new RelayCommand(RefreshKkmApiToken, () => IsConnected && !_disposed);
        }

        private void RaiseDocumentsExportCommandStates()
        {
            ExportChecksToDocumentsCommand?.RaiseCanExecuteChanged();
            RefreshKkmApiTokenCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Непробитые документы по дням для РНМ → в Google-таблицу (KKT_UNREAD).
        /// </summary>
        private async Task SyncUnreadDaysToCloudAsync(string rnm)
        {
            try
            {
                // Collecting unread days runs on the thread pool; any failure, in collecting or in
                // writing to the sheet, is only logged.
                var unread = await Task.Run(() =>
                    Services.KkmApi.ChecksUploadTask.CollectUnreadDays(rnm, Log)).ConfigureAwait(false);
                await _cloudLog.SyncUnreadDaysAsync(_snap, unread, Log).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("KKT_UNREAD: не удалось записать в Google-таблицу: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks for a connection and an identity before entering the busy state, so a missing
        /// registration number or INN shows a message box instead of starting an operation.
        /// </summary>
        private async Task ExportChecksToDocumentsAsync()
        {
            var kkt = TryBuildKktIdentity();
            if (!IsConnected || kkt == null)
            {
                MessageBox.Show("Подключите ККМ: нужны её РНМ и ИНН.", "Выгрузка в Документы", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await RunBusy(() => ExportChecksToDocumentsAsync(kkt));
        }

        /// <summary>РНМ, ИНН, ФН, адрес и ОФД из снимка ККМ; null без РНМ или ИНН.</summary>
        private KktIdentity? TryBuildKktIdentity()
        {
            // The snapshot reference is copied once, so all fields are read from the same snapshot
            // even if _snap is replaced meanwhile.
            var snap = _snap;
            string? rnm = Clean(snap.KktRegNumber), inn = Clean(snap.Inn);
            if (rnm == null || inn == null) return null;
            // Only the registration number and INN are required; the FN number, address and OFD
            // name fall back to empty strings.
            return new KktIdentity(rnm, inn, Clean(snap.FnNumber) ?? "", Clean(snap.RetailAddress) ?? "", Clean(snap.OfdName) ?? "");
        }

        /// <summary>РНМ подключённой ККМ или null.</summary>
        private string? CurrentRnm() => _snap.IsConnected ? Clean(_snap.KktRegNumber) : null;

        private void OpenChecksDocumentsFolder()
        {
            string rnm = CurrentRnm();
            // The per-register folder is used only when it already exists; otherwise the base
            // export folder opens.
            string dir = (rnm != null && Directory.Exists(Services.KkmApi.DocumentsChecksExport.DirFor(rnm)))
                ? Services.KkmApi.DocumentsChecksExport.DirFor(rnm)
                : Services.KkmApi.DocumentsChecksExport.BaseDir;
            OpenFolder(dir);
        }

        /// <summary>Открыть папку в проводнике (создаётся при необходимости).</summary>
        private void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first so that the explorer never opens a missing path; the
                // path is quoted to survive spaces.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log("Открытие папки выгрузки EX: " + ex.Message); }
        }

        /// <summary>
        /// Сбросить текущий токен подключённой ККМ. Без РНМ/ИНН — сообщение в строке состояния.
        /// </summary>
        private void RefreshKkmApiToken()
        {
            _kkmApiToken = "";
            if (TryBuildKkmApiCredentials() == null)
            {
                BusyText = "Токен не получен: нет РНМ/ИНН подключённой ККМ.";
                OnPropertyChanged(nameof(KkmApiToken));
                return;
            }
            UiLog(LogLevel.Info, "Сервис ККМ: токен обновлён — запрашиваю задачи.");
            WakeKkmApi("токен обновлён");
        }

        /// <summary>
        /// Resets the error streak and wakes the poll loop. The semaphore has a maximum of 1 and is
        /// released only at count 0, so several wakes before the loop runs collapse into one.
        /// </summary>
        private void WakeKkmApi(string reason)
        {
            _kkmApiErrorStreak = 0;
            Log("Сервис ККМ: " + reason + " — сразу запрашиваю задачу на выгрузку.");
            // A race between the count check and Release, or a semaphore disposed during shutdown,
            // is ignored.
            try { if (_kkmApiWake.CurrentCount == 0) _kkmApiWake.Release(); }
            catch (SemaphoreFullException) { }
            catch (ObjectDisposedException) { }
        }

        public bool KkmApiEnabled
        {
            get { return _kkmApiEnabled; }
            set
            {
                if (_kkmApiEnabled == value) return;
                _kkmApiEnabled = value;
                OnPropertyChanged(nameof(KkmApiEnabled));
                // The on/off choice is saved to settings right away.
                SaveKkmApiSettings(s => s.KkmApiEnabled = value);
                Log("Сервис ККМ: опрос задач " + (value ? "включён" : "выключен") + ".");
            }
        }

        /// <summary>Тестовый сервер вместо рабочего.</summary>
        public bool KkmApiUseTestServer
        {
            get { return KkmApiClient.IsTestEnvironment(_kkmApiEnvironment); }
            set
            {
                // Only "test" and "prod" are written; switching rebuilds the client so later
                // requests go to the other server.
                string env = value ? "test" : "prod";
                if (_kkmApiEnvironment == env) return;
                _kkmApiEnvironment = env;
                OnPropertyChanged(nameof(KkmApiUseTestServer));
                OnPropertyChanged(nameof(KkmApiServerText));
                SaveKkmApiSettings(s => s.KkmApiEnvironment = env);
                ResetKkmApiClient();
                Log("Сервис ККМ: сервер → " + KkmApiServerText + ".");
            }
        }

        /// <summary>Хост активного сервера — для подписей в интерфейсе.</summary>
        public string KkmApiServerText { get { return CurrentKkmApiBaseUri().Host; } }

        public KkmApiState KkmApiStatus { get { return _kkmApiState; } }

        /// <summary>Модификатор светофора карточки «Сервис ККМ»: ok / busy / warn / error / off.</summary>
        public string KkmApiStatusLevel
        {
            // Busy and NotBound both map to "warn"; any state not listed maps to "off".
            get
            {
                switch (_kkmApiState)
                {
                    case KkmApiState.Online: return "ok";
                    case KkmApiState.Running: return "busy";
                    case KkmApiState.Busy:
                    case KkmApiState.NotBound: return "warn";
                    case KkmApiState.Error: return "error";
                    default: return "off";
                }
            }
        }

        public string KkmApiStatusText { get { return _kkmApiStatusText; } }

        /// <summary>Последняя задача на выгрузку.</summary>
        public string KkmApiLastTaskText { get { return _kkmApiLastTaskText; } }

        /// <summary>Токен выгрузки для РНМ подключённой ККМ; сохраняется в хранилище токенов.
        /// Пусто — токена пока нет.</summary>
        public string KkmApiToken
        {
            get { return _kkmApiToken; }
            // Trims the entered text. If it matches the current token, or no register is
            // connected, nothing happens.
            set
            {
                string token = (value ?? "").Trim();
                string rnm = CurrentRnm();
                if (token == _kkmApiToken || rnm == null) return;
                // Raising the change without storing makes the binding read the old value back, so
                // the rejected text disappears from the field.
                if (token.Length == 0 || token.Contains(' '))
                {
                    OnPropertyChanged(nameof(KkmApiToken)); // вернуть значение в поле, не записывая мусор
                    return;
                }
                // The token is stored in the vault first; if that write fails, the field keeps the
                // previous token.
                if (!KkmTokenVault.Write(rnm, token, out string error))
                {
                    Log($"Сервис ККМ: новый токен для РНМ {rnm} не сохранён ({error}) — остаётся прежний.");
                    OnPropertyChanged(nameof(KkmApiToken));
                    return;
                }
                _kkmApiToken = token;
                // After a successful vault write, the token for this registration number is
                // removed from the settings store.
                RemoveTokenFromSettings(rnm, token, true);
                OnPropertyChanged(nameof(KkmApiToken));
                Log("Сервис ККМ: токен для РНМ " + rnm + " изменён вручную.");
                // Новый токен: сразу проверяем задачи на сервере — не дожидаясь следующего сна
                WakeKkmApi("получен новый токен");
            }
        }

        public RelayCommand CopyKkmApiTokenCommand { get; private set; }
        public RelayCommand ImportKkmApiTokenCommand { get; private set; }
    }
}
