/*
 * Connects the view model to the cash register over USB or by IP address, and runs the shift,
 * copy, receipt-header code, ФН check export and settings backup/restore commands against it. It
 * also sets up Google Sheets logging from environment variables, stored settings and a bundled or
 * local key file. Several device commands run inside RunBusy and follow the same sequence: replace
 * _snap with the snapshot the device call returns, refresh bindings with RaiseAll and
 * RebuildNotices, push to the cloud with SmartUpdateToCloudAsync, and keep a CloneSnap copy in
 * _previousSnap. Connection, activation, subscription and clock checks run before RunBusy and stop
 * a command early by writing BusyText. File dialogs and confirmations also run before RunBusy, so
 * a cancelled dialog never enters the busy state. After a connect, a fire-and-forget task runs the
 * slower follow-up steps one after another, and _activationLookupsPending counts the activation
 * lookup in that task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using ClosedXML.Excel;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using Microsoft.Win32;

namespace EvvoDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Last fallback in the spreadsheet id chain. Because this value is not blank, the
    /// "SpreadsheetId не задан" branch is reached only when an environment variable or the settings
    /// supply a blank but non-null id, since ?? replaces only null.
    /// </summary>
    private const string DEFAULT_SPREADSHEET_ID = "YOUR_SPREADSHEET_ID";
    /// <summary>
    /// Last fallback for the worksheet name. A blank stored name is mapped to null first so that it
    /// falls through to this value.
    /// </summary>
    private const string DEFAULT_WORKSHEET_NAME = "KKT_INFO";
    /// <summary>
    /// When KKT_GOOGLE_SHEETS_ENABLED is unset or blank, this is OR'ed with the stored flag. When
    /// the variable is set, it overrides both.
    /// </summary>
    private const bool DEFAULT_ENABLED = true;

    private readonly KktFacade _kkt;
    private readonly FileLogger _logger;
    private readonly KktHealthService _healthService;
    private readonly NoticeBuilder _noticeBuilder;
    private readonly Dispatcher _uiDispatcher;
    private readonly DispatcherTimer _subscriptionCheckTimer;

    /// <summary>
    /// TryDisconnectForHiddenWindow refuses to disconnect while this is set.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// Holds a copy of the last snapshot. It is cleared to null at connect and disconnect, and set
    /// to CloneSnap(_snap) at the end of the commands that refresh the device.
    /// </summary>
    private KktSnapshot _previousSnap;

    // ─── Activation / subscription state ───────────────────
    private bool _isActivated;
    /// <summary>
    /// OpenCorrection needs both this flag and _isSubscriptionActive to be true.
    /// </summary>
    private bool _hasCorrectionsSubscription;
    private bool _isSubscriptionActive;
    private DateTime? _subscriptionEndDateTime;
    /// <summary>
    /// When set, OpenCorrection is blocked before the subscription checks run.
    /// </summary>
    private bool _clockTampered;
    // Activation lookups started at connect that have not ended; correction tasks wait for them.
    private int _activationLookupsPending;

    // ─── Tag 2108 after activation ─────────────────────────
    private bool _tag2108Enabled;

    private readonly DispatcherTimer _cloudRetryTimer;
    private CancellationTokenSource _checksExportCts;

    // KKM HTTP API: client, token state, failure streaks.
    private KkmApiClient _kkmApiClient;
    private int _kkmApiErrorStreak;
    // True while a correction-document window is open.
    private volatile bool _correctionWindowOpen;
    /// <summary>
    /// Starts as TokenUnavailable until the KKM API state is changed elsewhere.
    /// </summary>
    private KkmApiState _kkmApiState = KkmApiState.TokenUnavailable;
    private const int PendingMaxAttempts = 10;
    private const string WaitArchive = ".wait-archive";
    private const string WaitWorse = ".wait-worse";
    private const string WaitBusy = ".wait-busy";
    private volatile bool _kkmTaskBusyHeld;
    // Last "token unavailable" message already logged.
    private string _kkmTokenVaultErrorLogged;
    // Consecutive config-call failures.
    private int _kkmApiConfigStreak;
// ────────────────────────────────────────────────────────

    // ─── Unattended overnight cycle (24 h) ──────────────────
    private const int NightRunCatchUpUntilHour = 6;
    private const int NightRunMaxAttempts = 3;
    private string _nightRunAttemptsFor;
    private int _nightRunAttempts;
    private DateTime? _nightRunLastAttemptAt;
    private DispatcherTimer _nightRunTimer;
    /// <summary>
    /// Volatile because it is read from different threads. TryDisconnectForHiddenWindow refuses a
    /// disconnect while it is set.
    /// </summary>
    private volatile bool _nightRunActive;
    private volatile bool _nightRunOwnsBusy;
    private const int NightShutdownChecks = 3;
    private bool _nightShutdownRunning;
    private string _nightShutdownDecidedFor;
    private const int NightShutdownUntilHour = 3;
    // ────────────────────────────────────────────────────────

    // ─── Cloud connection state ─────────────────────────────
    private CloudConnState _cloudState = CloudConnState.Unknown;
    // ────────────────────────────────────────────────────────

    // ─── Export mode selection (Все чеки / Последние N / Период) ──
    private bool _isLogEnabled;
    private int _exportMode;
    private DateTime? _exportDateFrom;
    private DateTime? _exportDateTo;

    // ─── Auto-update state ───────────────────────────────────
    private bool _updateAvailable;
    /// <summary>
    /// DisconnectAsync uses this for NewVersion when it tells the user an update can be installed
    /// now that the register is disconnected.
    /// </summary>
    private UpdateInfo _pendingUpdate;
    private bool _isDownloading;
    private int _downloadPercent;
    private CancellationTokenSource _updateCts;
    private bool _updatePostponed;

    // ─── Device info expanded ────────────────────────────
    private bool _isDeviceInfoExpanded;
    // ────────────────────────────────────────────────────────

    // ─── Search mode toggle + IP address ───────────────────────
    private bool _isIpMode;
    private bool _isScanning;
    private FoundKkmDevice _selectedDevice;
    // ────────────────────────────────────────────────────────

    // Log panel
    public const int LiveLogCapacity = 200;
    private bool _isLogPanelExpanded;

    // ─── Startup settings ──
    private bool _autoConnectOnStartup;
    private bool _minimizeToTray;
    // ────────────────────────────────────────────────────────

    // ─── Cloud logging env configuration ───────────────────

    private void InitializeCloudLoggingFromEnvironment()
    {
        // A failure at any step is only logged, and every step after it is skipped, including
        // Configure.
        try
        {
            // Settings are loaded once and supply the fallbacks for the id, the tab name and the
            // enabled flag.
            var settingsStore = new AppSettingsStore(AppIdentity.DataFolder);
            var settings = settingsStore.Load();

            // The first variable wins. The second is read only when the first is not defined at
            // all.
            var envKeyPath =
                Environment.GetEnvironmentVariable("KKT_GOOGLE_SA_JSON_PATH")
                ?? Environment.GetEnvironmentVariable("KKT_GCP_SA_PATH");

            // A key file named by the environment is imported on every start, even when a key is
            // already stored. The embedded resource and the local service_account.json are tried
            // only when no key is stored yet, and in that order.
            if (!string.IsNullOrWhiteSpace(envKeyPath) && File.Exists(envKeyPath))
            {
                _cloudLog.ImportServiceAccountFromFile(envKeyPath, deleteSource: false, Log);
            }
            else if (!_cloudLog.HasServiceAccountKey())
            {
                // The local file next to the executable is tried only when the embedded import
                // returns false, that is, when there is no resource or any step of the import
                // failed.
                if (TryImportEmbeddedServiceAccount())
                {
                    Log("Google Sheets: embedded service_account.json импортирован.");
                }
                else
                {
                    var localKeyPath = Path.Combine(AppContext.BaseDirectory, "service_account.json");

                    if (File.Exists(localKeyPath))
                    {
                        _cloudLog.ImportServiceAccountFromFile(localKeyPath, deleteSource: false, Log);
                        Log("Google Sheets: local service_account.json импортирован.");
                    }
                }
            }

            // Resolution order is two environment variables, then settings, then the default. An
            // empty string from an earlier source stops the chain.
            var spreadsheetId =
                Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_ID")
                ?? Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEET_ID")
                ?? settings.GoogleSpreadsheetId
                ?? DEFAULT_SPREADSHEET_ID;

            var worksheetName =
                Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_TAB")
                ?? Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEET_TAB")
                ?? (string.IsNullOrWhiteSpace(settings.GoogleWorksheetName) ? null : settings.GoogleWorksheetName)
                ?? DEFAULT_WORKSHEET_NAME;

            var enabledRaw = Environment.GetEnvironmentVariable("KKT_GOOGLE_SHEETS_ENABLED");

            // Only "0" and "false" turn logging off, compared case-insensitively. For example,
            // "FALSE" and "0" disable it, while "1", "no" or "off" all enable it.
            var enabled = string.IsNullOrWhiteSpace(enabledRaw)
                ? settings.GoogleSheetsEnabled || DEFAULT_ENABLED
                : !enabledRaw.Equals("0", StringComparison.OrdinalIgnoreCase) &&
                  !enabledRaw.Equals("false", StringComparison.OrdinalIgnoreCase);

            // Configure is skipped for a blank id, so the previous cloud configuration stays as it
            // was.
            if (!string.IsNullOrWhiteSpace(spreadsheetId))
            {
                _cloudLog.Configure(spreadsheetId, worksheetName, enabled, Log);
            }
            else
            {
                Log("Google Sheets: SpreadsheetId не задан.");
            }

            // Records the values that were actually resolved and whether a key is now stored,
            // whichever source supplied it.
            Log($"Google Sheets init => enabled={enabled}, tab={worksheetName}, keyStored={_cloudLog.HasServiceAccountKey()}");
        }
        catch (Exception ex)
        {
            Log("InitializeCloudLoggingFromEnvironment EX: " + ex.Message);
        }
    }

    private bool TryImportEmbeddedServiceAccount()
    {
        try
        {
            // The resource is looked up by its exact manifest name. A null stream means it is not
            // embedded, and returning false lets the caller fall back to the local file.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvvoDex.service_account.json");
            if (stream == null)
                return false;

            // The "N" format gives 32 hex digits without dashes, so each call gets its own file
            // name in the temp folder.
            var tmpPath = Path.Combine(Path.GetTempPath(), $"dorvilor_sa_{Guid.NewGuid():N}.json");

            try
            {
                // The file stream is disposed before ImportServiceAccountFromFile opens the path,
                // so the copied bytes are flushed and the file is not held open during the import.
                using (var fs = File.Create(tmpPath))
                    stream.CopyTo(fs);
                _cloudLog.ImportServiceAccountFromFile(tmpPath, deleteSource: false, Log);
                return true;
            }
            finally
            {
                // Deletion runs whether or not the import threw. A failed delete is logged rather
                // than thrown, so a successful import still returns true.
                try
                {
                    File.Delete(tmpPath);
                }
                catch (Exception ex)
                {
                    // Секрет лежал ровно столько, чтобы импорт прочитал его — файл обязан исчезать.
                    Log("TryImportEmbeddedServiceAccount: не удалось удалить tmp-файл " + tmpPath + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the import pass through the finally block to here, and the method
            // then reports false.
            Log("TryImportEmbeddedServiceAccount EX: " + ex.Message);
            return false;
        }
    }

    // ─── Connect / disconnect ────────────────────────────────

    private async Task ConnectAsync() =>
        await RunBusy(async () =>
        {
            BusyText = "Идёт поиск ККТ...";
            Log("=== CONNECT CLICK ===");

            UiLog(LogLevel.Info, _isIpMode
                ? $"Подключение к ККМ по адресу {_kkmIpAddress}:{_kkmIpPort}…"
                : "Поиск ККМ по USB…");

            // _isIpMode picks between a direct IP connection and the USB search.
            if (_isIpMode)
            {
                var host = _kkmIpAddress?.Trim();

                // A blank address ends the command before any device call, so _snap and the UI
                // keep their previous state.
                if (string.IsNullOrWhiteSpace(host))
                {
                    BusyText = "Укажите IP-адрес ККМ.";
                    Log("Попытка подключения без IP-адреса.");
                    return;
                }

                // A missing, non-numeric or out-of-range port falls back to 5555. For example,
                // "abc", "0" and "70000" all give 5555, while "8080" is kept.
                if (!int.TryParse(_kkmIpPort, out var port) || port <= 0 || port > 65535)
                    port = 5555;

                Log($"IP-режим: {host}:{port}");
                _snap = await _kkt.ConnectByIpAsync(Log, host, port);
            }
            else
            {
                _snap = await _kkt.ConnectAsync(Log);
            }

            // Cleared before the UI refresh, then set to a copy of the new snapshot at the end of
            // this command.
            _previousSnap = null;

            RaiseAll();
            RebuildNotices();

            // IsConnected reflects the snapshot just returned, so a failed search is reported here
            // as an error rather than thrown.
            if (IsConnected)
                UiLog(LogLevel.Success, $"ККМ подключена: {ModelName} (зав. № {SerialNumber}).");
            else
                UiLog(LogLevel.Error, "ККМ не найдена. Проверьте кабель/питание или задайте IP вручную.");

            // Move all potentially slow operations (network, device) to background.
            Interlocked.Increment(ref _activationLookupsPending);
            // This task is not awaited, so RunBusy finishes while these steps are still running.
            // The counter was raised before the task starts and is lowered in the finally block
            // right after the activation lookup. Waiters therefore see zero as soon as activation
            // ends, even if it threw and even while the later steps continue.
            _ = Task.Run(async () =>
            {
                try
                {
                    await FindAndApplyActivationAsync();
                }
                catch (Exception ex)
                {
                    Log("Bg FindAndApplyActivation EX: " + ex.Message);
                }
                finally
                {
                    Interlocked.Decrement(ref _activationLookupsPending);
                }

                try
                {
                    // The cloud is pushed once after activation and again after the driver option
                    // step, so each push follows the state that came before it.
                    await SmartUpdateToCloudAsync();
                }
                catch (Exception ex)
                {
                    Log("Bg SmartUpdateToCloud EX: " + ex.Message);
                }

                // ─── Zero-sums check (after activation block) ──
                try
                {
                    // The device call is run on another pool task. If it throws, ZeroSumsState is
                    // set to Failed so the state never keeps a result from an earlier connection.
                    var result = await Task.Run(() => KktChecks.TryDisableZeroSumsPrinting(_kkt.Service, Log));
                    ZeroSumsState = result;
                    Log("Нулевые суммы Z-отчёта: " + result.ToString());
                }
                catch (Exception ex)
                {
                    Log("TryDisableZeroSumsPrinting (bg): " + ex.Message);
                    ZeroSumsState = KktChecks.ZeroSumsDisableResult.Failed;
                }

                // ─── Toilet code ("код от туалета") read-back ──
                try
                {
                    // The read-back is applied only when a code was found and the register is
                    // still connected. The property is set through UiInvokeAsync because this code
                    // runs on a thread-pool thread.
                    var kktCode = await Task.Run(() => KktChecks.TryReadToiletCodeFromCliche(_kkt.Service, Log));
                    if (kktCode != null && _snap.IsConnected)
                        await UiInvokeAsync(() => { ToiletCodeText = kktCode; });
                }
                catch (Exception ex)
                {
                    Log("Чтение кода от туалета (bg): " + ex.Message);
                }

                // ─── Tag 2108 setup ──
                try
                {
                    // If the driver call throws, _tag2108Enabled is forced to false.
                    _tag2108Enabled = await Task.Run(() =>
                        EvvoDex.Services.KktChecks.TryEnableAutoMeasurementUnitInDriver(_kkt.Service, Log));

                    await SmartUpdateToCloudAsync();
                }
                catch (Exception ex)
                {
                    Log("AutoMeasurementUnit (bg): " + ex.Message);
                    _tag2108Enabled = false;
                }
                // ────────────────────────────────────────────

                try
                {
                    // The correction-log sync runs last, after activation and the driver steps,
                    // and its failure is only logged.
                    await SyncCorrectionLogToCloudAsync();
                }
                catch (Exception ex)
                {
                    Log("Bg SyncCorrectionLogToCloudAsync EX: " + ex.Message);
                }
            });

            // This copy is taken as soon as the background task has been started, not after it
            // finishes.
            _previousSnap = CloneSnap(_snap);
        });

    /// <summary>Главное окно отмечает, что окно чеков коррекции открыто (его читают ночной прогон и задачи сервиса ККМ).</summary>
    public void SetCorrectionWindowOpen(bool open) => _correctionWindowOpen = open;

    /// <summary>
    /// Returns true when there is nothing to disconnect or a disconnect has been started. Returns
    /// false when the connection must stay open. A disposed model or a register that is not
    /// connected counts as done.
    /// </summary>
    public bool TryDisconnectForHiddenWindow()
    {
        if (_disposed || !_snap.IsConnected)
        {
            return true;
        }

        // The port is kept while a command runs, while the night run is active, or while the
        // correction window is open.
        if (_busy || _nightRunActive || _correctionWindowOpen)
        {
            return false;
        }

        Log("Окно свёрнуто — отключаюсь от ККМ, порт освобождается.");
        // The disconnect is started without being awaited, so true means the disconnect has begun,
        // not that it has finished.
        _ = DisconnectAsync();
        return true;
    }

    private async Task DisconnectAsync() =>
        await RunBusy(async () =>
        {
            BusyText = "Отключение...";
            Log("=== DISCONNECT CLICK ===");
            UiLog(LogLevel.Info, "Отключение от ККМ.");

            // The snapshot returned by Disconnect replaces the current one. The sheet row is reset
            // to -1, so it is not carried over to the next register.
            _snap = _kkt.Disconnect(Log);
            _previousSnap = null;
            _currentSheetRow = -1;

            RaiseAll();
            RebuildNotices();

            // The update hint is logged only after a disconnect, and only when an update is both
            // flagged and present.
            if (UpdateAvailable && _pendingUpdate != null)
                UiLog(LogLevel.Info, $"ККМ отключена — можно установить обновление {_pendingUpdate.NewVersion.ToString(3)}.");
        });

    private async Task RefreshAsync() =>
        await RunBusy(async () =>
        {
            BusyText = "Обновляю данные...";
            Log("=== REFRESH CLICK ===");

            // Only the shift state is re-read from the device. The cloud push uses the new
            // snapshot after the UI has been refreshed.
            _snap = await _kkt.RefreshShiftAsync(Log);

            RaiseAll();
            RebuildNotices();

            await SmartUpdateToCloudAsync();

            _previousSnap = CloneSnap(_snap);
        });

    private async Task OpenShiftAsync()
    { 
            // The activation check runs outside RunBusy, so a blocked request writes BusyText
            // without ever entering the busy state.
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Открытие смены заблокировано: нет активации.");
                return;
            }
        await RunBusy(async () =>
        {
            BusyText = "Открываю смену...";
            Log("=== OPEN SHIFT CLICK ===");

            // The shift is opened only if the device reports it as closed. The returned snapshot
            // is used in either case.
            _snap = await _kkt.OpenShiftIfClosedAsync(Log);

            RaiseAll();
            RebuildNotices();

            await SmartUpdateToCloudAsync();

            _previousSnap = CloneSnap(_snap);
        });
    }

    private async Task CloseShiftAllAsync() =>
        await RunBusy(async () =>
        {
            BusyText = "Закрываю смену...";
            Log("=== CLOSE SHIFT ALL CLICK ===");
            UiLog(LogLevel.Info, "Закрытие смены (Z-отчёт)…");

            // The closing call also refreshes the snapshot, which is then checked at the end of
            // this block.
            _snap = await _kkt.CloseShiftAndRefreshAsync(Log, false);

            // The counter is incremented whether or not the shift actually closed.
            IncrementButtonCounter(s => s.CloseShiftCounts);

            RaiseAll();
            RebuildNotices();

            await SmartUpdateToCloudAsync();

            _previousSnap = CloneSnap(_snap);

            // Success is judged only by ShiftText equal to "ЗАКРЫТА", ignoring case. Any other
            // text counts as a failure. The cloud push and the snapshot copy above have already
            // run in both cases.
            if (!string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
            {
                BusyText = "Не удалось закрыть смену. Проверьте ОФД/ФН.";
                Log("Закрытие смены не подтверждено: ShiftText=" + _snap.ShiftText);
                Notify("Смена не закрыта", "Проверьте состояние ОФД и ФН.", StatusLevel.Critical);
            }
            else
            {
                UiLog(LogLevel.Success, "Смена закрыта, Z-отчёт сформирован.");
                Notify("Смена закрыта", "Z-отчёт сформирован успешно.", StatusLevel.Ok);
            }
        });

    // ─── Last document copy ──────────────────────────────────

    private async Task PrintLastDocCopyAsync()
    { 
            // Same activation gate as opening a shift, checked before the busy state is entered.
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Печать копии заблокирована: нет активации.");
                return;
            }
        await RunBusy(async () =>
        {
            BusyText = "Печатаю копию последнего документа...";
            Log("=== PRINT LAST DOC COPY CLICK ===");
            UiLog(LogLevel.Info, "Печать копии последнего документа…");

            // A failed print only sets a message. The counter, refresh and cloud push below still
            // run.
            if (!await _kkt.PrintLastDocumentCopyAsync(Log))
            {
                BusyText = "Не удалось распечатать копию документа.";
                Log("PrintLastDocumentCopyAsync вернул false.");
            }

            IncrementButtonCounter(s => s.PrintLastDocCopyCounts);

            _snap = await _kkt.RefreshShiftAsync(Log);

            RaiseAll();
            RebuildNotices();

            await SmartUpdateToCloudAsync();

            _previousSnap = CloneSnap(_snap);
        });
    }

    // ─── Correction open ───────────────────────────────────

    private void OpenCorrection()
    {
        // The checks run in a fixed order, and the first one that fails sets BusyText and returns.
        // The event is raised only when every check passes.
        if (!IsConnected)
        {
            BusyText = "Сначала подключитесь к ККТ.";
            Log("Коррекции: нет подключения.");
            return;
        }

        if (!IsActivated)
        {
            BusyText = "Нет активации. Обратитесь к администратору.";
            Log("Коррекции: нет активации.");
            return;
        }

        if (_clockTampered)
        {
            BusyText = "Часы ПК переведены назад! Коррекции заблокированы.";
            Log("Коррекции: обнаружена подмена часов.");
            return;
        }

        if (!IsSubscriptionActive || !HasCorrectionsSubscription)
        {
            // The expiry text is chosen whenever an end-date string exists, whichever of the two
            // subscription flags failed.
            var reason = !string.IsNullOrWhiteSpace(_subscriptionEndDateStr)
                ? "Подписка истекла (" + _subscriptionEndDateStr + ")."
                : "Нет подписки на чеки коррекции.";
            BusyText = reason;
            Log("Коррекции: " + reason);
            return;
        }

        if (IsShiftExpired24h)
        {
            BusyText = "Смена > 24ч. Сначала закройте смену.";
            Log("Коррекции: смена превышает 24 часа.");
            return;
        }

        // Without a subscriber, nothing happens.
        OpenCorrectionRequested?.Invoke();
    }

    // ─── Toilet code ("код от туалета") write to cliche ──────

    private async Task WriteToiletCodeAsync()
    {
        // Trailing spaces are trimmed first, then one trailing "#" or line break is split off as
        // the terminator. For example, "1234#  " gives "1234" with "#", "1234\r\n" gives "1234"
        // with "\n", and "12#\n" gives "12#" with "\n", because only the last character decides.
        var raw = ToiletCodeText ?? "";
        var code = raw.TrimEnd(' ');
        string terminator = "";

        if (code.EndsWith("#", StringComparison.Ordinal))
        {
            terminator = "#";
            code = code.Substring(0, code.Length - 1);
        }
        else if (code.EndsWith("\n", StringComparison.Ordinal) || code.EndsWith("\r", StringComparison.Ordinal))
        {
            terminator = "\n";
            code = code.TrimEnd('\r', '\n');
        }

        // Both ends are trimmed, so a field holding only "#", spaces or line breaks counts as
        // empty and takes the clearing path.
        var cleaned = code.Trim();

        if (cleaned.Length == 0)
        {
            // The confirmation is shown before RunBusy, so answering No leaves the device and the
            // settings untouched.
            var confirm = System.Windows.MessageBox.Show(
                "Поле пустое. Убрать код от туалета из клише чека?\n\n" +
                "Строка с кодом и её разделители перестанут печататься в шапке чека.",
                "Код от туалета",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;

            await RunBusy(async () =>
            {
                BusyText = "Убираю код от туалета из клише чека...";
                Log("=== TOILET CODE CLEAR CLICK ===");
                UiLog(LogLevel.Info, "Убираю код от туалета из клише чека…");

                var driver = _kkt.Service.GetDriver();
                // An empty code and an empty terminator make SaveToiletCode take the removal path.
                var result = SaveToiletCode(driver, "", "");

                if (result.Ok)
                {
                    // The stored setting and the field are cleared only after the device reports
                    // success.
                    SaveToiletCodeSetting(null);
                    ToiletCodeText = "";

                    _snap = await _kkt.RefreshShiftAsync(Log);

                    RaiseAll();
                    RebuildNotices();

                    await SmartUpdateToCloudAsync();

                    _previousSnap = CloneSnap(_snap);

                    BusyText = "Код от туалета убран из клише чека.";
                    UiLog(LogLevel.Success, "Код от туалета убран из клише чека:\n" + result.FieldsSummary);
                    Log("Код от туалета убран из 2003. Лог полей:\n" + result.FieldsSummary);
                    Notify("Код от туалета", "Код убран из клише чека. Напечатайте чек, чтобы убедиться в отсутствии кода на чеке.", StatusLevel.Ok);
                }
                else
                {
                    BusyText = "Не удалось убрать код от туалета из клише чека. Подробности — в логе.";
                    UiLog(LogLevel.Error, "Не удалось убрать код от туалета из клише чека:\n" + result.FieldsSummary);
                    Log("Не удалось убрать код от туалета. Лог полей:\n" + result.FieldsSummary);
                    Notify("Код от туалета", "Не удалось убрать код из клише чека. Проверьте доступ к ККТ и повторите.", StatusLevel.Critical);
                }
            });

            return;
        }

        await RunBusy(async () =>
        {
            BusyText = "Записываю код от туалета в клише чека...";
            Log("=== TOILET CODE WRITE CLICK ===");
            UiLog(LogLevel.Info, "Записываю код от туалета в клише чека…");

            var driver = _kkt.Service.GetDriver();
            // The trimmed code and the extracted terminator are written separately, so the header
            // gets the code without surrounding spaces.
            var result = SaveToiletCode(driver, cleaned, terminator);

            if (result.Ok)
            {
                // The raw field text is stored, with its terminator and any inner spacing, not the
                // cleaned code that was written to the device.
                SaveToiletCodeSetting(ToiletCodeText);

                _snap = await _kkt.RefreshShiftAsync(Log);

                RaiseAll();
                RebuildNotices();

                await SmartUpdateToCloudAsync();

                _previousSnap = CloneSnap(_snap);

                BusyText = "Код от туалета записан в клише чека.";
                UiLog(LogLevel.Success, "Код от туалета записан в клише чека:\n" + result.FieldsSummary);
                Log("Код от туалета записан в 2003. Лог полей:\n" + result.FieldsSummary);
                Notify("Код от туалета", "Код записан в клише чека. Напечатайте чек, чтобы убедиться что код появился на чеке.", StatusLevel.Ok);
            }
            else
            {
                BusyText = "Не удалось записать код от туалета. Подробности — в логе.";
                UiLog(LogLevel.Error, "Не удалось записать код от туалета в клише чека:\n" + result.FieldsSummary);
                Log("Не удалось записать код от туалета. Лог полей:\n" + result.FieldsSummary);
                Notify("Код от туалета", "Не удалось записать код в клише чека. Проверьте доступ к ККТ и повторите.", StatusLevel.Critical);
            }
        });
    }

    // Пустой код убирает строку из клише. Драйвер берётся из сервиса ККМ, параметр driver не нужен.
    private (bool Ok, string FieldsSummary) SaveToiletCode(object driver, string code, string terminator)
    {
        // Removal counts as success for both Removed and NotFound, so clearing a header that has
        // no code still succeeds. Writing accepts both Written and Updated.
        if (code.Length == 0)
        {
            var (removed, details) = KktChecks.TryRemoveToiletCodeFromCliche(_kkt.Service, Log);
            return (removed is KktChecks.ToiletCodeWriteResult.Removed or KktChecks.ToiletCodeWriteResult.NotFound, details);
        }

        var (written, summary) = KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, code, terminator, Log);
        return (written is KktChecks.ToiletCodeWriteResult.Written or KktChecks.ToiletCodeWriteResult.Updated, summary);
    }

    private void SaveToiletCodeSetting(string value)
    {
        try
        {
            var store = new AppSettingsStore(AppIdentity.DataFolder);
            var settings = store.Load();

            // When the settings read failed, nothing is saved, because saving that object would
            // write it back over the stored file.
            if (settings.IsReadFailure)
            {
                return;
            }

            // An empty value is stored as null, so an empty field leaves no stored code.
            settings.ToiletCode = string.IsNullOrEmpty(value) ? null : value;
            store.Save(settings);
        }
        catch (Exception ex)
        {
            Log("Save ToiletCode EX: " + ex.Message);
        }
    }

    // ─── Export FN checks JSON ────────────────────

    private async Task ExportFnChecksJsonAsync()
    { 
        if (!IsConnected)
        {
            BusyText = "Сначала подключитесь к ККТ.";
            Log("Выгрузка чеков ФН: нет подключения.");
            return;
        }

        // When the snapshot shows "-" or nothing for the ФН number, "fn" is used in the file name
        // instead.
        var fn = (_snap.FnNumber ?? "").Trim();
        if (fn == "-" || fn.Length == 0)
            fn = "fn";

        // ─── Validate export mode inputs and build filename ──
        DateTime? dateFrom = null;
        DateTime? dateTo = null;
        int? lastChecks = null;

        if (IsExportModeLastN)
        {
            var nText = (ExportLastNText ?? "").Trim();
            // Values such as "0", "-3", "2.5" or "abc" are rejected with a warning before any
            // dialog opens.
            if (!int.TryParse(nText, out var n) || n <= 0)
            {
                System.Windows.MessageBox.Show(
                    "Укажите корректное количество последних чеков (целое число больше 0).",
                    "Выгрузка чеков из ФН",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            lastChecks = n;
        }
        else if (IsExportModePeriod)
        {
            // Only the date part is kept, so each bound covers a whole day.
            dateFrom = ExportDateFrom?.Date;
            dateTo = ExportDateTo?.Date;

            // Reversed bounds are swapped. For example, choosing the 10th as the start and the 1st
            // as the end becomes the range 1st to 10th.
            if (dateFrom.HasValue && dateTo.HasValue && dateFrom > dateTo)
            {
                // Swap silently for user convenience.
                var swap = dateTo;
                dateTo = dateFrom;
                dateFrom = swap;
            }

            // A single bound is allowed. The log below treats the missing side as the start or the
            // end of the ФН.
            if (!dateFrom.HasValue && !dateTo.HasValue)
            {
                System.Windows.MessageBox.Show(
                    "Выберите хотя бы одну дату периода (или переключитесь на «Все чеки»).",
                    "Выгрузка чеков из ФН",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        // The mode adds a suffix to the file name. For example, last 50 gives "_last50". A period
        // with only a start date gives "_<start>..", because a null date formats as empty.
        var suffix = "";
        if (lastChecks.HasValue)
            suffix = $"_last{lastChecks.Value}";
        else if (dateFrom.HasValue || dateTo.HasValue)
            suffix = $"_{dateFrom:yyyy-MM-dd}..{dateTo:yyyy-MM-dd}";

        var dlg = new SaveFileDialog
        {
            Title = "Сохранить чеки из ФН (JSON)",
            Filter = "JSON файл (*.json)|*.json",
            FileName = $"checks_{fn}{suffix}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json"
        };

        // Cancelling the dialog returns before the busy state is entered.
        if (dlg.ShowDialog() != true)
            return;

        await RunBusy(async () =>
        {
            BusyText = "Читаю чеки из ФН...";
            Log("=== EXPORT FN CHECKS JSON CLICK ===");
            UiLog(LogLevel.Info, "Выгрузка чеков из ФН…");

            if (lastChecks.HasValue)
                Log($"Режим выгрузки: последние {lastChecks.Value} чеков.");
            else if (dateFrom.HasValue || dateTo.HasValue)
                Log("Период выгрузки: " +
                    (dateFrom.HasValue ? dateFrom.Value.ToString("yyyy-MM-dd") : "начало ФН") +
                    " — " +
                    (dateTo.HasValue ? dateTo.Value.ToString("yyyy-MM-dd") : "конец ФН"));

            // The progress text counts checks in last-N mode and documents otherwise, matching
            // what the export walks through.
            var progressLabel = lastChecks.HasValue ? "чек" : "документ";

            // The export runs on a pool thread, and its progress callback sets BusyText from that
            // thread. The snapshot fields are passed as fallbacks for values the export does not
            // read itself.
            var result = await Task.Run(() =>
                FnCheckJsonExportService.ExportChecksJson(
                    _kkt.Service,
                    Log,
                    (cur, total) => { BusyText = $"Чтение ФН: {progressLabel} {cur} из {total}..."; },
                    fallbackFn: _snap.FnNumber,
                    fallbackRnm: _snap.KktRegNumber,
                    fallbackInn: _snap.Inn,
                    fallbackAddress: _snap.RetailAddress,
                    dateFrom: dateFrom,
                    dateTo: dateTo,
                    lastChecks: lastChecks,
                    ofdName: _snap.OfdName));

            // The file is written only after the export returns, so an export that throws leaves
            // no file behind.
            await File.WriteAllTextAsync(dlg.FileName, result.Json);

            Log($"Чеки из ФН сохранены: {dlg.FileName} (чеков: {result.ChecksCount}, документов просмотрено: {result.DocumentsScanned}).");

            var periodNote = "";
            if (lastChecks.HasValue)
                periodNote = $"\nРежим: последние {lastChecks.Value} чеков";
            else if (dateFrom.HasValue || dateTo.HasValue)
                periodNote = "\nПериод: " +
                    (dateFrom.HasValue ? dateFrom.Value.ToString("dd.MM.yyyy") : "начало ФН") +
                    " — " +
                    (dateTo.HasValue ? dateTo.Value.ToString("dd.MM.yyyy") : "конец ФН");

            System.Windows.MessageBox.Show(
                $"Готово!{periodNote}\n\nЧеков выгружено: {result.ChecksCount}\nДокументов ФН просмотрено: {result.DocumentsScanned}\n\nФайл: {dlg.FileName}",
                "Выгрузка чеков из ФН",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        });
        }

    // ─── KKT settings backup / restore (tag 2006) ──

    private async Task ExportKktSettingsAsync()
    {
        if (!IsConnected)
        {
            BusyText = "Сначала подключитесь к ККТ.";
            Log("Экспорт настроек ККТ: нет подключения.");
            return;
        }

        // When the snapshot shows "-" or nothing for the serial, "kkt" is used in the file name.
        var serialTag = (_snap.SerialNumber ?? "").Trim();
        if (serialTag == "-" || serialTag.Length == 0)
            serialTag = "kkt";

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Сохранить настройки ККТ (JSON)",
            Filter = "JSON файл (*.json)|*.json",
            FileName = $"settings_{serialTag}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json"
        };

        if (dlg.ShowDialog() != true)
            return;

        await RunBusy(async () =>
        {
            BusyText = "Читаю настройки ККТ (тег 2006)...";
            Log("=== EXPORT KKT SETTINGS CLICK ===");
            UiLog(LogLevel.Info, "Чтение настроек ККТ (тег 2006)…");

            string json;
            // The first attempt passes the current snapshot. After any exception, the export is
            // retried once without it, and a second failure is not caught here.
            try
            {
                json = KktSettingsBackupService.ExportSettings(_kkt.Service.GetDriver(), Log, _snap);
            }
            catch (Exception ex)
            {
                Log("Экспорт настроек: TryReadSnapshot не прошёл — ставлю null: " + ex);
                json = KktSettingsBackupService.ExportSettings(_kkt.Service.GetDriver(), Log);
            }

            await File.WriteAllTextAsync(dlg.FileName, json);

            // Model, serial and count are parsed back from the JSON just written, so the report
            // shows what the file really contains.
            var info = KktSettingsBackupService.ParseBackupFile(json);

            Log($"Настройки ККТ сохранены: {dlg.FileName} (модель {info.Name}, зав. № {info.Serial}, параметров: {info.ParamsCount}).");
            UiLog(LogLevel.Success, $"Настройки ККТ сохранены ({info.ParamsCount} параметров).");

            System.Windows.MessageBox.Show(
                $"Готово!\n\nМодель: {info.Name}\nЗаводской номер: {info.Serial}\nНастроек выгружено: {info.ParamsCount}\n\nФайл: {dlg.FileName}",
                "Экспорт настроек ККТ",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        });
    }

    private async Task ImportKktSettingsAsync()
    {
        if (!IsConnected)
        {
            BusyText = "Сначала подключитесь к ККТ.";
            Log("Импорт настроек ККТ: нет подключения.");
            return;
        }

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Загрузить настройки ККТ из JSON",
            Filter = "JSON файл (*.json)|*.json|Все файлы (*.*)|*.*"
        };

        if (dlg.ShowDialog() != true)
            return;

        string json;
        KktSettingsBackupService.BackupFileInfo info;

        // A read or parse error is reported and stops the import before the device is touched.
        try
        {
            json = await File.ReadAllTextAsync(dlg.FileName);
            info = KktSettingsBackupService.ParseBackupFile(json);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Не удалось прочитать файл настроек:\n" + ex.Message,
                "Импорт настроек ККТ",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Проверяем совместимость ДО записи: номера настроек между платформами 3.X и 5.X не совпадают.
        // Проверяем семейство платформы (major), а не полную версию.
        KktSettingsBackupService.DeviceInfo dev = null;
        // If the device info cannot be read, dev stays null and the platform check below is
        // skipped.
        try
        {
            dev = await Task.Run(() => KktSettingsBackupService.ReadDeviceInfo(_kkt.Service.GetDriver(), Log));
        }
        catch (Exception ex)
        {
            Log("ReadDeviceInfo перед импортом EX: " + ex.Message);
        }

        var filePlatformMajor = info.PlatformMajor;
        var kktPlatformMajor = dev?.PlatformMajor ?? 0;

        // The import is refused only when both platform numbers are known and differ. For example,
        // a file from platform 3 against a device on platform 5 is refused, while an unknown 0 on
        // either side lets the import continue. A device value above 0 implies dev is not null, so
        // dev is safe to use in the message.
        if (filePlatformMajor > 0 && kktPlatformMajor > 0 && filePlatformMajor != kktPlatformMajor)
        {
            Log($"Импорт отклонён: платформа файла {filePlatformMajor}.X, платформа кассы {kktPlatformMajor}.X.");

            System.Windows.MessageBox.Show(
                "Файл настроек несовместим с этой кассой!\n\n" +
                $"Файл сохранён с кассы платформы {filePlatformMajor}.X ({info.Name}, прошивка {info.Version}),\n" +
                $"а подключена касса платформы {kktPlatformMajor}.X ({dev.ModelName}, прошивка {dev.Firmware}).\n\n" +
                "Номера настроек на платформах 3.X и 5.X не совпадают — запись такого файла испортит настройки кассы.",
                "Импорт настроек ККТ",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // The serial read from the device is preferred over the snapshot value. Serials are
        // compared only when neither side is "-" or blank, and models are compared only when the
        // serials differ.
        var kktSerial = (dev?.Serial ?? _snap.SerialNumber ?? "").Trim();
        var warnExtra = "";
        if (info.Serial != "-" && kktSerial.Length > 0 && kktSerial != "-" &&
            !string.Equals(info.Serial, kktSerial, StringComparison.OrdinalIgnoreCase))
        {
            warnExtra = $"\n\n⚠ ВНИМАНИЕ: файл сохранён с другой кассы!\nВ файле: {info.Serial}\nПодключена: {kktSerial}";

            var kktName = (dev?.ModelName ?? _snap.ModelName ?? "").Trim();
            if (info.Name != "-" && kktName.Length > 0 && kktName != "-" &&
                !string.Equals(info.Name, kktName, StringComparison.OrdinalIgnoreCase))
            {
                warnExtra += $"\n\n⚠ Модели тоже разные!\nВ файле: {info.Name}\nПодключена: {kktName}\nЧасть настроек может не записаться или иметь другие диапазоны.";
            }
        }

        // Any extra warning switches the dialog icon from Question to Warning. Any answer other
        // than Yes cancels the import.
        var confirm = System.Windows.MessageBox.Show(
            $"Записать настройки в ККТ?\n\nФайл: {Path.GetFileName(dlg.FileName)}\nМодель в файле: {info.Name}\nЗаводской номер в файле: {info.Serial}\nНастроек: {info.ParamsCount}{warnExtra}",
            "Импорт настроек ККТ",
            MessageBoxButton.YesNo,
            warnExtra.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        await RunBusy(async () =>
        {
            BusyText = "Записываю настройки в ККТ (тег 2006)...";
            Log("=== IMPORT KKT SETTINGS CLICK ===");
            UiLog(LogLevel.Info, "Запись настроек в ККТ (тег 2006)…");

            // The snapshot is passed along with the parsed file and the driver. The result reports
            // how many records were written and changed, and the device's apply code.
            var result = KktSettingsBackupService.ImportSettings(_kkt.Service.GetDriver(), info, Log, _snap);

            // An apply code of 0 counts as success. Only then are the snapshot, the UI and the
            // cloud refreshed. On any other code, the current snapshot is kept and the user is
            // warned.
            if (result.ApplyResult == 0)
            {
                Log($"Импорт настроек и применение ККТ выполнены. Изменено {result.ParamsChanged} из {result.ParamsTotal} записей.");
                UiLog(LogLevel.Success, "Настройки записаны и применены.");

                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();

                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);

                System.Windows.MessageBox.Show(
                    $"Готово!\n\nЗаписано записей 2006: {result.ParamsTotal}\nИзменилось записей: {result.ParamsChanged}\nПрименение ККТ (Command 9): успешно, код 0.\n\n⚠️ ЧАСТЬ НАСТРОЕК МОЖЕТ ТРЕБОВАТЬ ПЕРЕЗАГРУЗКИ кассы (питание выкл/вкл), чтобы быть применёнными к работе.",
                    "Импорт настроек ККТ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                var applyStatus = $"command 9 вернул код {result.ApplyResult}";
                Log($"ВНИМАНИЕ: запись записей 2006 выполнена, но: {applyStatus}. Изменено {result.ParamsChanged} из {result.ParamsTotal}.");
                UiLog(LogLevel.Error, $"Настройки записаны, но ККТ не приняла изменения (код {result.ApplyResult}).");

                System.Windows.MessageBox.Show(
                    $"Настройки записаны, но из-за невалидного порядка /\nнедоступности чтения настроек из кассы изменения МОГЛИ\nне вступить в силу!!!\n\n" +
                    $"Записей 2006: {result.ParamsTotal}\nИзменилось записей: {result.ParamsChanged}\nApplyKktParams (Command 9): {applyStatus}\n\nЕсли изменения не проявились в работе — потребуется перезагрузка ККТ (питание выкл/вкл).",
                    "Импорт настроек ККТ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        });
    }
}
