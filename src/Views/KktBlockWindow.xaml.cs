/*
 * Shows the cash register's connection state, block status and block reasons in one window, and
 * keeps it in step with a MainViewModel. The constructor fills the window once and then subscribes
 * to the view model's PropertyChanged. Changes to the reasons text, the blocked flag or the
 * connection flag queue Reload again. Reload picks one of four status banners, lists the reasons
 * with blocking ones styled red and others amber, and shows the diagnostics. The Refresh button
 * asks the view model to re-read the device and reloads afterwards, and Copy puts the view model's
 * report text on the clipboard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using EvvoDex.ViewModels;
using EvvoDex.Utils;

namespace EvvoDex.Views
{
    /// <summary>
    /// Статус ККМ и причины блокировки — отдельным окном.
    /// </summary>
    public partial class KktBlockWindow : Window
    {
        private readonly MainViewModel _vm;

        public KktBlockWindow(MainViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            Reload();
            _vm.PropertyChanged += OnVmChanged;
            // Detaches the handler when the window closes; without this the view model's event
            // would keep a reference to the closed window and keep calling Reload on it.
            Closed += (_, _) => _vm.PropertyChanged -= OnVmChanged;
        }

        private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // BeginInvoke queues Reload on the window's dispatcher, so it runs on the UI thread
            // even if the property change is raised from another thread.
            if (e.PropertyName == nameof(MainViewModel.KkmBlockReasonsText)
                || e.PropertyName == nameof(MainViewModel.IsKkmBlocked)
                || e.PropertyName == nameof(MainViewModel.IsConnected))
                Dispatcher.BeginInvoke(Reload);
        }

        private void Reload()
        {
            var reasons = _vm.GetBlockReasons();
            bool connected = _vm.IsConnected;
            // Blocked is forced false while disconnected, so a leftover IsKkmBlocked value never
            // shows the red banner for an unplugged device.
            bool blocked = connected && _vm.IsKkmBlocked;
            // The check time is shown as hours, minutes and seconds only, e.g. 14:05:09, and a
            // null read time gives the unknown-time text.
            var at = _vm.BlockStatusReadAt is DateTime d ? $"Проверено {d:HH:mm:ss}." : "Время проверки неизвестно.";

            if (!connected)
            {
                SetStatus("ККМ не подключена", "Подключитесь к ККМ, чтобы узнать её состояние.",
                          MaterialDesignThemes.Wpf.PackIconKind.PowerPlugOffOutline, "#90A4AE", "#F5F7FA", "#CFD8DC");
            }
            else if (blocked)
            {
                // Only reasons with Blocking severity are counted, so warnings in the same list do
                // not raise the number shown in the banner.
                int blockingCount = reasons.Count(r => r.Severity == BlockSeverity.Blocking);
                SetStatus("ККМ ЗАБЛОКИРОВАНА — чеки не пробиваются",
                          $"Найдено причин: {blockingCount}. {at}",
                          MaterialDesignThemes.Wpf.PackIconKind.AlertCircleOutline, "#C62828", "#FFEBEE", "#EF9A9A");
            }
            else if (reasons.Count > 0)
            {
                // Reached when connected and not blocked but some reasons exist, so these are
                // shown as warnings.
                SetStatus("ККМ работает, но есть предупреждения",
                          "Если их не устранить, ККМ может заблокироваться. " + at,
                          MaterialDesignThemes.Wpf.PackIconKind.AlertOutline, "#E65100", "#FFF8E1", "#FFE082");
            }
            else
            {
                SetStatus("ККМ работает", "Причин блокировки не найдено. " + at,
                          MaterialDesignThemes.Wpf.PackIconKind.CheckCircleOutline, "#2E7D32", "#E8F5E9", "#A5D6A7");
            }

            // Sorting uses the numeric value of the severity enum; each reason is wrapped in a
            // ReasonRow that carries its own icon and brushes for the list template.
            ReasonsList.ItemsSource = reasons.OrderBy(r => r.Severity).Select(r => new ReasonRow(r)).ToList();
            // The empty-list note appears only when connected; a disconnected device shows an
            // empty list without it.
            NoReasonsText.Visibility = (connected && reasons.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            DiagList.ItemsSource = _vm.GetBlockDiagnostics();
        }

        private void SetStatus(string title, string sub,
                               MaterialDesignThemes.Wpf.PackIconKind icon,
                               string fg, string bg, string border)
        {
            StatusTitle.Text = title;
            StatusSub.Text = sub;
            StatusIcon.Kind = icon;
            // The icon and the title share one brush instance.
            StatusIcon.Foreground = StatusTitle.Foreground = Brush(fg);
            StatusBorder.Background = Brush(bg);
            StatusBorder.BorderBrush = Brush(border);
        }

        /// <summary>
        /// The button is disabled so refreshes cannot overlap; the finally block restores it and
        /// reloads even when the refresh throws, and the exception still propagates afterwards.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            BtnRefresh.IsEnabled = false;
            RefreshText.Text = "Читаю ККМ...";
            try
            {
                await _vm.RefreshBlockStatusAsync();
            }
            finally
            {
                RefreshText.Text = "Проверить ККМ";
                BtnRefresh.IsEnabled = true;
                Reload();
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_vm.BuildBlockReportText());
                // The refresh button's label doubles as the copy confirmation and is reset by the
                // next refresh; clipboard errors are only logged.
                RefreshText.Text = "Скопировано ✓";
            }
            catch (Exception ex)
            {
                _vm.Log($"KktBlockWindow copy EX: {ex.Message}");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Parses "#RRGGBB" strings into a new brush on every call.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
            => new((Color)ColorConverter.ConvertFromString(hex)!);

        /// <summary>
        /// Row model for the reasons list: Blocking severity gets the red palette and any other
        /// severity the amber one.
        /// </summary>
        private sealed class ReasonRow
        {
            public ReasonRow(BlockReason r)
            {
                Text = r.Text;
                Action = r.Action ?? "";
                bool b = r.Severity == BlockSeverity.Blocking;
                IconKind = b ? MaterialDesignThemes.Wpf.PackIconKind.AlertCircleOutline : MaterialDesignThemes.Wpf.PackIconKind.AlertOutline;
                Foreground = KktBlockWindow.Brush(b ? "#C62828" : "#E65100");
                Background = KktBlockWindow.Brush(b ? "#FFF5F5" : "#FFFBEF");
                BorderBrush = KktBlockWindow.Brush(b ? "#EF9A9A" : "#FFE082");
            }
            public string Text { get; }
            public string Action { get; }
            /// <summary>
            /// False for both null and empty actions, because the constructor turns a null action
            /// into an empty string.
            /// </summary>
            public bool HasAction => Action.Length > 0;
            public MaterialDesignThemes.Wpf.PackIconKind IconKind { get; }
            public System.Windows.Media.Brush Foreground { get; }
            public System.Windows.Media.Brush Background { get; }
            public System.Windows.Media.Brush BorderBrush { get; }
        }
    }
}
