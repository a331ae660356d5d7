/*
 * Partial of the main window view model that turns the latest KKT snapshot (_snap) and the
 * connection, scan, busy and subscription flags into bindable UI state: chip text, shift, FN and
 * OFD badges with a StatusLevel, and hint strings. RaiseAll pushes change notifications for every
 * bound property after the snapshot is replaced. It finishes with RaiseDerivedUiState, which
 * re-queries command availability on the dispatcher thread. Operator messages flow through UiLog
 * or PushLiveLog into AddLiveLog, which marshals onto the UI dispatcher and caps the LiveLog
 * collection. Window-behaviour flags are loaded once by LoadUiSettings and saved per property by a
 * read-modify-write SaveUiSettings. The X-report and OFD-check commands run inside RunBusy and
 * refresh the snapshot afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Threading;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Utils;

namespace EvvoDex.ViewModels
{
    /// <summary>
    /// ViewModel главного окна.
    /// </summary>
    public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Поля

        private static readonly TimeSpan ProdPollInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan TestPollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaxErrorBackoff = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan BusyWaitLimit = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan RebuildWaitLimit = TimeSpan.FromDays(3);
        private static readonly string[] IncompleteDayStates = { "rereading", "not-closed", "not-in-folder" };
        private static readonly TimeSpan PendingMaxAge = TimeSpan.FromDays(2);
        private static readonly string[] PendingExtraExts = { ".rebuild.json", ".reason", ".attempts", ".wait", WaitArchive, WaitWorse, WaitBusy };
        private static readonly TimeSpan KkmTokenTransition = TimeSpan.FromDays(30);
        private static readonly JsonSerializerOptions OutputJsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        private static readonly TimeSpan MaxConfigBackoff = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan KkmApiRepeatLogEvery = TimeSpan.FromHours(1);
        private static readonly TimeSpan NightRunBusyWait = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan NightArchiveBudget = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan NightRunRetryPause = TimeSpan.FromMinutes(10);
        /// <summary>
        /// The constructor arguments are hours, minutes, seconds, so this is 50 minutes.
        /// </summary>
        private static readonly TimeSpan NightWorkDeadline = new TimeSpan(0, 50, 0);

        #endregion

        #region Свойства (привязки)

        /// <summary>
        /// The checks run in priority order, so clock tampering hides every other hint. An inactive
        /// subscription whose end date has passed reads as expired, while an inactive one with a
        /// future or missing end date reads as absent. The 24-hour shift warning appears only when
        /// the subscription is active. The result is empty when the subscription is active and no
        /// end date is known.
        /// </summary>
        public string SubscriptionHint
        {
            get
            {
                if (_clockTampered)
                    return "Часы ПК переведены назад! Чеки коррекций заблокированы.";
                if (!_isSubscriptionActive && _subscriptionEndDateTime.HasValue && DateTime.Now > _subscriptionEndDateTime.Value)
                    return "Подписка истекла " + _subscriptionEndDateStr;
                if (!_isSubscriptionActive)
                    return "Нет подписки на модуль чеков коррекции";
                if (IsShiftExpired24h)
                    return "Смена старше 24ч: сначала закройте смену";
                if (_subscriptionEndDateTime.HasValue)
                    return "Подписка до: " + _subscriptionEndDateStr;
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies IsConnected into KktConnectionGate before any notification, so code reading the
        /// gate from a change handler already sees the new value. Call this after replacing _snap:
        /// every property raised here reads from the snapshot or the connection flags. The last two
        /// calls cover update state and the derived chip/badge properties.
        /// </summary>
        private void RaiseAll()
        {
            KktConnectionGate.IsConnected = IsConnected;
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(OperatorInfoText));
            OnPropertyChanged(nameof(ConnectedPort));
            OnPropertyChanged(nameof(ConnectedBaud));
            OnPropertyChanged(nameof(ModelName));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(FactoryNumber));
            OnPropertyChanged(nameof(KktFactoryNumber));
            OnPropertyChanged(nameof(KktVatin));
            OnPropertyChanged(nameof(OrgName));
            OnPropertyChanged(nameof(OrgNameShort));
            OnPropertyChanged(nameof(KktRegNumber));
            OnPropertyChanged(nameof(ShiftUiText));
            OnPropertyChanged(nameof(Shift24hUiText));
            OnPropertyChanged(nameof(ShiftNumber));
            OnPropertyChanged(nameof(ShiftOpenedAtText));
            OnPropertyChanged(nameof(ShiftDurationText));
            OnPropertyChanged(nameof(IsShiftExpired24h));
            OnPropertyChanged(nameof(ShiftExpired));
            OnPropertyChanged(nameof(FfdNumber));
            OnPropertyChanged(nameof(FfdKkt));
            OnPropertyChanged(nameof(FnNumber));
            OnPropertyChanged(nameof(FnDaysLeft));
            OnPropertyChanged(nameof(FnExpireDate));
            OnPropertyChanged(nameof(OfdUnsentDisplay));
            OnPropertyChanged(nameof(TaxSystems));
            OnPropertyChanged(nameof(OfdInn));
            OnPropertyChanged(nameof(OfdName));
            OnPropertyChanged(nameof(RetailAddress));
            OnPropertyChanged(nameof(PlaceOfSettlement));
            OnPropertyChanged(nameof(MarkingEnabled));
            OnPropertyChanged(nameof(ExciseEnabled));
            OnPropertyChanged(nameof(HasNotices));
            OnPropertyChanged(nameof(HasOfdUnsent));
            OnPropertyChanged(nameof(IsDeviceInfoExpanded));
            OnPropertyChanged(nameof(CanOpenCorrections));
            OnPropertyChanged(nameof(SubscriptionHint));
            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(ActivationHint));
            OnPropertyChanged(nameof(ClockTampered));
            OnPropertyChanged(nameof(RudeskId));
            OnPropertyChanged(nameof(LastKktErrorFriendly));
            RaiseUpdateState();
            RaiseDerivedUiState();
        }

        #endregion

        #region UI-состояние: чип, смена, ФН, ОФД, лента событий

        /// <summary>Состояние подключения ККМ для пластинки-чипа.</summary>
        public KkmConnState ConnState
        {
            // Connected takes precedence over scanning or busy, so a busy operation on a live
            // connection still shows Connected. Busy without a connection shows Connecting.
            get
            {
                if (IsConnected)
                    return KkmConnState.Connected;
                if (_isScanning || _busy)
                    return KkmConnState.Connecting;
                return KkmConnState.Disconnected;
            }
        }

        /// <summary>Текст на чипе ККМ.</summary>
        public string ConnStateText
        {
            get
            {
                switch (ConnState)
                {
                    case KkmConnState.Connecting:
                        // The scan flag separates device search from a plain connection attempt;
                        // busy alone yields "Подключение…".
                        return _isScanning ? "Поиск устройства…" : "Подключение…";
                    case KkmConnState.Connected:
                        // A blocked device overrides the model name on the chip.
                        if (IsKkmBlocked)
                            return "ККМ: заблокирована";
                        // "-" is the value ModelName holds when no model is known, so the chip
                        // falls back to a generic ready text.
                        return ModelName == "-" ? "ККМ: готова" : "ККМ: " + ModelName;
                    default:
                        return "ККМ: не подключена";
                }
            }
        }

        /// <summary>
        /// Pulses in both Connecting and Connected; only Disconnected is static.
        /// </summary>
        public bool IsConnStatePulsing => ConnState != KkmConnState.Disconnected;

        /// <summary>ВЫРУЧКА ЗА СМЕНУ (плашка «Касса»). NaN, если нет связи или ещё не читали.</summary>
        public double ShiftRevenueValue
        {
            get
            {
                // Returns NaN rather than 0 so a real zero revenue stays distinguishable from "not
                // read" or "no connection". The two properties below follow the same rule.
                if (!IsConnected || !_snap.ShiftRevenue.HasValue)
                    return double.NaN;
                return _snap.ShiftRevenue.Value;
            }
        }

        /// <summary>Число чеков за смену. NaN, если нет связи или ещё не читали.</summary>
        public double ShiftReceiptCountValue
        {
            get
            {
                if (!IsConnected || !_snap.ShiftReceiptCount.HasValue)
                    return double.NaN;
                return _snap.ShiftReceiptCount.Value;
            }
        }

        /// <summary>Деньги в кассе. NaN, если нет связи или ещё не читали.</summary>
        public double ShiftCashValue
        {
            get
            {
                if (!IsConnected || !_snap.ShiftCashSum.HasValue)
                    return double.NaN;
                return _snap.ShiftCashSum.Value;
            }
        }

        /// <summary>Есть ли что показать в кассе: есть связь и известна сумма наличных.</summary>
        public bool HasShiftCash => IsConnected && _snap.ShiftCashSum.HasValue;

        public string ShiftBadgeText
        {
            get
            {
                // The 24-hour check comes before the open/closed text, so an expired open shift
                // shows "Истекла". The device text is compared case-insensitively, and any other
                // text gives a dash.
                if (!IsConnected)
                    return "—";
                if (IsShiftExpired24h)
                    return "Истекла";
                var shiftText = _snap.ShiftText;
                if (string.Equals(shiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase))
                    return "Открыта";
                if (string.Equals(shiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
                    return "Закрыта";
                return "—";
            }
        }

        public string ShiftBadgeSubText
        {
            get
            {
                if (!IsConnected)
                    return "нет связи";
                // The year check filters out an unset DateTime (year 1). Such a value falls
                // through to the shift-number line instead of printing a meaningless time. A valid
                // opening at 08:15 gives "с 08:15 · " followed by ShiftDurationText.
                if (_snap.ShiftOpenedAt.HasValue && _snap.ShiftOpenedAt.Value.Year >= 2000)
                    return $"с {_snap.ShiftOpenedAt.Value:HH:mm} · {ShiftDurationText}";
                if (ShiftNumber != "-")
                    return "смена №" + ShiftNumber;
                return "смена не открыта";
            }
        }

        public StatusLevel ShiftLevel
        {
            get
            {
                // Once connected, a closed shift or an unrecognised shift text yields Warning, not
                // Unknown.
                if (!IsConnected)
                    return StatusLevel.Unknown;
                if (IsShiftExpired24h)
                    return StatusLevel.Critical;
                if (string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase))
                    return StatusLevel.Ok;
                return StatusLevel.Warning;
            }
        }

        /// <summary>
        /// Null when disconnected, even if the snapshot still holds a day count from an earlier
        /// read.
        /// </summary>
        public int? FnDaysLeftValue => IsConnected ? _snap.FnDaysLeft : null;

        public StatusLevel FnLevel
        {
            get
            {
                // Thresholds: below 10 days is Critical, 10 to 30 inclusive is Warning, above 30
                // is Ok. For example, 9 gives Critical, 10 and 30 give Warning, and 31 gives Ok.
                var days = FnDaysLeftValue;
                if (!days.HasValue)
                    return StatusLevel.Unknown;
                if (days.Value < 10)
                    return StatusLevel.Critical;
                if (days.Value <= 30)
                    return StatusLevel.Warning;
                return StatusLevel.Ok;
            }
        }

        public string FnDaysBadgeText
        {
            get
            {
                var days = FnDaysLeftValue;
                if (!days.HasValue)
                    return "—";
                // Only exactly 1 gets the full singular word. Every other count uses the
                // abbreviation "дн.", which avoids Russian plural forms: 2, 5 and 21 all render as
                // "N дн.".
                return days.Value == 1 ? "1 день" : $"{days.Value} дн.";
            }
        }

        public string FnDaysHint
        {
            get
            {
                // Critical and Warning produce the same sentence and differ only in the final
                // punctuation mark.
                switch (FnLevel)
                {
                    case StatusLevel.Critical:
                        return "ФН заканчивается " + FnExpireDate + "!";
                    case StatusLevel.Warning:
                        return "ФН заканчивается " + FnExpireDate + ".";
                    case StatusLevel.Ok:
                        return "ФН действителен до " + FnExpireDate + ".";
                    default:
                        return "Срок ФН не прочитан.";
                }
            }
        }

        public bool IsFnCritical => FnLevel == StatusLevel.Critical;

        public StatusLevel OfdLevel
        {
            get
            {
                if (!IsConnected)
                    return StatusLevel.Unknown;
                // Only an explicit false counts as lost connection; a null flag means unknown and
                // falls through. Lost connection outranks unsent documents.
                if (_snap.OfdHasConnection == false)
                    return StatusLevel.Critical;
                if (HasOfdUnsent)
                    return StatusLevel.Warning;
                // Ok requires an explicit false for unsent documents. If both nullable flags are
                // null and HasOfdUnsent is false, the level stays Unknown.
                if (_snap.OfdHasUnsent == false)
                    return StatusLevel.Ok;
                return StatusLevel.Unknown;
            }
        }

        public string OfdStatusText
        {
            get
            {
                switch (OfdLevel)
                {
                    case StatusLevel.Ok:
                        return "ОФД: все чеки отправлены";
                    case StatusLevel.Warning:
                        // A null unsent count prints as 0.
                        return $"ОФД: не отправлено {_snap.OfdUnsentDocumentsCount.GetValueOrDefault()}";
                    case StatusLevel.Critical:
                        return "ОФД: нет связи";
                    default:
                        return "ОФД: состояние неизвестно";
                }
            }
        }

        public string OfdDetailsText
        {
            get
            {
                // Without a connection the snapshot is not trusted, so only a prompt is returned.
                if (!IsConnected)
                    return "Подключитесь к ККМ.";

                var sb = new StringBuilder();
                sb.AppendLine(OfdStatusText);
                sb.AppendLine($"ОФД: {OfdName} (ИНН {OfdInn})");
                // Each optional line is added only when its value is present. Error codes must
                // also be non-zero and the document number positive, so a healthy device shows
                // just the status and OFD identity lines.
                if (_snap.OfdFirstUnsentDateTime.HasValue)
                    sb.AppendLine($"Первый неотправленный: {_snap.OfdFirstUnsentDateTime.Value:dd.MM.yyyy HH:mm}");
                if (_snap.OfdLastSuccessfulConnection.HasValue)
                    sb.AppendLine($"Последняя успешная связь: {_snap.OfdLastSuccessfulConnection.Value:dd.MM.yyyy HH:mm}");
                // The "is int" pattern both skips a null code and unwraps the value in one test.
                if (_snap.OfdErrorCode is int ofdError && ofdError != 0)
                    sb.AppendLine($"Ошибка ОФД {ofdError}: {_snap.OfdErrorText}");
                if (_snap.OfdNetworkErrorCode is int networkError && networkError != 0)
                    sb.AppendLine($"Сеть {networkError}: {_snap.OfdNetworkErrorText}");
                if (_snap.FnErrorCode is int fnError && fnError != 0)
                    sb.AppendLine($"ФН {fnError}: {_snap.FnErrorText}");
                if (_snap.OfdErrorDocumentNumber is int documentNumber && documentNumber > 0)
                    sb.AppendLine($"Ошибка на ФД №{documentNumber}");
                if (IsKkmBlocked)
                    sb.AppendLine("ККМ заблокирована:\n" + KkmBlockReasonsText);
                // TrimEnd drops the newline left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
        }

        // Журнал (гибрид): компактная лента последних событий + разворачиваемая панель.
        public bool IsLogPanelExpanded
        {
            get => _isLogPanelExpanded;
            set
            {
                // The equality guard avoids raising PropertyChanged when the binding writes back
                // the same value.
                if (_isLogPanelExpanded == value)
                    return;
                _isLogPanelExpanded = value;
                OnPropertyChanged(nameof(IsLogPanelExpanded));
            }
        }

        #endregion

        #region Операторский журнал (что делает UI) и тема оформления

        /// <summary>Добавляет строку операторского журнала. Пустое и пробельное — пропускаем.</summary>
        internal void UiLog(LogLevel level, string text)
        {
            // The feed gets the trimmed text while Log receives the message as passed in.
            if (string.IsNullOrWhiteSpace(text))
                return;
            AddLiveLog(new LogEvent(level, text.Trim(), DateTime.Now));
            Log(text);
        }

        /// <summary>По сообщению решает, попадает ли оно в ленту и какого уровня (null — в ленту не попадает).</summary>
        private static LogLevel? ClassifyForUi(string raw)
        {
            // Order matters. A success mark wins over everything, so a message with both ✅ and
            // "Ошибка" is Success. Error markers are tested before warning markers, so "Ошибка: не
            // удалось…" is Error. A message matching none of the markers returns null and is kept
            // out of the feed entirely.
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            if (raw.Contains('✅'))
                return LogLevel.Success;
            if (raw.Contains('❌')
                || raw.Contains("EX:", StringComparison.Ordinal)
                || raw.Contains("Ошибка", StringComparison.OrdinalIgnoreCase))
                return LogLevel.Error;
            if (raw.Contains('⚠')
                || raw.Contains("не удалось", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("заблокирован", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("истекла", StringComparison.OrdinalIgnoreCase))
                return LogLevel.Warning;
            return null;
        }

        /// <summary>Разбирает «сырое» сообщение ядра и пишет его в ленту журнала.</summary>
        private void PushLiveLog(string raw)
        {
            // Unclassified core messages are dropped here, so the feed shows only success, warning
            // and error lines.
            var level = ClassifyForUi(raw);
            if (!level.HasValue)
                return;
            // Strips decorative '=' framing: "=== Смена закрыта ✅ ===" becomes "Смена закрыта ✅".
            var text = raw.Trim().Trim('=').Trim();
            if (text.Length == 0)
                return;
            AddLiveLog(new LogEvent(level.Value, text, DateTime.Now));
        }

        /// <summary>Добавляет запись в ленту; урезает её до LiveLogCapacity.</summary>
        private void AddLiveLog(LogEvent entry)
        {
            // Entries arriving after disposal are ignored. The check runs again when a re-posted
            // call executes on the dispatcher, because the lambda re-enters this method.
            if (_disposed)
                return;
            // LiveLog is bound to the UI, so calls from background threads are re-posted
            // asynchronously to the dispatcher and return at once.
            if (!_uiDispatcher.CheckAccess())
            {
                _uiDispatcher.BeginInvoke(new Action(() => AddLiveLog(entry)));
                return;
            }
            LiveLog.Add(entry);
            // Oldest entries are removed from the front until the count is back within
            // LiveLogCapacity. LiveLogAppended fires only after trimming, with the new entry.
            while (LiveLog.Count > LiveLogCapacity)
                LiveLog.RemoveAt(0);
            LiveLogAppended?.Invoke(entry);
            OnPropertyChanged(nameof(HasLiveLog));
        }

        public bool HasLiveLog => LiveLog.Count > 0;

        public event Action<LogEvent>? LiveLogAppended;

        /// <summary>Очищает ленту журнала.</summary>
        private void ClearLiveLog()
        {
            // Has no dispatcher check, so it must be called on the UI thread; the command bound to
            // it is invoked from there.
            LiveLog.Clear();
            OnPropertyChanged(nameof(HasLiveLog));
        }

        public bool IsDarkTheme => ThemeManager.Current == AppThemeMode.Dark;

        public string ThemeToggleHint => IsDarkTheme ? "Светлая тема" : "Тёмная тема";

        private void ToggleTheme()
        {
            // ThemeManager receives Log as its logging callback. Both theme properties derive from
            // ThemeManager.Current, which raises no notification here, so they are raised manually
            // after the toggle.
            ThemeManager.Toggle(Log);
            OnPropertyChanged(nameof(IsDarkTheme));
            OnPropertyChanged(nameof(ThemeToggleHint));
        }

        #endregion

        #region Автозапуск Windows и поведение окна

        public bool AutoConnectOnStartup
        {
            get => _autoConnectOnStartup;
            set
            {
                // Each of these setters follows the same order: compare, store the field, notify,
                // then persist only the changed flag through SaveUiSettings.
                if (_autoConnectOnStartup == value)
                    return;
                _autoConnectOnStartup = value;
                OnPropertyChanged(nameof(AutoConnectOnStartup));
                SaveUiSettings(s => s.AutoConnectOnStartup = value);
            }
        }

        public bool MinimizeToTray
        {
            get => _minimizeToTray;
            set
            {
                if (_minimizeToTray == value)
                    return;
                _minimizeToTray = value;
                OnPropertyChanged(nameof(MinimizeToTray));
                SaveUiSettings(s => s.MinimizeToTray = value);
            }
        }

        // Автозапуск Windows через AutoStartService.Apply; локальная настройка.
        public bool StartWithWindows
        {
            get => _startWithWindows;
            set
            {
                if (_startWithWindows == value)
                    return;
                _startWithWindows = value;
                OnPropertyChanged(nameof(StartWithWindows));
                SaveUiSettings(s => s.StartWithWindows = value);
                // Runs after saving, so the stored flag and the Windows autostart registration are
                // both updated on every real change.
                AutoStartService.Apply(value, Log);
            }
        }

        public bool TrayNotifications
        {
            get => _trayNotifications;
            set
            {
                if (_trayNotifications == value)
                    return;
                _trayNotifications = value;
                OnPropertyChanged(nameof(TrayNotifications));
                SaveUiSettings(s => s.TrayNotifications = value);
            }
        }

        #endregion

        #region Settings persistence

        /// <summary>
        /// Чтение локальных настроек из общего хранилища.
        /// </summary>
        private void LoadUiSettings()
        {
            // Assigns backing fields directly rather than through the setters. This avoids
            // re-saving, raising notifications and re-applying Windows autostart during load. If
            // loading throws, the fields keep their current values and only a log line is written.
            try
            {
                var settings = new AppSettingsStore(AppIdentity.DataFolder).Load();
                _autoConnectOnStartup = settings.AutoConnectOnStartup;
                _minimizeToTray = settings.MinimizeToTray;
                _startWithWindows = settings.StartWithWindows;
                _trayNotifications = settings.TrayNotifications;
            }
            catch (Exception ex)
            {
                Log("LoadUiSettings EX: " + ex.Message);
            }
        }

        /// <summary>
        /// Чтение-правка-запись: грузим актуальные настройки, меняем только свои
        /// поля и сохраняем целиком — остальные разделы настроек не затираются
        /// кэшем, который мог устареть.
        /// </summary>
        private void SaveUiSettings(Action<AppSettings> mutate)
        {
            // A fresh store is created and the current file is loaded on every call. A failed save
            // is only logged, and the in-memory property keeps its new value.
            try
            {
                var store = new AppSettingsStore(AppIdentity.DataFolder);
                var settings = store.Load();
                mutate(settings);
                store.Save(settings);
            }
            catch (Exception ex)
            {
                Log("SaveUiSettings EX: " + ex.Message);
            }
        }

        #endregion

        #region Команды UI

        /// <summary>
        /// Null until InitUiCommands runs; callers use "?." for that reason.
        /// </summary>
        public RelayCommand? PrintXReportCommand { get; private set; }
        public RelayCommand? CheckOfdCommand { get; private set; }
        public RelayCommand? ToggleThemeCommand { get; private set; }
        public RelayCommand? ClearLiveLogCommand { get; private set; }

        private void InitUiCommands()
        {
            // The async method is started fire-and-forget so the command returns immediately. The
            // X-report requires activation; the OFD check below needs only a connection and no
            // busy operation.
            PrintXReportCommand = new RelayCommand(
                () => _ = PrintXReportAsync(),
                () => IsConnected && IsActivated && !_busy && !_disposed);
            CheckOfdCommand = new RelayCommand(
                () => _ = CheckOfdAsync(),
                () => IsConnected && !_busy && !_disposed);
            ToggleThemeCommand = new RelayCommand(ToggleTheme, () => !_disposed);
            ClearLiveLogCommand = new RelayCommand(ClearLiveLog, () => !_disposed);
        }

        private async Task PrintXReportAsync()
        {
            // Repeats the activation condition from CanExecute and reports it in BusyText and the
            // feed when the method is reached without activation.
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                UiLog(LogLevel.Warning, "X-отчёт заблокирован: нет активации.");
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Печатаю X-отчёт...";
                UiLog(LogLevel.Info, "X-отчёт: печать без гашения смены…");
                if (await _kkt.PrintXReportAsync(Log))
                {
                    UiLog(LogLevel.Success, "X-отчёт напечатан.");
                }
                else
                {
                    BusyText = "Не удалось напечатать X-отчёт.";
                    UiLog(LogLevel.Error, "Не удалось напечатать X-отчёт — проверьте бумагу и состояние ККМ.");
                }
                // The shift is re-read whether or not printing succeeded, so the badges reflect
                // the device's current state. RaiseAll must follow the snapshot replacement, and
                // notices are rebuilt last.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
            });
        }

        private async Task CheckOfdAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Проверяю связь с ОФД...";
                UiLog(LogLevel.Info, "Проверка связи с ОФД…");
                // The snapshot is refreshed first because OfdLevel and OfdStatusText are read
                // right after and depend on the new values.
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();

                var level = OfdLevel;
                var text = OfdStatusText;
                // Maps the badge level to a feed level: Ok to Success, Warning to Warning,
                // Critical to Error, and Unknown to Info.
                var logLevel = level switch
                {
                    StatusLevel.Ok => LogLevel.Success,
                    StatusLevel.Warning => LogLevel.Warning,
                    StatusLevel.Critical => LogLevel.Error,
                    _ => LogLevel.Info
                };
                UiLog(logLevel, text);
                BusyText = text;
                // The tray message carries the StatusLevel itself rather than the mapped log
                // level.
                NotifyRequested?.Invoke(new TrayMessage("Проверка ОФД", text, level));
            });
        }

        public event Action<TrayMessage>? NotifyRequested;

        /// <summary>
        /// Lets other code raise a tray notification through the same event the OFD check uses; the
        /// default level is Ok.
        /// </summary>
        internal void Notify(string title, string text, StatusLevel level = StatusLevel.Ok)
        {
            NotifyRequested?.Invoke(new TrayMessage(title, text, level));
        }

        /// <summary>
        /// PropertyChanged is raised from the calling thread. Only the RaiseCanExecuteChanged calls
        /// are marshalled, because WPF command re-queries must run on the dispatcher thread.
        /// Off-thread callers therefore post them asynchronously instead of running them inline.
        /// </summary>
        private void RaiseDerivedUiState()
        {
            OnPropertyChanged(nameof(ConnState));
            OnPropertyChanged(nameof(ConnStateText));
            OnPropertyChanged(nameof(IsConnStatePulsing));
            OnPropertyChanged(nameof(ShiftRevenueValue));
            OnPropertyChanged(nameof(ShiftReceiptCountValue));
            OnPropertyChanged(nameof(ShiftCashValue));
            OnPropertyChanged(nameof(HasShiftCash));
            OnPropertyChanged(nameof(ShiftBadgeText));
            OnPropertyChanged(nameof(ShiftBadgeSubText));
            OnPropertyChanged(nameof(ShiftLevel));
            OnPropertyChanged(nameof(FnDaysLeftValue));
            OnPropertyChanged(nameof(FnLevel));
            OnPropertyChanged(nameof(FnDaysBadgeText));
            OnPropertyChanged(nameof(FnDaysHint));
            OnPropertyChanged(nameof(IsFnCritical));
            OnPropertyChanged(nameof(OfdLevel));
            OnPropertyChanged(nameof(OfdStatusText));
            OnPropertyChanged(nameof(OfdDetailsText));

            if (_uiDispatcher.CheckAccess())
            {
                PrintXReportCommand?.RaiseCanExecuteChanged();
                CheckOfdCommand?.RaiseCanExecuteChanged();
                return;
            }

            _uiDispatcher.BeginInvoke(new Action(() =>
            {
                PrintXReportCommand?.RaiseCanExecuteChanged();
                CheckOfdCommand?.RaiseCanExecuteChanged();
            }));
        }

        #endregion

        /// <summary>
        /// Accepts only the exact "yyyy-MM-dd" form with invariant culture. A string value's
        /// ToString gives its text without quotes. A null node yields null text, which fails the
        /// parse, and strings with a time part or in another order also return null.
        /// </summary>
        internal static DateTime? ParseIsoDate(JsonNode? node)
        {
            if (!DateTime.TryParseExact(node?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return null;
            return date;
        }

        private sealed partial record CompleteOutcome(CompleteKind Kind, KkmApiException? Error, bool NetworkFailureSeen = false);
    }
}
