using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using EvvoDex.Services;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace EvvoDex
{
    public partial class App : Application
    {
        private readonly FileLogger _logger = new FileLogger(AppIdentity.DataFolder);

        // ---- Однократный запуск ----
        private static System.Threading.Mutex? _singleInstanceMutex;
        private static bool _ownsMutex;
        // Mutex у Lite свой — у полной и Lite раздельные app-data (EvvoDex / EvvoDexLite).
        private const string MutexName = @"Global\EvvoDexLite_SingleInstance_F3A7B2";

        // Имя ярлыка, которое создаём на рабочем столе при обнаружении,
        // что его нет (первый запуск или был удалён).
        private const string ShortcutName = "КТО  Z-отчеты и выручка Lite.lnk";

        // Show(SW_SHOWNORMAL) не разворачивает свёрнутое окно и не поднимает поверх —
        // берём из SetForegroundWindow/ShowWindow, ради одного значения не тянем Win32 SDK.
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

        // Второй экземпляр не может напрямую «скомандовать» первому: первый может быть
        // спрятан в трей. Общим system-событием сигнализируем о запросе показа; первый экземпляр
        // слушает его в фоне и поднимает окно через Dispatcher.
        private const string ShowEventName = MutexName + "_show";
        private static System.Threading.EventWaitHandle? _showEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registration comes before anything that may need legacy code pages. A failure here
            // is only logged, and startup continues.
            try { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); }
            catch (Exception ex) { _logger.WriteLine("CodePages provider EX: " + ex.Message); }

            base.OnStartup(e);

            // Если приложение уже запущено — второй экземпляр сразу закрывается
            // и активирует первый. Чтоб вторых копий
            // не плодилось и не конфликтовало по com-порту.
            _singleInstanceMutex = new System.Threading.Mutex(
                initiallyOwned: true,
                name: MutexName,
                out bool isNew);
            // Only the process that created the mutex owns it. ReleaseMutex from a non-owner
            // throws, so every release checks this flag first.
            _ownsMutex = isNew;
            // A second instance exits before migration, handler setup and window creation. It
            // touches no shared files and opens no register port.
            if (!isNew)
            {
                _logger.WriteLine("Второй экземпляр обнаружен. Активирую существующее окно.");
                ActivateExistingInstance();
                Shutdown(0);
                return;
            }

            _logger.WriteLine("=== APP START ===");
            // Migration runs before the theme and settings are loaded, so a first Lite start
            // already reads the copied files.
            AppIdentity.MigrateFromFullVersion(_logger.WriteLine);

            // Global handlers are attached only in the instance that keeps running.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            try
            {
                ThemeManager.ApplySaved(_logger.WriteLine);

                // Ярлыка на рабочем столе может не быть: первый запуск, его удалили,
                // или после переустановки — создаём при старте, чтоб запуск без Проводника
                // всегда был доступен.
                EnsureDesktopShortcut();

                // Проверка обновлений в фоне — UI не ждёт.
                _ = Task.Run(UpdateLoopAsync);

                // --tray: запускаемся скрыто в трее. Ярлык в автозапуске передаёт
                // этот ключ — Lite стартует в фоне, монитор касс работает без окна.
                bool startMinimized = e.Args.Any(a =>
                    string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

                try
                {
                    var bootSettings = new AppSettingsStore(AppIdentity.DataFolder).Load();
                    // If the settings could not be read, the autostart registration is left
                    // untouched. A failed read must not switch it on or off.
                    if (!bootSettings.IsReadFailure)
                    {
                        AutoStartService.Apply(bootSettings.StartWithWindows, _logger.WriteLine);
                    }
                }
                catch (Exception ex)
                {
                    _logger.WriteLine("Автозапуск EX: " + ex.Message);
                }

                var window = new MainWindow();
                // MainWindow назначаем явно — слушатель запросов показа поднимает именно его.
                MainWindow = window;
                // The listener starts after MainWindow is assigned, because its callback reads
                // MainWindow.
                StartShowRequestListener();
                if (startMinimized)
                {
                    window.StartHiddenInTray();
                }
                else
                {
                    window.Show();
                }

                _logger.WriteLine(startMinimized
                    ? "MainWindow создано, программа в трее."
                    : "MainWindow shown.");
                _logger.WriteLine("Log file: " + _logger.TodayLogPath);
            }
            catch (Exception ex)
            {
                _logger.WriteLine("Startup EX: " + ex);
                MessageBox.Show(
                    "Программа не смогла запуститься.\n" +
                    "Лог: " + _logger.TodayLogPath + "\n\n" +
                    ShortMessage(ex),
                    "Ошибка запуска",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(-1);
                return;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_ownsMutex)
            {
                _singleInstanceMutex?.ReleaseMutex();
                _ownsMutex = false;
            }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Если на рабочем столе нет ярлыка, создаём его: целевой Exe — текущий
        /// (не путь к Проводнику!), иконка — app_icon.ico из папки программы.
        /// Создание через WScript.Shell — без зависимости от Проводника.
        /// </summary>
        private void EnsureDesktopShortcut()
        {
            try
            {
                string shortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    ShortcutName);
                // An existing shortcut is never rewritten, even if it points somewhere else.
                if (File.Exists(shortcutPath)) return;

                string? exePath = Environment.ProcessPath;
                // ProcessPath can be null. In that case no shortcut is created rather than one
                // with a wrong target.
                if (string.IsNullOrEmpty(exePath)) return;
                string exeDir  = Path.GetDirectoryName(exePath)!;
                string iconPath = Path.Combine(exeDir, "app_icon.ico");

                // Если ярлыка нет — это первый запуск, или его удалили.
                _logger.WriteLine("Ярлык на рабочем столе не найден, создаю...");
                CreateShortcut(shortcutPath, exePath, exeDir, iconPath);
                _logger.WriteLine("Ярлык создан: " + shortcutPath);
            }
            catch (Exception ex)
            {
                _logger.WriteLine("Не удалось создать ярлык: " + ex.Message);
            }
        }

        private static void CreateShortcut(
            string shortcutPath, string targetPath, string workDir, string iconPath)
        {
            // This is late-bound COM through dynamic. A missing ProgID or a COM error throws, and
            // EnsureDesktopShortcut catches it.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic sc = shell.CreateShortcut(shortcutPath);
            sc.TargetPath       = targetPath;
            sc.WorkingDirectory = workDir;
            sc.Description      = "КТО: Z-отчеты и выручка";
            // If the icon file is absent, IconLocation is not set at all.
            if (File.Exists(iconPath))
            {
                sc.IconLocation = iconPath;
            }
            sc.Save();
        }

        // ---- Single instance: вторая копия → активировать первую ----

        /// <summary>
        /// Запускает фоновый поток, который ждёт сигнала второго экземпляра,
        /// потом берёт Dispatcher и поднимает MainWindow. Именованные
        /// события синхронизируются между процессами, поэтому первый узнает о втором.
        /// </summary>
        private void StartShowRequestListener()
        {
            try
            {
                // AutoReset makes each Set release one wait. Several requests that arrive before
                // the thread wakes merge into a single show.
                _showEvent = new System.Threading.EventWaitHandle(
                    false,
                    System.Threading.EventResetMode.AutoReset,
                    ShowEventName);

                var ev = _showEvent;
                var t = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // WaitOne without a timeout returns only true. The loop ends only by an
                        // exception or by process exit, and IsBackground keeps this thread from
                        // holding the process open.
                        while (ev.WaitOne())
                        {
                            // BeginInvoke queues the call without waiting, so the listener is
                            // never blocked by a busy UI thread.
                            Dispatcher.BeginInvoke(() =>
                                (MainWindow as MainWindow)?.ShowFromExternalRequest());
                        }
                    }
                    catch { }
                })
                {
                    IsBackground = true,
                    Name = "ShowRequestListener"
                };
                t.Start();
            }
            catch (Exception ex)
            {
                _logger.WriteLine("ShowRequestListener EX: " + ex.Message);
            }
        }

        private static void ActivateExistingInstance()
        {
            try
            {
                // Общий сигнал: первый экземпляр ждёт его в фоновом потоке и поднимает окно.
                if (System.Threading.EventWaitHandle.TryOpenExisting(ShowEventName, out var ev))
                {
                    using (ev) { ev.Set(); }
                    return;
                }

                // Листенер ещё не успел поднять событие (первый только стартует) —
                // откат на прежний способ: ищем процесс по имени и поднимаем его окно напрямую.
                Process current = Process.GetCurrentProcess();
                // Only another process with the same name and a non-zero main window handle is
                // raised. If none is found, nothing happens.
                var existing = Process.GetProcessesByName(current.ProcessName)
                    .FirstOrDefault(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero);
                if (existing != null)
                {
                    IntPtr hWnd = existing.MainWindowHandle;
                    // SW_RESTORE is applied only to a minimized window. On a maximized one it
                    // would shrink the window to normal size.
                    if (IsIconic(hWnd)) ShowWindow(hWnd, SW_RESTORE);
                    SetForegroundWindow(hWnd);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ActivateExistingInstance EX: " + ex.Message);
            }
        }

        // ---- Самообновление: проверка при старте ----

        /// <summary>
        /// Будит цикл обновлений немедленно (TryConnect удачен) — «висящее»
        /// обновление подхватывается сразу, как только касса на связи, без
        /// ожидания интервала и без привязки к циклу опроса окна.
        /// </summary>
        public static void RequestUpdateCheck()
        {
            // The semaphore holds at most one count. Extra requests made before the loop wakes
            // throw SemaphoreFullException and merge into one check.
            try { s_updateWake.Release(); }
            catch (System.Threading.SemaphoreFullException) { /* уже разбужен */ }
        }

        private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(3);
        /// <summary>
        /// It starts at 0 with a maximum of 1, so the wait sleeps until a timeout or a single
        /// Release.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim s_updateWake = new(0, 1);

        /// <summary>Цикл в фоне: проверка сразу и затем каждые 3 ч либо раньше по RequestUpdateCheck.</summary>
        private async Task UpdateLoopAsync()
        {
            while (true)
            {
                // The first check runs right away, and later ones follow after each wait.
                if (await TryInstallUpdateSilentlyAsync().ConfigureAwait(false))
                    return; // установка запущена — процесс завершается; новый загрузит обновлённую версию
                // Ждём интервал, но просыпаемся раньше, когда касса пришла на связь
                // (RequestUpdateCheck при TryConnect удачен) — обновление «висит».
                try { await s_updateWake.WaitAsync(UpdateCheckInterval).ConfigureAwait(false); }
                catch { await Task.Delay(UpdateCheckInterval).ConfigureAwait(false); }
            }
        }

        /// <summary>
        /// Тихая авто-установка. true — обновление установлено,
        /// процесс должен быть завершён.
        /// </summary>
        private async Task<bool> TryInstallUpdateSilentlyAsync()
        {
            try
            {
                var updateService = new AppUpdateService();
                var info = await updateService.CheckForUpdateAsync(msg => _logger.WriteLine("Обновление: " + msg)).ConfigureAwait(false);
                if (info == null)
                    return false; // нет обновления

                // Пока соединение с ККТ открыто — установку не запускаем:
                // ждём, проверяя каждые 30 с.
                while (true)
                {
                    // While a reason is given, the inner loop polls every 30 s with no upper
                    // limit. The install can wait for as long as a connection stays open.
                    string? waitReason = KktConnectionGate.RestartBlockedReason;
                    if (waitReason != null)
                    {
                        _logger.WriteLine("Тихое обновление ждёт: " + waitReason + ".");
                        while (!KktConnectionGate.CanRestartApp)
                            await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    }

                    // CanRestartApp перепроверяется прямо перед запуском установщика.
                    var result = await updateService.DownloadAndApplyAsync(info,
                        null,
                        null,
                        null,
                        () => KktConnectionGate.CanRestartApp).ConfigureAwait(false);

                    if (result == UpdateApplyResult.Applied)
                    {
                        // Установщик уже запущен — гасим процесс, под живым экземпляром файлы не заменить —
                        // через UI-поток: чистый выход, затем установщик ставит новую версию.
                        Dispatcher.Invoke(() =>
                        {
                            if (_ownsMutex)
                            {
                                _singleInstanceMutex?.ReleaseMutex();
                                _ownsMutex = false;
                            }
                            _singleInstanceMutex?.Dispose();
                            Shutdown(0);
                        });
                        return true;
                    }

                    // Any result other than Applied or Postponed ends this attempt. The outer loop
                    // retries after the interval or on a wake.
                    if (result != UpdateApplyResult.Postponed)
                    {
                        _logger.WriteLine($"Обновление: не установлено ({result}) — повторю при следующей проверке.");
                        return false;
                    }

                    _logger.WriteLine("Тихое обновление отложено: " + (KktConnectionGate.RestartBlockedReason ?? "подключена ККМ") + ". Ждём окончания.");
                    // Postponed goes back to the top, where the connection gate is checked again
                    // before the next download attempt.
                    await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // An exception returns false, so a failed check is retried on the next cycle.
                _logger.WriteLine("Обновление: ошибка проверки/установки: " + ex.Message);
            }
            return false;
        }

        // ---- Глобальные обработчики исключений ----

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            _logger.WriteLine("UI EX: " + e.Exception);
            // Marking the exception handled keeps the application running after a UI-thread
            // exception.
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot stop termination, so it only logs.
            _logger.WriteLine("DOMAIN EX: " + e.ExceptionObject);
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            _logger.WriteLine("TASK EX: " + e.Exception);
            // SetObserved stops the unobserved exception from being escalated.
            e.SetObserved();
        }

        private static string ShortMessage(Exception ex)
        {
            // A null exception gives a fixed default text.
            string message = ex?.Message ?? "Неизвестная ошибка.";
            message = message.Replace("\r", " ").Replace("\n", " ").Trim();
            // The message is capped at 260 characters for the dialog. A 300-character message
            // becomes its first 260 characters plus "...", 263 in all.
            if (message.Length > 260) message = message.Substring(0, 260) + "...";
            return message;
        }
    }
}
