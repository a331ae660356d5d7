/*
 * Decides whether to power off the computer after the scheduled midnight run, and exposes the main
 * window's KKM, cloud, update, export and connection state as bindable properties. A timer drives
 * CheckNightShutdownSchedule, which checks flags, the time window, a per-day memo and the settings
 * saved on disk, then starts NightShutdownAsync at most once per decision. That loop keeps asking
 * NightShutdownProblemAsync for a blocking reason and issues shutdown.exe only after
 * NightShutdownChecks clean passes in a row. RebuildNotices and SetBlockState turn the device
 * snapshot _snap into notices and a block flag, while most display properties read _snap directly,
 * so code that replaces _snap must raise their change notifications afterwards. Setters skip
 * unchanged values and also raise the names of the computed properties that depend on them; work
 * done on background threads reaches the UI through _uiDispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using EvvoDex.Models;
using EvvoDex.Services;
using static EvvoDex.Services.KktChecks;
using EvvoDex.Utils;

namespace EvvoDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Таймер: с 01:00 до 03:00, после ночного прогона, запущенного в 00:00,
        /// решает, выключать ли компьютер (не чаще раза в сутки).
        /// </summary>
        private void CheckNightShutdownSchedule()
        {
            // Both the night run and the shutdown option must be on, and _nightShutdownRunning
            // keeps a second shutdown task from starting while one is already checking.
            if (_disposed || !_nightRunEnabled || !_nightShutdownEnabled || _nightShutdownRunning)
            {
                return;
            }
            var now = DateTime.Now;
            // The window starts at 01:00 and ends before NightShutdownUntilHour, so a tick at
            // 00:59 or exactly at that hour does nothing.
            if (now.Hour < 1 || now.Hour >= NightShutdownUntilHour)
            {
                return;
            }
            // The invariant-culture date string is the per-day key, compared against both the
            // in-memory memo and the persisted NightShutdownLastDate.
            var today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (_nightShutdownDecidedFor == today)
            {
                return;
            }
            // Settings are reloaded from disk on every qualifying tick, so a run started or a
            // shutdown recorded elsewhere in the process is seen here.
            var s = new AppSettingsStore(AppIdentity.DataFolder).Load();
            // On a read failure nothing is memoised, so the next tick tries again instead of
            // giving up for the day.
            if (s.IsReadFailure)
            {
                return;
            }
            // A shutdown was already ordered today, possibly before a restart of the program, so
            // the day is marked decided without doing anything else.
            if (s.NightShutdownLastDate == today)
            {
                _nightShutdownDecidedFor = today;
                return;
            }
            // Выключаем только после прогона, запущенного сегодня в 00:00 по расписанию.
            if (!DateTime.TryParseExact(s.NightRunStartedAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var started) || started.Date != now.Date || started.Hour != 0)
            {
                return;
            }
            // The day is deliberately not memoised here, so the following ticks come back and
            // decide once the run finishes.
            if (_nightRunActive)
            {
                return; // сегодняшний ночной прогон ещё идёт — решение ниже
            }
            // Marked decided before the KKM check so that the refusal below is logged and appended
            // to the status only once per day.
            _nightShutdownDecidedFor = today;
            if (!s.NightRunKkmConnected)
            {
                Log("Ночное выключение: ККМ этой ночью была выключена (прогон к ней не подключился) — компьютер не выключаю.");
                SetNightRunStatus(_nightRunStatusText + " Компьютер НЕ выключен: ККМ была выключена.");
                return;
            }
            // The flag is set before the fire-and-forget call so the next tick cannot start a
            // second task; NightShutdownAsync clears it in its finally block.
            _nightShutdownRunning = true;
            _ = NightShutdownAsync();
        }

        /// <summary>
        /// Все условия штатной работы ККМ одной проверкой; null — всё в порядке,
        /// иначе краткая причина. Подключённую ККМ отключает через UI-поток.
        /// </summary>
        private async Task<string?> NightShutdownProblemAsync()
        {
            // Conditions are checked in a fixed order and the first one that fails is returned, so
            // the log shows one reason per check even when several apply.
            if (_nightRunActive)
            {
                return "ночной прогон ещё идёт";
            }
            if (_correctionWindowOpen)
            {
                return "открыто окно чеков коррекции";
            }
            if (_busy)
            {
                return "идёт операция с кассой";
            }
            if (_checksExportCts != null)
            {
                return "идёт выгрузка чеков в Документы";
            }
            // A still-open connection is the only condition this method resolves itself, because
            // the port has to be released before the computer powers off.
            if (_snap.IsConnected)
            {
                // DisconnectAsync must run on the UI thread; Unwrap makes the await wait for the
                // disconnect itself, not only for the dispatcher to start it, and the connection
                // state is read again afterwards.
                await _uiDispatcher.InvokeAsync<Task>(DisconnectAsync).Task.Unwrap().ConfigureAwait(false);
                if (_snap.IsConnected)
                {
                    return "не удалось отключиться от ККМ";
                }
            }
            return null;
        }

        /// <summary>
        /// Runs in the background after CheckNightShutdownSchedule has decided; any exit path,
        /// including an exception, resets _nightShutdownRunning in finally.
        /// </summary>
        private async Task NightShutdownAsync()
        {
            try
            {
                Log("Ночное выключение (01:00): проверяю, что работа закончена и порт ККМ свободен.");
                // Требуем три проверки ПОДРЯД с паузой. Если три подряд не набрать
                // к 03:00 (но не раньше чем через 10 минут) — компьютер не выключаем;
                // причины в лог.
                var giveUpAt = DateTime.Today.AddHours(NightShutdownUntilHour);
                // Guarantees at least ten minutes of attempts: if the task starts at 02:55 with a
                // 03:00 limit, giveUpAt moves to 03:05.
                if (giveUpAt < DateTime.Now.AddMinutes(10))
                {
                    giveUpAt = DateTime.Now.AddMinutes(10);
                }
                // Number of consecutive clean checks; any problem resets it to zero, so pass,
                // pass, fail needs the full count again from the start.
                int passed = 0;
                while (passed < NightShutdownChecks)
                {
                    // Stops quietly when the view model is disposed; the finally block still
                    // clears the running flag.
                    if (_disposed)
                    {
                        return;
                    }
                    string? problem;
                    try
                    {
                        problem = await NightShutdownProblemAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // An exception in a check is treated as an ordinary failed check, so it
                        // resets the counter and counts towards giving up instead of ending the
                        // loop.
                        problem = "ошибка проверки: " + ex.Message;
                    }
                    if (problem == null)
                    {
                        passed++;
                        Log($"Ночное выключение: проверка {passed} из {NightShutdownChecks} пройдена — прогон закончен, касса свободна, порт отключён.");
                        // The pause comes only between passes, so with NightShutdownChecks passes
                        // the fastest path takes (NightShutdownChecks − 1) × 10 seconds.
                        if (passed < NightShutdownChecks)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                        }
                        continue;
                    }
                    passed = 0;
                    Log("Ночное выключение: " + problem + ".");
                    // Giving up is checked only after a failure, so a streak that is running when
                    // giveUpAt passes is allowed to finish; the day stays memoised and is not
                    // retried by this process.
                    if (DateTime.Now >= giveUpAt)
                    {
                        SetNightRunStatus(_nightRunStatusText + " Компьютер НЕ выключен: " + problem + ".");
                        Log($"Ночное выключение: до {giveUpAt:HH:mm} три проверки подряд не прошли — компьютер не выключаю.");
                        Notify("Ночное выключение", "Компьютер не выключен: " + problem + ".", StatusLevel.Warning);
                        return;
                    }
                    // A failed check waits longer than a passed one to give the run, the export or
                    // the operator time to finish.
                    await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                }
                // Перед командой перепроверяем, что касса не занята снова,
                // чтобы shutdown не вошёл в штатную работу с ККМ.
                if (_disposed || _busy || _nightRunActive || _checksExportCts != null)
                {
                    Log("Ночное выключение: перед командой касса снова занята — компьютер не выключаю.");
                    // Clearing the memo lets a later timer tick inside the window make the
                    // decision again, unlike the give-up path above.
                    _nightShutdownDecidedFor = null;
                    return;
                }
                Log("Ночное выключение: три проверки пройдены — выключаю компьютер через 60 секунд (отмена: shutdown /a).");
                // The date is persisted before the command, so after a restart later the same day
                // CheckNightShutdownSchedule sees NightShutdownLastDate and does not shut down
                // again.
                SaveKkmApiSettings(s => s.NightShutdownLastDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // The shown time is now plus one minute, matching the 60-second delay given to
                // shutdown.exe.
                SetNightRunStatus(_nightRunStatusText + " Компьютер выключен в " + DateTime.Now.AddMinutes(1).ToString("HH:mm") + ".");
                Notify("Ночное выключение", "Компьютер выключится через 60 секунд.", StatusLevel.Warning);
                StartWindowsShutdown();
            }
            catch (Exception ex)
            {
                Log("Ночное выключение EX: " + ex.Message);
            }
            finally
            {
                _nightShutdownRunning = false;
            }
        }

        /// <summary>
        /// Asks Windows for a shutdown with a 60-second delay and a visible message; during that
        /// delay "shutdown /a" cancels it.
        /// </summary>
        private static void StartWindowsShutdown()
        {
            // UseShellExecute must be false for CreateNoWindow to take effect.
            Process.Start(new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = "/s /t 60 /c \"КТО: ночной прогон закончен, компьютер выключается. Отмена: shutdown /a\"",
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }

        /// <summary>
        /// The field is written on the calling thread and the change notification is posted to the
        /// UI thread, so background tasks can call this; callers append to the current text rather
        /// than replacing it.
        /// </summary>
        private void SetNightRunStatus(string text)
        {
            _nightRunStatusText = text;
            _uiDispatcher.BeginInvoke(() => OnPropertyChanged(nameof(NightRunStatusText)));
        }

        // Фоновые потоки меняют _nightRunActive: CanExecute кнопки ручного
        // запуска обновляем на UI-потоке.
        private void RaiseNightRunCommand()
        {
            _uiDispatcher.BeginInvoke(() => RunNightNowCommand?.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Computed from the collection, so it is refreshed only through OnNoticesChanged.
        /// </summary>
        public bool HasNotices => Notices.Count > 0;

        /// <summary>
        /// Each extra subscription would raise HasNotices once more per change.
        /// </summary>
        private void WireNotices()
        {
            Notices.CollectionChanged += OnNoticesChanged;
        }

        private void OnNoticesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasNotices));
        }

        public bool IsKkmBlocked { get; private set; }

        /// <summary>
        /// Rebuilds the notice list from a fresh health reading of _snap and updates the block
        /// state; when disconnected it only clears and unblocks.
        /// </summary>
        private void RebuildNotices()
        {
            Notices.Clear();
            if (!IsConnected)
            {
                // Disconnected means not blocked with no reasons; _lastLoggedBlockReasons is kept,
                // so reconnecting with the same reasons logs nothing new.
                SetBlockState(false, string.Empty);
                return;
            }
            // The subscription flag and the latest error code and text are passed in along with
            // the snapshot, which is why changing HasCorrectionsSubscription calls this method
            // again.
            var health = _healthService.ReadHealth(_snap, HasCorrectionsSubscription, BlockErrorCode, LastKktErrorRawText);
            foreach (var notice in _noticeBuilder.Build(health))
            {
                Notices.Add(notice);
            }
            var text = KktBlockReasons.ToText(health.BlockReasons);
            SetBlockState(health.IsBlocked, text);
            // Logs only when the reason text changes, so repeated rebuilds with the same state do
            // not flood the log; a change to empty text updates the memo and logs nothing.
            if (text != _lastLoggedBlockReasons)
            {
                _lastLoggedBlockReasons = text;
                if (health.IsBlocked)
                {
                    // A blocked state logs only the blocking message and returns, so the warning
                    // line below is never written for it.
                    Log("❌ ККМ заблокирована. Причины:\n" + text);
                    return;
                }
                if (text.Length > 0)
                {
                    Log("⚠ Состояние ККМ:\n" + text);
                }
            }
        }

        private int BlockErrorCode => _kkt.Service.RecentErrorCode;

        /// <summary>
        /// Null while disconnected, so the UI shows no timestamp for a stale snapshot.
        /// </summary>
        public DateTime? BlockStatusReadAt
        {
            get
            {
                if (!IsConnected)
                {
                    return null;
                }
                return _snap.ReadAt;
            }
        }

        // Полные тексты причин и диагностики блокировки. Считаются на состоянии
        // _snap и НЕ вызывают RebuildNotices.
        public List<BlockReason> GetBlockReasons()
        {
            // Returns a new empty list while disconnected, so callers can iterate without null
            // checks.
            if (!IsConnected) return [];
            return KktBlockReasons.Analyze(_snap, BlockErrorCode, LastKktErrorRawText, null);
        }

        public List<KeyValuePair<string, string>> GetBlockDiagnostics()
        {
            if (!IsConnected) return [];
            return KktBlockReasons.BuildDiagnostics(_snap, BlockErrorCode, LastKktErrorRawText);
        }

        // Текст отчёта о причинах блокировки.
        public string BuildBlockReportText()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Состояние ККМ на {DateTime.Now:dd.MM.yyyy HH:mm}");
            if (!IsConnected)
            {
                sb.AppendLine("ККМ не подключена.");
                return sb.ToString();
            }
            var reasons = GetBlockReasons();
            // Blocked outranks warnings: any reasons without a block give "есть предупреждения",
            // and no reasons give "работает".
            sb.AppendLine(KktBlockReasons.IsBlocked(_snap, reasons)
                ? "СТАТУС: ЗАБЛОКИРОВАНА"
                : (reasons.Count > 0 ? "СТАТУС: есть предупреждения" : "СТАТУС: работает"));
            if (reasons.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Причины:");
                sb.AppendLine(KktBlockReasons.ToText(reasons));
            }
            sb.AppendLine();
            sb.AppendLine("Данные ККМ:");
            foreach (var kv in GetBlockDiagnostics())
                sb.AppendLine($"{kv.Key}: {kv.Value}");
            return sb.ToString();
        }

        // Перечитка состояния смены/ФН/ОФД: RefreshShiftAsync + RaiseAll +
        // RebuildNotices через RunBusy.
        public Task RefreshBlockStatusAsync()
        {
            if (!IsConnected) return Task.CompletedTask;
            return RunBusy(async () =>
            {
                BusyText = "Читаю состояние ККМ...";
                // _snap is replaced before RaiseAll and RebuildNotices, so the bindings and the
                // notices are built from the fresh reading.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
            });
        }

        // Состояние блокировки и текст причин; уведомления — только при изменении.
        private void SetBlockState(bool blocked, string text)
        {
            // Skipping when nothing changed avoids redundant UI notifications on every rebuild.
            if (IsKkmBlocked == blocked && KkmBlockReasonsText == text)
            {
                return;
            }

            IsKkmBlocked = blocked;
            KkmBlockReasonsText = text;
            OnPropertyChanged(nameof(IsKkmBlocked));
            OnPropertyChanged(nameof(KkmBlockReasonsText));
            // ConnStateText is raised as well, so a binding to it re-reads after a block change.
            OnPropertyChanged(nameof(ConnStateText));
        }

        // Облако: иконка + подпись статуса (Online ☁, Offline ⚠, иначе …).
        public CloudConnState CloudState
        {
            get => _cloudState;
            set
            {
                if (_cloudState == value)
                {
                    return;
                }

                _cloudState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CloudStateIcon));
                OnPropertyChanged(nameof(CloudStateText));
            }
        }

        public string CloudStateIcon => _cloudState switch
        {
            CloudConnState.Online => "☁",
            CloudConnState.Offline => "⚠",
            _ => "…"
        };

        /// <summary>
        /// Offline shows the last error when one is recorded, otherwise a generic "will retry"
        /// message; any state other than Online and Offline reads as still checking.
        /// </summary>
        public string CloudStateText => _cloudState switch
        {
            CloudConnState.Online => "Облако: подключено",
            CloudConnState.Offline => string.IsNullOrWhiteSpace(_cloudLastError)
                ? "Облако: недоступно — повторим автоматически"
                : "Облако: " + _cloudLastError,
            _ => "Облако: проверка…"
        };

        public string CloudLastError
        {
            get => _cloudLastError;
            set
            {
                if (_cloudLastError == value)
                {
                    return;
                }

                // Null is stored as an empty string, so CloudStateText falls back to the generic
                // offline message.
                _cloudLastError = value ?? "";
                OnPropertyChanged();
                OnPropertyChanged(nameof(CloudStateText));
            }
        }

        // Логотип-статус лога (иконка + подпись).
        public bool IsLogEnabled
        {
            get => _isLogEnabled;
            set
            {
                if (_isLogEnabled == value)
                {
                    return;
                }

                _isLogEnabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LogIcon));
                OnPropertyChanged(nameof(LogText));
            }
        }

        public string LogIcon => _isLogEnabled ? "🟢" : "⚫";

        public string LogText => _isLogEnabled ? "Лог: вкл" : "Лог: выкл";

        // Результат отключения печати нулей в Z-отчёте: иконка + подпись.
        public ZeroSumsDisableResult ZeroSumsState
        {
            get => _zeroSumsState;
            set
            {
                if (_zeroSumsState == value)
                {
                    return;
                }

                _zeroSumsState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ZeroSumsStateIcon));
                OnPropertyChanged(nameof(ZeroSumsStateText));
            }
        }

        /// <summary>
        /// Disabled and AlreadyDisabled share the same tick, NotSupported gets a question mark, and
        /// any other value, including the default, is shown as zeros still printed.
        /// </summary>
        public string ZeroSumsStateIcon => _zeroSumsState switch
        {
            ZeroSumsDisableResult.Disabled => "✅",
            ZeroSumsDisableResult.AlreadyDisabled => "✅",
            ZeroSumsDisableResult.NotSupported => "❓",
            _ => "⚠"
        };

        public string ZeroSumsStateText => _zeroSumsState switch
        {
            ZeroSumsDisableResult.Disabled => "Нули в Z-отчёте: скрыты",
            ZeroSumsDisableResult.AlreadyDisabled => "Нули в Z-отчёте: уже скрыты",
            ZeroSumsDisableResult.NotSupported => "Нули в Z-отчёте: не определено (используется per-report флаг)",
            _ => "Нули в Z-отчёте: печатаются"
        };

        public RelayCommand ConnectCommand { get; }
        public RelayCommand DisconnectCommand { get; }
        public RelayCommand CheckShiftCommand { get; }
        public RelayCommand OpenShiftCommand { get; }
        public RelayCommand CloseShiftAllCommand { get; }
        public RelayCommand PrintLastDocCopyCommand { get; }
        public RelayCommand OpenCorrectionCommand { get; }
        public RelayCommand ExportFnChecksCommand { get; }
        public RelayCommand ExportKktSettingsCommand { get; }
        public RelayCommand ImportKktSettingsCommand { get; }
        public RelayCommand WriteToiletCodeCommand { get; }

        // Код туалета и режим выгрузки чеков: 0 — все, 1 — последние N, 2 — за период.
        public string ToiletCodeText { get => _toiletCodeText; set { if (_toiletCodeText == value) return; _toiletCodeText = value ?? ""; OnPropertyChanged(); } }

        /// <summary>
        /// The three flags act as a radio group over _exportMode: setting one to false is ignored,
        /// and setting one to true switches the mode; for example, IsExportModePeriod = true while
        /// the mode is 0 sets it to 2 and raises all three.
        /// </summary>
        public bool IsExportModeAll { get => _exportMode == 0; set { if (value && _exportMode != 0) { _exportMode = 0; RaiseExportMode(); } } }
        public bool IsExportModeLastN { get => _exportMode == 1; set { if (value && _exportMode != 1) { _exportMode = 1; RaiseExportMode(); } } }
        public bool IsExportModePeriod { get => _exportMode == 2; set { if (value && _exportMode != 2) { _exportMode = 2; RaiseExportMode(); } } }
        /// <summary>
        /// All three names are raised together so every radio button in the group re-reads its
        /// checked state.
        /// </summary>
        private void RaiseExportMode() { OnPropertyChanged(nameof(IsExportModeAll)); OnPropertyChanged(nameof(IsExportModeLastN)); OnPropertyChanged(nameof(IsExportModePeriod)); }
        public string ExportLastNText { get => _exportLastNText; set { if (_exportLastNText == value) return; _exportLastNText = value; OnPropertyChanged(); } }
        public DateTime? ExportDateFrom { get => _exportDateFrom; set { if (_exportDateFrom == value) return; _exportDateFrom = value; OnPropertyChanged(); } }
        public DateTime? ExportDateTo { get => _exportDateTo; set { if (_exportDateTo == value) return; _exportDateTo = value; OnPropertyChanged(); } }

        public RelayCommand UpdateCommand { get; }
        public RelayCommand CheckUpdatesCommand { get; }
        public RelayCommand PostponeUpdateCommand { get; }
        public RelayCommand CancelUpdateCommand { get; }

        public Action? OpenCorrectionRequested { get; set; }
        public RelayCommand ScanNetworkCommand { get; }

        /// <summary>
        /// These properties read _snap directly and raise nothing themselves, so whoever replaces
        /// _snap must notify them, as RefreshBlockStatusAsync does with RaiseAll.
        /// </summary>
        public bool IsConnected => _snap.IsConnected;
        public bool IsBusy => _busy;
        /// <summary>
        /// A status text from the device takes priority; only when it is null is the text chosen
        /// from the connection flag.
        /// </summary>
        public string StatusText => _snap.StatusText ?? (IsConnected ? "Подключено" : "Не подключено");
        public string BusyText
        {
            get => _busyText;
            private set
            {
                if (_busyText == value)
                {
                    return;
                }

                _busyText = value;
                OnPropertyChanged();
            }
        }

        public string OperatorInfoText => _snap.OperatorInfoText ?? "Оператор: системный администратор";

        public string ConnectedPort => _snap.ComPort ?? "-";
        public string ConnectedBaud => _snap.Baud ?? "-";
        public string ModelName => _snap.ModelName ?? "-";
        public string SerialNumber => _snap.SerialNumber ?? "-";
        /// <summary>
        /// Both names return the same value as SerialNumber.
        /// </summary>
        public string FactoryNumber => SerialNumber;
        public string KktFactoryNumber => SerialNumber;
        public string KktVatin => _snap.Inn ?? "-";
        public string OrgName => _snap.OrgName ?? "-";
        public string OrgNameShort => OrgNameFormatter.Shorten(_snap.OrgName);
        public string KktRegNumber => _snap.KktRegNumber ?? "-";

        public string ShiftUiText
        {
            get
            {
                // An expired shift overrides whatever text the device reports.
                if (_snap.IsShiftExpired24h)
                {
                    return "Истекла (>24ч)";
                }

                var raw = _snap.ShiftText;
                if (string.IsNullOrWhiteSpace(raw) || raw == "-")
                {
                    return "-";
                }

                // Keeps only the first letter upper case, for example "ОТКРЫТА" becomes "Открыта";
                // a one-letter text stays one letter because raw[1..] is empty.
                return char.ToUpper(raw[0]) + raw[1..].ToLower();
            }
        }

        public string Shift24hUiText => _snap.Shift24hText ?? "-";
        public string ShiftNumber => _snap.ShiftNumber?.ToString() ?? "-";

        public string ShiftOpenedAtText
        {
            get
            {
                var dt = _snap.ShiftOpenedAt;
                // Dates in or before the year 2000 are treated as unset and shown as "-".
                if (dt.HasValue && dt.Value.Year > 2000)
                {
                    return dt.Value.ToString("dd.MM.yyyy HH:mm");
                }

                return "-";
            }
        }

        public string ShiftDurationText
        {
            get
            {
                var openedAt = _snap.ShiftOpenedAt;
                if (!openedAt.HasValue || openedAt.Value.Year <= 2000)
                {
                    return "-";
                }

                // The absolute duration is formatted so a shift opened at 10:00 shows "2ч 5м" at
                // 12:05 and "45м" at 10:45.
                var diff = DateTime.Now - openedAt.Value;
                var diffAbs = diff.Duration();
                var text = diffAbs.TotalHours >= 1
                    ? $"{(int)diffAbs.TotalHours}ч {diffAbs.Minutes}м"
                    : $"{(int)diffAbs.TotalMinutes}м";
                // A negative difference means the shift start is later than the local clock, so
                // the warning about mismatched clocks is appended.
                if (diff.TotalSeconds < 0)
                {
                    text += " ⚠ часы расходятся";
                }

                return text;
            }
        }

        public bool IsShiftExpired24h => _snap.IsShiftExpired24h;
        public string ShiftExpired => IsShiftExpired24h ? "Да" : "Нет";

        public string FfdNumber => _snap.FfdNumber ?? "-";
        public bool IsFfd12OrHigher => _snap.IsFfd12OrHigher;
        public string FfdKkt
        {
            get
            {
                // A non-blank value from the device is returned as it is.
                if (!string.IsNullOrWhiteSpace(_snap.FfdKkt))
                {
                    return _snap.FfdKkt;
                }

                // Reached only when FfdKkt is blank, so the KKT part is always "-" here and only
                // the FN part varies.
                var kkt = string.IsNullOrWhiteSpace(_snap.FfdKkt) ? "-" : _snap.FfdKkt;
                var fn = string.IsNullOrWhiteSpace(_snap.FfdFn) ? "-" : _snap.FfdFn;
                return $"ККТ: {kkt} | ФН: {fn}";
            }
        }
        public string FnNumber => _snap.FnNumber ?? "-";
        public string FnDaysLeft => _snap.FnDaysLeft?.ToString() ?? "-";
        public string FnExpireDate
        {
            get
            {
                // An explicit expiry date wins; otherwise the date is estimated from the days
                // left, for example 30 days left gives today plus 30.
                var dateTo = _snap.FnValidTo;
                if (dateTo.HasValue)
                {
                    return dateTo.Value.ToString("dd.MM.yyyy");
                }

                if (_snap.FnDaysLeft.HasValue)
                {
                    return DateTime.Today.AddDays(_snap.FnDaysLeft.Value).ToString("dd.MM.yyyy");
                }

                return "-";
            }
        }

        /// <summary>
        /// OfdHasUnsent is a nullable bool: true with a known count shows the count, true without
        /// one shows just "Есть", false shows "Нет", and null shows "-".
        /// </summary>
        public string OfdUnsentDisplay => _snap.OfdHasUnsent switch
        {
            true when _snap.OfdUnsentDocumentsCount is int count => $"Есть ({count} шт.)",
            true => "Есть",
            false => "Нет",
            _ => "-"
        };

        /// <summary>
        /// Needs both the flag and a positive count, so true with an unknown count is false here
        /// even though OfdUnsentDisplay shows "Есть".
        /// </summary>
        public bool HasOfdUnsent => _snap.OfdHasUnsent == true && (_snap.OfdUnsentDocumentsCount ?? 0) > 0;

        public string TaxSystems => _snap.TaxSystems ?? "-";
        public string OfdInn => _snap.OfdInn ?? "-";
        public string OfdName => _snap.OfdName ?? "-";
        public string RetailAddress => _snap.RetailAddress ?? "-";
        public string PlaceOfSettlement => _snap.PlaceOfSettlement ?? "-";
        public string MarkingEnabled => _snap.MarkingEnabled ?? "-";
        public string ExciseEnabled => _snap.ExciseEnabled ?? "-";

        // Есть новая версия; при подключённой ККМ установка ждёт отключения.
        public bool UpdateAvailable
        {
            get => _updateAvailable;
            set
            {
                if (_updateAvailable == value)
                {
                    return;
                }

                _updateAvailable = value;
                OnPropertyChanged();
                // Raises the dependent hint and command states as well, because whether the update
                // can install depends on this flag.
                RaiseUpdateState();
            }
        }

        /// <summary>
        /// Installation waits while connected; this value is refreshed only when RaiseUpdateState
        /// runs, not by itself when the connection changes.
        /// </summary>
        public bool IsUpdateBlockedByKkt => _updateAvailable && IsConnected;
        public string UpdateWaitHint => IsUpdateBlockedByKkt
            ? "ККМ подключена — обновление подождёт. Отключитесь от ККМ, чтобы установить."
            : "Новая версия готова к установке.";

        private void RaiseUpdateState()
        {
            OnPropertyChanged(nameof(IsUpdateBlockedByKkt));
            OnPropertyChanged(nameof(UpdateWaitHint));
            // CanExecuteChanged has to be raised on the UI thread: it runs directly when already
            // there and is posted otherwise; "?." skips commands that are not assigned yet.
            if (_uiDispatcher.CheckAccess())
            {
                UpdateCommand?.RaiseCanExecuteChanged();
                PostponeUpdateCommand?.RaiseCanExecuteChanged();
                CancelUpdateCommand?.RaiseCanExecuteChanged();
                return;
            }

            _uiDispatcher.BeginInvoke(() =>
            {
                UpdateCommand?.RaiseCanExecuteChanged();
                PostponeUpdateCommand?.RaiseCanExecuteChanged();
                CancelUpdateCommand?.RaiseCanExecuteChanged();
            });
        }

        public string UpdateButtonText { get => _updateButtonText; set { if (_updateButtonText == value) return; _updateButtonText = value; OnPropertyChanged(); } }

        // Прогресс загрузки установщика: DownloadPercent=0 → неопределённый
        // (бегунок), >0 → процент.
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading == value)
                {
                    return;
                }

                // A change in downloading also changes which update commands are available, so
                // RaiseUpdateState runs after the progress notifications.
                _isDownloading = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsDownloadIndeterminate));
                RaiseUpdateState();
            }
        }

        public int DownloadPercent
        {
            get => _downloadPercent;
            set
            {
                if (_downloadPercent == value)
                {
                    return;
                }

                _downloadPercent = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsDownloadIndeterminate));
            }
        }

        /// <summary>
        /// A percent of 0 while downloading means progress is unknown, so the bar runs as a
        /// marquee; for example 0 shows the running bar and 35 shows 35 percent.
        /// </summary>
        public bool IsDownloadIndeterminate => _isDownloading && _downloadPercent == 0;

        public string DownloadStatusText
        {
            get => _downloadStatusText;
            set
            {
                if (_downloadStatusText == value)
                {
                    return;
                }

                _downloadStatusText = value;
                OnPropertyChanged();
            }
        }

        public string AppVersionText => "v" + AppVersion.Current;
        public string RudeskId { get => _rudeskId; set { if (_rudeskId == value) return; _rudeskId = value; OnPropertyChanged(); } }

        // сворачиваемый блок "Информация о ККМ"
        public bool IsDeviceInfoExpanded
        {
            get => _isDeviceInfoExpanded;
            set
            {
                if (_isDeviceInfoExpanded == value)
                {
                    return;
                }

                _isDeviceInfoExpanded = value;
                OnPropertyChanged();
            }
        }

        // смена режима порта (USB COM-порт / IP-адрес)

        public bool IsUsbMode
        {
            get => !_isIpMode;
            set
            {
                // A radio button sends false to the button being unchecked; only a true value can
                // switch the mode.
                if (!value)
                {
                    return; // RadioButton шлёт сброс при переключении — игнорируем
                }

                if (!_isIpMode)
                {
                    return;
                }

                _isIpMode = false;
                OnPropertyChanged();
                // The other mode's name is raised as well so both radio buttons stay consistent.
                OnPropertyChanged(nameof(IsIpMode));
            }
        }

        public bool IsIpMode
        {
            get => _isIpMode;
            set
            {
                // Same rule as IsUsbMode: false is ignored and only true switches the mode.
                if (!value)
                {
                    return;
                }

                if (_isIpMode)
                {
                    return;
                }

                _isIpMode = true;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsUsbMode));
            }
        }

        public string? KkmIpAddress
        {
            get => _kkmIpAddress;
            set
            {
                if (_kkmIpAddress == value)
                {
                    return;
                }

                _kkmIpAddress = value;
                OnPropertyChanged();
            }
        }

        public string? KkmIpPort
        {
            get => _kkmIpPort;
            set
            {
                if (_kkmIpPort == value)
                {
                    return;
                }

                _kkmIpPort = value;
                OnPropertyChanged();
            }
        }

        public bool IsScanning
        {
            get => _isScanning;
            private set
            {
                if (_isScanning == value)
                {
                    return;
                }

                _isScanning = value;
                OnPropertyChanged();
            }
        }

        public FoundKkmDevice? SelectedDevice
        {
            get => _selectedDevice;
            // Compared by reference, so choosing an equal but different device object still counts
            // as a change.
            set
            {
                if (ReferenceEquals(_selectedDevice, value))
                {
                    return;
                }

                _selectedDevice = value;
                OnPropertyChanged();

                // выбор из списка найденных — подставляем адрес:порт в поля ввода
                if (value != null)
                {
                    KkmIpAddress = value.IpAddress;
                    KkmIpPort = value.Port.ToString();
                }
            }
        }

        public bool IsActivated
        {
            get => _isActivated;
            set
            {
                if (_isActivated == value)
                {
                    return;
                }

                _isActivated = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ActivationHint));
                // Activation affects which commands are available, so their CanExecute state is
                // refreshed.
                RaiseCommandStates();
            }
        }

        public bool IsSubscriptionActive
        {
            get => _isSubscriptionActive;
            set
            {
                if (_isSubscriptionActive == value)
                {
                    return;
                }

                _isSubscriptionActive = value;
                // The subscription also sets the corrections flag through its field, which skips
                // that setter's OpenCorrectionCommand refresh and its RebuildNotices call.
                _hasCorrectionsSubscription = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasCorrectionsSubscription));
                OnPropertyChanged(nameof(CanOpenCorrections));
                OnPropertyChanged(nameof(SubscriptionHint));
                RaiseCommandStates();
            }
        }

        public bool HasCorrectionsSubscription
        {
            get => _hasCorrectionsSubscription;
            set
            {
                if (_hasCorrectionsSubscription == value)
                {
                    return;
                }

                _hasCorrectionsSubscription = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanOpenCorrections));
                OnPropertyChanged(nameof(SubscriptionHint));
                OpenCorrectionCommand.RaiseCanExecuteChanged();
                // The health reading takes this flag, so the notices and the block state are
                // rebuilt when it changes.
                RebuildNotices();
            }
        }

        public bool ClockTampered => _clockTampered;

        /// <summary>
        /// Opening corrections needs a connection, activation, a subscription, clocks that were not
        /// tampered with, no running operation and a shift that has not passed 24 hours.
        /// </summary>
        public bool CanOpenCorrections => IsConnected && IsActivated && IsSubscriptionActive &&
                                          !_clockTampered && !_busy && !IsShiftExpired24h;

        public string ActivationHint
        {
            get
            {
                if (IsActivated)
                {
                    return string.Empty;
                }

                return "Нет активации. Кнопки Закрыть/Открыть/Копия недоступны.";
            }
        }
    }
}
