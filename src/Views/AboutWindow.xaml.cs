/*
 * Shows the application version and runs the self-update flow. On load it checks for an update,
 * and ShowPanel then switches between the checking, update, no-update, error and download panels.
 * The update button is enabled only when an update was found, no download is running, the optional
 * view model reports no KKT connection and KktConnectionGate gives no restart-blocked reason; view
 * model changes re-evaluate this on the dispatcher. UpdateButton_Click asks for confirmation,
 * downloads and applies the update through AppUpdateService, mirrors progress into the window and
 * the view model, and shuts the application down on Applied. The cancellation source is shared
 * with CancelDownload_Click and cleared when the download ends.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using EvvoDex.Services;

namespace EvvoDex.Views
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Created by the field initializer, so each AboutWindow checks and downloads through its
        /// own service instance.
        /// </summary>
        private readonly AppUpdateService _updateService = new();
        /// <summary>
        /// Optional: when null, the KKT state counts as disconnected for the button, and progress
        /// is shown only in this window.
        /// </summary>
        private readonly EvvoDex.ViewModels.MainViewModel? _vm;
        /// <summary>
        /// Result of the last check. Null means no update or a failed check, and the update button
        /// then stays disabled.
        /// </summary>
        private UpdateInfo? _foundUpdate;
        /// <summary>
        /// True while UpdateButton_Click is downloading, so ApplyKktConnectionState cannot
        /// re-enable the button mid-download.
        /// </summary>
        private bool _updateDownloading;
        /// <summary>
        /// Non-null only while a download runs. CancelDownload_Click reads it, and the finally
        /// block of UpdateButton_Click clears and disposes it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _downloadCts;

        public AboutWindow(EvvoDex.ViewModels.MainViewModel? vm = null)
        {
            InitializeComponent();
            _vm = vm;
            VersionText.Text = "v" + AppVersion.Current;

            // Cразу проверяем наличие обновлений при открытии окна
            Loaded += async (_, _) => await CheckForUpdatesAsync();

            // Обновляем кнопку и подсказку в реальном времени — пользователь может
            // подключиться к ККМ, пока окно открыто
            if (_vm != null)
            {
                // The subscription lets the button react if the user connects to or disconnects
                // from the KKT while this window is open.
                _vm.PropertyChanged += Vm_PropertyChanged;
                // Unsubscribing on Closed stops the view model's event from keeping this closed
                // window alive.
                Closed += (_, _) => _vm.PropertyChanged -= Vm_PropertyChanged;
            }
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed, so it also triggers a refresh.
            // BeginInvoke runs the refresh on the window's dispatcher thread, whatever thread
            // raised the event.
            if (e.PropertyName == nameof(EvvoDex.ViewModels.MainViewModel.IsConnected) || e.PropertyName == null)
                Dispatcher.BeginInvoke(new Action(ApplyKktConnectionState));
        }

        /// <summary>Синхронизирует состояние кнопки с состоянием ККМ и блокировок перезапуска</summary>
        private void ApplyKktConnectionState()
        {
            var kktConnected = _vm?.IsConnected ?? false;
            var blocked = KktConnectionGate.RestartBlockedReason;

            // Example: an update was found, there is no connection, no blocked reason and no
            // download, so the button is enabled; any single one of these four failing disables
            // it.
            var canUpdate = !kktConnected && blocked == null && _foundUpdate != null && !_updateDownloading;
            BtnUpdate.IsEnabled = canUpdate;

            // When there is no connection and blocked is null, this text has an empty reason, but
            // the hint is collapsed below in exactly that case.
            if (kktConnected)
                UpdateWaitHint.Text = "ККМ подключена — обновление подождёт. Отключитесь от ККМ, чтобы установить.";
            else
                UpdateWaitHint.Text = $"Обновление подождёт: {blocked}. Установить можно будет после окончания.";

            UpdateWaitHint.Visibility = (kktConnected || blocked != null)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private string BuildPostponedMessage(string action)
        {
            // Also reads KktConnectionGate.IsConnected, so the connection text appears even
            // without a view model.
            var kktConnected = (_vm?.IsConnected ?? false) || KktConnectionGate.IsConnected;
            if (kktConnected)
                return $"ККМ подключена — {action}.\n\nОтключитесь от ККМ и повторите обновление.";

            // The fallback text covers a refused restart that has no recorded reason.
            var reason = KktConnectionGate.RestartBlockedReason ?? "программа занята";
            return $"Сейчас {reason} — {action}.\n\nДождитесь окончания и повторите обновление.";
        }

        private async System.Threading.Tasks.Task CheckForUpdatesAsync()
        {
            ShowPanel(CheckingPanel);

            try
            {
                var check = await _updateService.CheckForUpdateDetailedAsync();
                _foundUpdate = check.Info;
                // Only a Failed or Rejected check without info shows the error panel. Any other
                // status without info falls through to the no-update panel.
                if (_foundUpdate == null && (check.Status == UpdateCheckStatus.Failed
                    || check.Status == UpdateCheckStatus.Rejected))
                {
                    // A rejection message is shown as it is; other failures get the
                    // could-not-check prefix.
                    ErrorText.Text = check.IsRejected
                        ? check.Message
                        : "Не удалось проверить: " + check.Message;
                    ShowPanel(ErrorPanel);
                    return;
                }
                if (_foundUpdate != null)
                {
                    var newVer = _foundUpdate.NewVersion.ToString(3);
                    var currentVer = AppVersion.Current;

                    UpdateInfoText.Text = "Доступна новая версия!";
                    UpdateVersionDetail.Text = $"v{currentVer}  →  v{newVer}";
                    UpdateChangelog.Text = !string.IsNullOrWhiteSpace(_foundUpdate.Changelog) ? _foundUpdate.Changelog : "";
                    BtnUpdateText.Text = $"Обновить до v{newVer}";

                    // Must run after _foundUpdate is set, otherwise the button cannot become
                    // enabled.
                    ApplyKktConnectionState();
                    ShowPanel(UpdatePanel);
                }
                else
                {
                    ShowPanel(NoUpdatePanel);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service end in the same error panel as a reported failure.
                ErrorText.Text = $"Не удалось проверить: {ex.Message}";
                ShowPanel(ErrorPanel);
            }
        }

        private void CancelDownload_Click(object sender, RoutedEventArgs e)
        {
            var cts = _downloadCts;
            // No source, or one that is already cancelled, means there is nothing left to cancel.
            if (cts == null || cts.IsCancellationRequested) return;
            // ObjectDisposedException means the download already finished and disposed the source,
            // so the controls are left untouched.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { return; }
            BtnCancelDownload.IsEnabled = false;
            DownloadStatusText.Text = "Отмена скачивания...";
            if (_vm != null) _vm.DownloadStatusText = "Отмена скачивания...";
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_foundUpdate == null) return;

            // Checks again at click time. A refused restart from KktConnectionGate is treated like
            // a KKT connection, so the update is postponed before any download starts.
            var kktConnected = (_vm?.IsConnected ?? false) || !EvvoDex.Services.KktConnectionGate.CanRestartApp;
            if (kktConnected)
            {
                ApplyKktConnectionState();
                MessageBox.Show(BuildPostponedMessage("обновление подождёт"),
                    "Обновление отложено", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var newVer = _foundUpdate.NewVersion.ToString(3);
            var currentVer = AppVersion.Current;

            var msg = $"Установить обновление v{newVer}?\n\n" +
                      $"Текущая версия: v{currentVer}\n" +
                      $"Новая версия: v{newVer}" +
                      (!string.IsNullOrWhiteSpace(_foundUpdate.Changelog) ? $"\n\nЧто нового:\n{_foundUpdate.Changelog}" : "");

            var confirm = MessageBox.Show(msg, "Подтверждение обновления",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            // From here the button stays disabled. The bar stays indeterminate until the first
            // percentage arrives.
            _updateDownloading = true;
            BtnUpdate.IsEnabled = false;
            ShowPanel(DownloadPanel);
            DownloadProgress.Value = 0;
            DownloadProgress.IsIndeterminate = true;
            DownloadStatusText.Text = $"Скачивание v{newVer}...";

            if (_vm != null)
            {
                _vm.IsDownloading = true;
                _vm.DownloadPercent = 0;
                _vm.DownloadStatusText = $"Скачивание v{newVer}...";
            }

            // lastLog keeps only the newest log line for the failure text. lastPct and mbDetail
            // are combined into one status line by UpdateDownloadVmText.
            string lastLog = "";
            int lastPct = 0;
            string mbDetail = "";

            // Example: lastPct 42 and mbDetail "10 / 24 MB" give "Скачивание v2.4.1: 42% (10 / 24
            // MB)..."; a zero percent or an empty detail drops that part.
            void UpdateDownloadVmText()
            {
                var text = $"Скачивание v{newVer}";
                if (lastPct > 0) text += $": {lastPct}%";
                if (mbDetail.Length > 0) text += $" ({mbDetail})";
                DownloadStatusText.Text = text + "...";
                if (_vm != null) _vm.DownloadStatusText = text + "...";
            }

            // Dispatcher.Invoke runs the update on the UI thread and waits for it to finish, so
            // the service can report progress from any thread.
            Action<int> progress = pct => Dispatcher.Invoke(() =>
            {
                lastPct = pct;
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = pct;
                if (_vm != null) _vm.DownloadPercent = pct;
                UpdateDownloadVmText();
            });
            Action<string> detailProgress = detail => Dispatcher.Invoke(() =>
            {
                mbDetail = detail;
                UpdateDownloadVmText();
            });

            var cts = new System.Threading.CancellationTokenSource();
            _downloadCts = cts;
            BtnCancelDownload.IsEnabled = true;
            try
            {
                // The gate is passed as a callback, not as a value, so it is read whenever the
                // service calls it rather than only at click time.
                var applyResult = await _updateService.DownloadAndApplyAsync(
                    _foundUpdate,
                    logHandler: msg => lastLog = msg,
                    progressHandler: progress,
                    detailProgressHandler: detailProgress,
                    canApplyUpdateHandler: () => EvvoDex.Services.KktConnectionGate.CanRestartApp,
                    cancellationToken: cts.Token);

                switch (applyResult)
                {
                    case UpdateApplyResult.Applied:
                        DownloadProgress.IsIndeterminate = false;
                        DownloadProgress.Value = 100;
                        DownloadStatusText.Text = $"v{newVer} установлена. Перезапуск...";
                        if (_vm != null) _vm.DownloadStatusText = $"v{newVer} установлена. Перезапуск...";
                        // Shutdown follows the restart message. The finally block below still runs
                        // after this call returns.
                        Application.Current.Shutdown();
                        break;

                    case UpdateApplyResult.Canceled:
                        ResetDownloadUi();
                        break;

                    case UpdateApplyResult.Postponed:
                        ResetDownloadUi();
                        MessageBox.Show(BuildPostponedMessage("установка отложена"),
                            "Обновление отложено", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;

                    default:
                        // Any other result shows the service's last log line together with the
                        // failure.
                        ErrorText.Text = $"Не удалось установить v{newVer}.\n{lastLog}";
                        ShowPanel(ErrorPanel);
                        BtnUpdate.IsEnabled = true;
                        if (_vm != null) _vm.IsDownloading = false;
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // A thrown cancellation resets the UI the same way as a returned Canceled result.
                ResetDownloadUi();
            }
            catch (Exception ex)
            {
                ErrorText.Text = $"Ошибка при установке v{newVer}: {ex.Message}";
                ShowPanel(ErrorPanel);
                BtnUpdate.IsEnabled = true;
                if (_vm != null) _vm.IsDownloading = false;
            }
            finally
            {
                // Runs on every path, so the cancel handler finds no source once the download has
                // ended.
                _updateDownloading = false;
                _downloadCts = null;
                try { cts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Returns to the update panel with the found update still offered. ApplyKktConnectionState
        /// runs after _updateDownloading is cleared, so the button can be re-enabled.
        /// </summary>
        private void ResetDownloadUi()
        {
            if (_vm != null)
            {
                _vm.IsDownloading = false;
                _vm.DownloadPercent = 0;
                _vm.DownloadStatusText = "";
            }
            _updateDownloading = false;
            ApplyKktConnectionState();
            ShowPanel(UpdatePanel);
        }

        private async void RetryCheck_Click(object sender, RoutedEventArgs e)
        {
            await CheckForUpdatesAsync();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the URI with its default handler. Handled stops
            // the hyperlink from navigating inside the window.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void ShowLicense_Click(object sender, RoutedEventArgs e)
        {
            var licWindow = new LicenseWindow { Owner = this };
            licWindow.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Collapses all five panels and then shows only the passed one, so exactly one is visible
        /// after each call when it is one of them.
        /// </summary>
        private void ShowPanel(FrameworkElement visible)
        {
            CheckingPanel.Visibility = Visibility.Collapsed;
            UpdatePanel.Visibility = Visibility.Collapsed;
            DownloadPanel.Visibility = Visibility.Collapsed;
            NoUpdatePanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            visible.Visibility = Visibility.Visible;
        }
    }
}
