using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using EvvoDex.ViewModels;
using EvvoDex.Views;
using Forms = System.Windows.Forms;

namespace EvvoDex
{
    /// <summary>
    /// Главное окно: создаёт MainViewModel вместе с собой (мониторинг ККМ работает и из трея),
    /// держит значок в трее и запускает то, что кроме окна никто не запускает:
    /// автоподключение при старте и тихое обновление данных ККТ раз в 30 секунд.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly Forms.NotifyIcon _tray;
        private readonly DispatcherTimer _autoRefreshTimer;
        private readonly DispatcherTimer _hiddenDisconnectTimer;
        private bool _realExit;

        public MainWindow()
        {
            InitializeComponent();
            Width = AdaptiveLayoutHelper.GetMainWindowWidth();
            MaxHeight = AdaptiveLayoutHelper.GetMainWindowMaxHeight();

            _vm = new MainViewModel();
            DataContext = _vm;
            _vm.OpenCorrectionRequested = OpenCorrectionWindow;
            _vm.NotifyRequested += OnNotifyRequested;
            _vm.LiveLogAppended += OnLiveLogAppended;

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Открыть", null, (_, _) => ShowFromExternalRequest());
            menu.Items.Add("Выход", null, (_, _) => ExitApplication());
            _tray = new Forms.NotifyIcon
            {
                Text = AppIdentity.DisplayName,
                Icon = System.Drawing.SystemIcons.Application,
                ContextMenuStrip = menu,
                Visible = true,
            };
            _tray.DoubleClick += (_, _) => ShowFromExternalRequest();

            // Пока окно спрятано в трей, порт отдаём кассовой программе; занятая ККМ отпустит его позже.
            _hiddenDisconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _hiddenDisconnectTimer.Tick += (_, _) =>
            {
                if (IsVisible || _vm.TryDisconnectForHiddenWindow())
                    _hiddenDisconnectTimer.Stop();
            };

            _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _autoRefreshTimer.Tick += async (_, _) => await _vm.AutoRefreshKktInfoSilentlyAsync();
            _autoRefreshTimer.Start();

            StateChanged += OnStateChanged;
            Closing += OnClosing;
            Closed += OnClosed;

            if (_vm.AutoConnectOnStartup && _vm.ConnectCommand.CanExecute(null))
                _vm.ConnectCommand.Execute(null);
            _ = LoadRudeskIdAsync();
        }

        /// <summary>Старт с --tray (автозапуск): окно не показываем, остаётся только значок в трее.</summary>
        public void StartHiddenInTray() => _tray.Visible = true;

        /// <summary>Второй экземпляр или меню трея просит показать окно.</summary>
        public void ShowFromExternalRequest()
        {
            _hiddenDisconnectTimer.Stop();
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        private void HideToTray()
        {
            Hide();
            if (!_vm.TryDisconnectForHiddenWindow())
                _hiddenDisconnectTimer.Start();
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && _vm.MinimizeToTray)
                HideToTray();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_realExit || !_vm.MinimizeToTray)
                return;
            e.Cancel = true;
            HideToTray();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            _autoRefreshTimer.Stop();
            _hiddenDisconnectTimer.Stop();
            _vm.NotifyRequested -= OnNotifyRequested;
            _vm.LiveLogAppended -= OnLiveLogAppended;
            _tray.Visible = false;
            _tray.Dispose();
            _vm.Dispose();
            Application.Current?.Shutdown();
        }

        private void ExitApplication()
        {
            _realExit = true;
            Close();
        }

        private void OnNotifyRequested(MainViewModel.TrayMessage message)
        {
            // Событие приходит и не из UI-потока.
            Dispatcher.BeginInvoke(() =>
            {
                if (!_vm.TrayNotifications || !_tray.Visible)
                    return;
                var icon = message.Level switch
                {
                    StatusLevel.Critical => Forms.ToolTipIcon.Error,
                    StatusLevel.Warning => Forms.ToolTipIcon.Warning,
                    _ => Forms.ToolTipIcon.Info,
                };
                _tray.ShowBalloonTip(5000, message.Title, message.Text, icon);
            });
        }

        // Событие приходит из UI-потока (AddLiveLog сам переносит запись туда).
        private void OnLiveLogAppended(LogEvent entry) => LiveLogList.ScrollIntoView(entry);

        // Прокрутка журнала к новой записи не должна прокручивать всё окно.
        private void LiveLogList_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) => e.Handled = true;

        private void OpenCorrectionWindow()
        {
            _vm.SetCorrectionWindowOpen(true);
            try
            {
                new CorrectionWindow(_vm) { Owner = IsVisible ? this : null }.ShowDialog();
            }
            finally
            {
                _vm.SetCorrectionWindowOpen(false);
            }
        }

        private async Task LoadRudeskIdAsync()
        {
            var id = await Task.Run(() =>
            {
                try
                {
                    var rudesk = new RudeskConfigManager();
                    var found = rudesk.GetMyId();
                    if (string.IsNullOrWhiteSpace(found) && rudesk.NeedsFallback)
                        found = rudesk.GetMyIdViaProcess();
                    return found;
                }
                catch
                {
                    return null;
                }
            });
            if (!string.IsNullOrWhiteSpace(id))
                _vm.RudeskId = RudeskConfigManager.FormatId(id);
        }

        private void Notice_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            var url = e.Uri?.OriginalString;
            if (string.IsNullOrWhiteSpace(url))
                return;
            if (url == KktBlockReasons.WindowLink)
            {
                ShowChild(new KktBlockWindow(_vm));
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Браузер не открылся — ссылка остаётся в уведомлении.
            }
        }

        private void ShowChild(Window window)
        {
            window.Owner = this;
            window.ShowDialog();
        }

        private void BlockReasons_Click(object sender, RoutedEventArgs e) => ShowChild(new KktBlockWindow(_vm));

        private void FnExport_Click(object sender, RoutedEventArgs e) => ShowChild(new FnExportWindow(_vm));

        private void About_Click(object sender, RoutedEventArgs e) => ShowChild(new AboutWindow(_vm));
    }
}
