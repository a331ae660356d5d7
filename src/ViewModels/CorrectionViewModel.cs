/*
 * Loads correction receipts from an Excel file, checks them, and sends them to the connected cash
 * register through MainViewModel. An import uses the sheet that matches the connected register
 * number. It drops the whole file if that number is missing or differs from the file's number.
 * Otherwise it fills Docs, validates each document and rebuilds the issue lists. Validation
 * issues, global issues and the FFD guard together decide CanSendNow. A send checks the FFD gate,
 * then prepares the shift, then prints each queued document in turn. Each attempt is archived and
 * the results are written back to the same sheet before the shift is finished. The remembered file
 * path, sheet name and register number link reimport and write-back to the last successful import,
 * and Dispose must run to detach from MainViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using EvvoDex.Views;
using MessageBox = EvvoDex.Views.MessageBox;
using MessageBoxButton = EvvoDex.Views.MessageBoxButton;
using MessageBoxImage = EvvoDex.Views.MessageBoxImage;

namespace EvvoDex.ViewModels
{
    public sealed class CorrectionViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Source of connection state, FFD data, the register number, printing, shift operations
        /// and logging, so every workflow here goes through it.
        /// </summary>
        private readonly MainViewModel _main;
        private readonly CorrectionExcelImportService _importService = new CorrectionExcelImportService();
        private readonly CorrectionExcelTemplateService _templateService = new CorrectionExcelTemplateService();
        /// <summary>
        /// Monthly send journal kept under the application data folder; every print attempt is
        /// appended here, and the current month is shown in SendLog.
        /// </summary>
        private readonly CorrectionSendArchiveService _archiveService = new CorrectionSendArchiveService(AppIdentity.DataFolder);

        private bool _isBusy;
        private string _busyText = "";
        private string _statusText = "Загрузите Excel-файл для отправки чеков коррекции.";
        private CorrectionImportDoc _selectedDoc;
        /// <summary>
        /// Sheet chosen by the last import; results are written back to this sheet, so it must
        /// change together with _lastImportedFilePath.
        /// </summary>
        private string _lastMatchedSheetName = "";
        /// <summary>
        /// Raw register number the current file was read for; TryReimportOnKktChange compares it
        /// after normalization, and it is emptied whenever an import is rejected or the list is
        /// cleared.
        /// </summary>
        private string _lastImportedForRnm = "";

        /// <summary>
        /// Prefix that marks issues added by ApplyFfdGuardIssues, so each rebuild can strip and
        /// re-add them without touching validation issues.
        /// </summary>
        private const string FfdIssueMarker = "[ФФД] ";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by BackCommand only; the view that listens decides how to close.
        /// </summary>
        public event Action CloseRequested;

        /// <summary>Список документов коррекции из Excel.</summary>
        public ObservableCollection<CorrectionImportDoc> Docs { get; } = new ObservableCollection<CorrectionImportDoc>();

        /// <summary>Архив текущего месяца.</summary>
        public ObservableCollection<CorrectionSendLogEntry> SendLog { get; } = new ObservableCollection<CorrectionSendLogEntry>();

        /// <summary>Глобальные ошибки документа/файла (РНМ, кассир и т.д.).</summary>
        public ObservableCollection<string> GlobalIssues { get; } = new ObservableCollection<string>();

        /// <summary>Общий список ошибок для нижней панели.</summary>
        public ObservableCollection<string> AllIssues { get; } = new ObservableCollection<string>();

        /// <summary>Кассир из ячейки C1 текущего листа (РНМ ККМ). Автоматически, без ручного ввода.</summary>
        public string CashierName
        {
            get => _cashierName;
            private set
            {
                if (_cashierName == value) return;
                _cashierName = value ?? "";
                OnPropertyChanged(nameof(CashierName));
                // HasCashier is computed from the same field, so its change is raised together
                // with the name.
                OnPropertyChanged(nameof(HasCashier));
            }
        }
        private string _cashierName = "";

        /// <summary>ИНН кассира из ячейки D1 текущего листа. Автоматически, без ручного ввода.</summary>
        public string CashierInn
        {
            get => _cashierInn;
            private set
            {
                if (_cashierInn == value) return;
                _cashierInn = value ?? "";
                OnPropertyChanged(nameof(CashierInn));
                OnPropertyChanged(nameof(HasCashierInn));
            }
        }
        private string _cashierInn = "";

        /// <summary>
        /// A name made only of spaces counts as missing.
        /// </summary>
        public bool HasCashier => !string.IsNullOrWhiteSpace(_cashierName);
        public bool HasCashierInn => !string.IsNullOrWhiteSpace(_cashierInn);

        /// <summary>
        /// Exposes the main view model so the view can bind to its register data.
        /// </summary>
        public MainViewModel KktInfo => _main;

        public RelayCommand ImportExcelCommand { get; }
        public RelayCommand OpenInExcelCommand { get; }
        public RelayCommand DownloadTemplateCommand { get; }
        public RelayCommand ValidateAllCommand { get; }
        public RelayCommand SendValidCommand { get; }
        public RelayCommand RemoveAllCommand { get; }
        public RelayCommand WritePendingCommand { get; }
        public RelayCommand BackCommand { get; }

        public CorrectionImportDoc SelectedDoc
        {
            get => _selectedDoc;
            set
            {
                // Selecting the same document again does nothing; the three dependent properties
                // are all computed from SelectedDoc, so they are raised together.
                if (ReferenceEquals(_selectedDoc, value)) return;
                _selectedDoc = value;
                OnPropertyChanged(nameof(SelectedDoc));
                OnPropertyChanged(nameof(SelectedItems));
                OnPropertyChanged(nameof(SelectedTotal));
                OnPropertyChanged(nameof(SelectedDocCaption));
            }
        }

        /// <summary>Путь к последнему загруженному Excel-файлу (для «Открыть в Excel»).</summary>
        private string _lastImportedFilePath = "";

        /// <summary>Позиции выбранного документа.</summary>
        public ObservableCollection<CorrectionImportItem> SelectedItems => SelectedDoc?.Items;

        /// <summary>
        /// Shows 0 when no document is selected.
        /// </summary>
        public decimal SelectedTotal => SelectedDoc?.Amount ?? 0m;
        /// <summary>
        /// Rounds away from zero, so amounts summing to 10.005 show as 10.01 rather than the
        /// banker's 10.00.
        /// </summary>
        public decimal TotalLoadedAmount => Math.Round(Docs.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);
        public string SelectedDocCaption
        {
            get
            {
                if (SelectedDoc == null) return "Документ не выбран";
                // For Id 7 with 3 items on sheet "Лист1" the caption reads "Документ: 7 | Позиции:
                // 3 | Лист: Лист1"; a blank sheet name drops the last part.
                var sheetPart = string.IsNullOrWhiteSpace(SelectedDoc.SheetName) ? "" : " | Лист: " + SelectedDoc.SheetName;
                return $"Документ: {SelectedDoc.Id} | Позиции: {SelectedDoc.Items.Count}{sheetPart}";
            }
        }

        /// <summary>Кнопка «Отправить валидные» активна только при отсутствии ошибок и подключённой ККТ.</summary>
        public bool CanSendNow
        {
            get
            {
                // The checks run in this order: no connection, no documents or any global issue
                // disables sending at once.
                if (!_main.IsConnected) return false;
                if (Docs.Count == 0) return false;
                if (GlobalIssues.Count > 0) return false;
                // One invalid document, or one document with any issue, blocks the whole batch and
                // not only itself.
                if (Docs.Any(d => d.Status == CorrectionImportStatus.Invalid || d.Issues.Count > 0)) return false;
                // At least one document must be Valid or SendFailed; for example, two Valid and
                // one Sent gives true, but adding one Invalid document makes it false.
                return Docs.Any(d => d.Status == CorrectionImportStatus.Valid
                                  || d.Status == CorrectionImportStatus.SendFailed);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                // Every command's CanExecute reads _isBusy, so all command states are refreshed on
                // each change.
                RaiseCommandStates();
            }
        }

        public string BusyText
        {
            get => _busyText;
            private set
            {
                if (_busyText == value) return;
                _busyText = value;
                OnPropertyChanged(nameof(BusyText));
            }
        }

        public string StatusText
        {
            get => _statusText;
            private set
            {
                if (_statusText == value) return;
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// These counters are computed on every read and raise no events by themselves;
        /// RefreshCountersAndCommands announces them after Docs changes, and Imported or SendFailed
        /// documents count only in TotalDocs.
        /// </summary>
        public int TotalDocs => Docs.Count;
        public int ValidDocs => Docs.Count(x => x.Status == CorrectionImportStatus.Valid);
        public int InvalidDocs => Docs.Count(x => x.Status == CorrectionImportStatus.Invalid);
        public int SentDocs => Docs.Count(x => x.Status == CorrectionImportStatus.Sent);

        public CorrectionViewModel(MainViewModel main)
        {
            _main = main;
            // Subscribed here and removed only in Dispose.
            _main.PropertyChanged += MainOnPropertyChanged;

            // Each command except OpenInExcel is disabled while busy, and OpenInExcel is enabled
            // whenever a file path is remembered.
            ImportExcelCommand = new RelayCommand(() => ImportExcelAsync(), () => !_isBusy);
            DownloadTemplateCommand = new RelayCommand(() => DownloadTemplate(), () => !_isBusy);
            ValidateAllCommand = new RelayCommand(() => ValidateAll(), () => !_isBusy && Docs.Count > 0);
            SendValidCommand = new RelayCommand(() => SendValidAsync(), () => !_isBusy && CanSendNow);
            RemoveAllCommand = new RelayCommand(() => ClearAll(), () => !_isBusy && Docs.Count > 0);
            WritePendingCommand = new RelayCommand(() => WritePendingResults(), () => !_isBusy);
            BackCommand = new RelayCommand(() => CloseRequested?.Invoke(), () => !_isBusy);
            OpenInExcelCommand = new RelayCommand(() => OpenInExcel(), () => !string.IsNullOrEmpty(_lastImportedFilePath));

            // The journal is read once, for the month of DateTime.Now when the view model is
            // created.
            LoadCurrentMonthArchive();
        }

        public void Dispose() => _main.PropertyChanged -= MainOnPropertyChanged;

        private void MainOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The FFD guard depends on connection state, so the issues are rebuilt before the
            // counters and CanSendNow are announced.
            if (e.PropertyName == nameof(MainViewModel.IsConnected))
            {
                RebuildAllIssues();
                RefreshCountersAndCommands();
                OnPropertyChanged(nameof(CanSendNow));
            }
            // A new FFD number can add or remove the FFD issues on return receipts.
            if (e.PropertyName == nameof(MainViewModel.FfdNumber))
            {
                RebuildAllIssues();
                RefreshCountersAndCommands();
            }
            // A different register may need a different sheet of the same file.
            if (e.PropertyName == nameof(MainViewModel.KktRegNumber))
            {
                TryReimportOnKktChange();
            }
        }

        /// <summary>Если РНМ подключённой ККТ изменился — перечитываем последний загруженный файл,
        /// чтобы выбранный лист и ошибки соответствовали подключённой ККТ.</summary>
        private void TryReimportOnKktChange()
        {
            // Reimport needs all of these: not busy, a remembered file that still exists, a real
            // register number other than "-", and a live connection.
            if (_isBusy) return;
            if (string.IsNullOrEmpty(_lastImportedFilePath)) return;
            if (!File.Exists(_lastImportedFilePath)) return;
            var newRnm = (_main.KktRegNumber ?? "").Trim();
            if (string.IsNullOrEmpty(newRnm) || newRnm == "-") return;
            if (!_main.IsConnected) return;

            var normNew = NormalizeReg(newRnm);
            var normOld = NormalizeReg(_lastImportedForRnm);
            if (string.IsNullOrEmpty(normNew)) return;
            // Comparison is after leading zeros are stripped, so "000123" and "123" count as the
            // same register and no reimport happens.
            if (string.Equals(normNew, normOld, StringComparison.OrdinalIgnoreCase)) return;

            // Fire and forget; RunBusy catches failures inside the import and shows them in
            // StatusText.
            _ = ReimportCurrentFileAsync();
        }

        /// <summary>
        /// " 00045 " becomes "45", null becomes "", and "000" becomes "", which the caller treats
        /// as no number.
        /// </summary>
        private static string NormalizeReg(string reg) => (reg ?? "").Trim().TrimStart('0');

        private async Task ReimportCurrentFileAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Перечитываю Excel под новый РНМ ККТ...";
                // ImportFileInternal is synchronous, so it runs on the calling thread and its
                // dialogs open there; the completed-task await only fits the Func<Task> signature.
                ImportFileInternal(_lastImportedFilePath);
                await Task.CompletedTask;
            });
        }

        private void LoadCurrentMonthArchive()
        {
            // Cleared first so calling it again never duplicates entries.
            SendLog.Clear();
            foreach (var item in _archiveService.LoadMonth(DateTime.Now))
                SendLog.Add(item);
            if (SendLog.Count > 0)
                StatusText = "Загружен журнал отправки за текущий месяц.";
        }

        private async Task ImportExcelAsync()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Выберите Excel-файл с чеками коррекции",
                Filter = "Excel (*.xlsx)|*.xlsx|Все файлы (*.*)|*.*",
                Multiselect = false
            };

            // ShowDialog returns bool?, so only an explicit true continues and a cancel leaves
            // everything unchanged.
            if (dlg.ShowDialog() != true) return;

            await RunBusy(async () =>
            {
                BusyText = "Читаю Excel...";
                ImportFileInternal(dlg.FileName);
                await Task.CompletedTask;
            });
        }

        /// <summary>
        /// Импорт Excel-файла коррекций. Лист выбирается по РНМ подключённой ККТ.
        /// </summary>
        private void ImportFileInternal(string filePath)
        {
            var connectedRegRaw = (_main.KktRegNumber ?? "").Trim();
            // The importer chooses the sheet from this raw register number.
            var result = _importService.Import(filePath, connectedRegRaw);

            // РНМ подключённой ККТ отсутствует в файле — диалог, чек не отправится.
            if (result.RegNumberNotFound)
            {
                // All document and cashier state is reset so nothing from an earlier file stays
                // visible; _lastImportedFilePath keeps its previous value.
                Docs.Clear();
                GlobalIssues.Clear();
                AllIssues.Clear();
                SelectedDoc = null;
                _lastMatchedSheetName = "";
                _lastImportedForRnm = "";
                CashierName = "";
                CashierInn = "";

                // Turned into tuples of sheet name and register number for the window's list.
                var available = result.AvailableRegNumbers
                    .Select(x => (SheetName: x.SheetName, RegNumber: x.RegNumber))
                    .ToList();

                var win = new RnmNotFoundWindow(connectedRegRaw, available)
                {
                    Owner = Application.Current.MainWindow
                };
                win.ShowDialog();

                StatusText = "В файле нет листа с рег. номером подключённой ККМ.";
                RefreshCountersAndCommands();
                RebuildAllIssues();
                return;
            }

            var fileRnmRaw = (result.FileRegNumber ?? "").Trim();
            var connRegNorm = connectedRegRaw.TrimStart('0');
            // Leading zeros are stripped on both sides: connected "0001234" and file "1234" both
            // become "1234" and match.
            var fileRegNorm = fileRnmRaw.TrimStart('0');

            // Рег. номер в файле пуст или не совпадает с подключённой ККТ — документы не загружаем.
            if (string.IsNullOrWhiteSpace(fileRegNorm)
                || (!string.IsNullOrWhiteSpace(connRegNorm)
                    && !string.Equals(connRegNorm, fileRegNorm, StringComparison.OrdinalIgnoreCase)))
            {
                Docs.Clear();
                GlobalIssues.Clear();
                AllIssues.Clear();
                SelectedDoc = null;
                _lastMatchedSheetName = "";
                _lastImportedForRnm = "";
                CashierName = "";
                CashierInn = "";

                var wrongKkmWin = new RnmMismatchWindow(connectedRegRaw, fileRnmRaw)
                {
                    Owner = Application.Current.MainWindow
                };
                wrongKkmWin.ShowDialog();

                RefreshCountersAndCommands();
                RebuildAllIssues();
                return;
            }

            // Path, sheet and register number are remembered only after both checks pass, so
            // reimport and write-back always point to an accepted file.
            _lastImportedFilePath = filePath;
            _lastMatchedSheetName = result.MatchedSheetName ?? "";
            _lastImportedForRnm = connectedRegRaw; // запоминаем, для какого РНМ прочитали
            // OpenInExcel's CanExecute reads the path, so it must be re-queried here.
            OpenInExcelCommand.RaiseCanExecuteChanged();

            // Кассир берётся из выбранного листа: C1 — кассир, D1 — ИНН.
            CashierName = result.SheetCashierName ?? "";
            CashierInn = result.SheetCashierInn ?? "";

            Docs.Clear();
            // GlobalIssues is refilled here; AllIssues is rebuilt from it by RebuildAllIssues at
            // the end.
            GlobalIssues.Clear();

            foreach (var doc in result.Docs)
                Docs.Add(doc);

            foreach (var issue in result.GlobalIssues)
                GlobalIssues.Add(issue);

            // На листе нет документов: либо все чеки уже оформлены, либо файл пуст.
            if (Docs.Count == 0)
            {
                // Skipped rows mean the sheet had only finished receipts, shown as AlreadySent;
                // with none skipped, the file counts as Empty.
                var kind = result.HasSkippedRows ? FileStatusKind.AlreadySent : FileStatusKind.Empty;
                new FileStatusWindow(kind)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();

                StatusText = kind == FileStatusKind.AlreadySent
                    ? "Все чеки коррекции уже успешно оформлены."
                    : "Файл пустой.";

                RefreshCountersAndCommands();
                RebuildAllIssues();
                return;
            }

            // Every loaded document is validated before the first one is selected and counted.
            foreach (var d in Docs)
                CorrectionExcelImportService.ValidateDocument(d);

            SelectedDoc = Docs.FirstOrDefault();
            var sheetHint = string.IsNullOrWhiteSpace(_lastMatchedSheetName)
                ? ""
                : " (лист: " + _lastMatchedSheetName + ")";
            // With 5 documents on sheet "A", 4 valid and 1 invalid, this reads "Загружено
            // документов: 5 (лист: A). Готово: 4, с ошибками: 1.".
            StatusText = $"Загружено документов: {TotalDocs}{sheetHint}. Готово: {ValidDocs}, с ошибками: {InvalidDocs}.";
            RefreshCountersAndCommands();
            // Rebuilt after validation so the FFD guard issues are added on top of the validation
            // results.
            RebuildAllIssues();
        }

        /// <summary>Открыть загруженный Excel-файл в Microsoft Excel.</summary>
        private void OpenInExcel()
        {
            try
            {
                if (string.IsNullOrEmpty(_lastImportedFilePath)) return;
                // UseShellExecute makes the shell open the file in its associated application
                // instead of starting it as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _lastImportedFilePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure goes to the status bar and the log instead of being thrown to the
                // command.
                StatusText = "Не удалось открыть файл: " + ex.Message;
                _main.Log("OpenImportedFile EX: " + ex.Message);
            }
        }

        private void DownloadTemplate()
        {
            var dlg = new SaveFileDialog
            {
                Title = "Сохранить шаблон Excel",
                FileName = "Шаблон_чеков_коррекции.xlsx",
                Filter = "Excel (*.xlsx)|*.xlsx"
            };

            if (dlg.ShowDialog() != true) return;

            try
            {
                // The template receives the connected register number, or "" when there is none.
                _templateService.CreateTemplate(dlg.FileName, _main.KktRegNumber ?? "");
                StatusText = "Шаблон Excel сохранён.";
            }
            catch (Exception ex)
            {
                StatusText = "Не удалось сохранить шаблон: " + ex.Message;
                _main.Log("DownloadTemplate EX: " + ex.Message);
            }
        }

        private void ValidateAll()
        {
            foreach (var doc in Docs)
            {
                // Sent documents are skipped so revalidation never overwrites their status.
                if (doc.Status != CorrectionImportStatus.Sent)
                    CorrectionExcelImportService.ValidateDocument(doc);
            }

            StatusText = $"Проверка завершена. Готово: {ValidDocs}, с ошибками: {InvalidDocs}.";
            RefreshCountersAndCommands();
            RebuildAllIssues();
        }

        private async Task SendValidAsync()
        {
            if (!_main.IsConnected)
            {
                StatusText = "ККТ не подключена. Сначала подключитесь в главном окне.";
                return;
            }

            // Revalidation and the issue rebuild run right before the gate, so CanSendNow reflects
            // the current connection and FFD state.
            foreach (var doc in Docs)
            {
                if (doc.Status != CorrectionImportStatus.Sent)
                    CorrectionExcelImportService.ValidateDocument(doc);
            }
            RebuildAllIssues();
            RefreshCountersAndCommands();

            if (!CanSendNow)
            {
                StatusText = "Есть ошибки в документах. Исправьте — и кнопка отправки станет доступна.";
                return;
            }

            // Valid and SendFailed documents are queued, so earlier failures are retried; the list
            // is a copy, so removing sent documents from Docs later does not affect it.
            var queue = Docs.Where(x => x.Status == CorrectionImportStatus.Valid
                                     || x.Status == CorrectionImportStatus.SendFailed).ToList();

            if (queue.Count == 0)
            {
                StatusText = "Нет валидных документов для отправки.";
                return;
            }

            // Проверка ФФД по типам чеков в очереди: при блокирующем исходе отправку не начинаем.
            var receiptTypes = queue.Select(d => d.ReceiptType).ToList();
            // The FFD check receives the receipt types of the queued documents only and returns a
            // reason text for the user.
            var ffdGate = _main.CheckFfdBeforeCorrections(receiptTypes, out var ffdGateReason);

            // An undetermined version stops the send before the shift is touched; outcomes other
            // than the two checked here continue.
            if (ffdGate == MainViewModel.FfdCorrectionsCheck.VersionUndetermined)
            {
                StatusText = ffdGateReason;
                MessageBox.Show(ffdGateReason,
                                "Несовместимость ФФД",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            if (ffdGate == MainViewModel.FfdCorrectionsCheck.ReturnsRequireFfd11)
            {
                // Отправку целиком блокируем до перерегистрации ККМ.
                var gateMessageNoSend = ffdGateReason + "\n\nОтправка отменена, смена не изменялась.";

                StatusText = "Отправка отменена: нужна перерегистрация ККМ на ФФД 1.2. Обратитесь в техподдержку КТО.";

                MessageBox.Show(gateMessageNoSend,
                                "Несовместимость ФФД",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            // Перед первым чеком коррекции готовим смену.
            // Если подготовка не удалась — отправку не начинаем.
            StatusText = "Подготовка смены к коррекциям...";
            // This await runs outside RunBusy, so IsBusy is set around it by hand: the commands stay
            // off while the shift is prepared, and RunBusy below starts with IsBusy false again.
            bool shiftReady;
            IsBusy = true;
            try { shiftReady = await _main.PrepareShiftForCorrectionsAsync(); }
            finally { IsBusy = false; }
            if (!shiftReady)
            {
                StatusText = "Не удалось подготовить смену. Отправка коррекций отменена.";
                return;
            }

            // These counters are filled when the batch ends; if RunBusy catches an exception
            // first, they stay 0 for the final status.
            int finalOk = 0;
            int finalFail = 0;

            await RunBusy(async () =>
            {
                int ok = 0;
                int fail = 0;
                var batchResults = new List<CorrectionExcelTemplateService.DocResult>();
                var sentDocsToRemove = new List<CorrectionImportDoc>();

                // Documents are printed one at a time, and each print is awaited before the next
                // starts.
                for (int i = 0; i < queue.Count; i++)
                {
                    var doc = queue[i];
                    // For the second of five documents this reads "Отправка 2/5: " followed by the
                    // document Id.
                    BusyText = $"Отправка {i + 1}/{queue.Count}: {doc.Id}";
                    var stopBatch = false;

                    bool printed;
                    string reason;
                    CorrectionSendResult resultKind;
                    try
                    {
                        // A false result, with no exception, is treated as a driver error, and its
                        // reason comes from the register's last friendly error text when there is
                        // one.
                        printed = await _main.PrintCorrectionReceiptAsync(doc.ToRequest());
                        if (printed)
                        {
                            resultKind = CorrectionSendResult.Success;
                            reason = "Успешно";
                        }
                        else
                        {
                            resultKind = CorrectionSendResult.DriverError;
                            var kktReason = _main.LastKktErrorFriendly;
                            reason = string.IsNullOrEmpty(kktReason) ? "Ошибка драйвера/ККТ (см. лог)" : kktReason;
                        }
                    }
                    catch (PaperOutException poex)
                    {
                        printed = false;
                        // Нет бумаги: пакет останавливаем.
                        reason = LibFptrErrors.Format(44, poex.Message);
                        resultKind = CorrectionSendResult.PaperOut;
                        doc.Status = CorrectionImportStatus.SendFailed;
                        stopBatch = true;
                    }
                    catch (Exception ex)
                    {
                        printed = false;
                        // Первопричина из ККТ — в ячейку Excel, если она есть.
                        var kktReason = _main.LastKktErrorFriendly;
                        // With register text "X" and exception message "Y", the reason becomes "X
                        // — Y".
                        reason = string.IsNullOrEmpty(kktReason) ? ex.Message : kktReason + " — " + ex.Message;
                        resultKind = CorrectionSendResult.Unknown;
                    }

                    // Every attempt is archived, successful or not; a null return leaves the
                    // on-screen journal unchanged, and Insert(0) keeps the newest entry first.
                    var arch = _archiveService.Append(DateTime.Now, doc.Id, doc.Amount, resultKind, reason);
                    if (arch != null) SendLog.Insert(0, arch);

                    // Collected for the write-back to the Excel sheet after the loop.
                    batchResults.Add(new CorrectionExcelTemplateService.DocResult(doc, resultKind, reason));

                    if (printed)
                    {
                        ok++;
                        // Sent documents are removed from Docs only after the loop and the
                        // write-back.
                        sentDocsToRemove.Add(doc);
                    }
                    else
                    {
                        fail++;
                        // SendFailed puts the document back in the next send's queue.
                        doc.Status = CorrectionImportStatus.SendFailed;
                        _main.Log("Ошибка отправки документа " + doc.Id + ": " + reason);
                    }

                    // After paper-out, later documents are not attempted and keep their status,
                    // but results already gathered are still written back.
                    if (stopBatch)
                    {
                        MessageBox.Show(
                            "Нет бумаги в ККМ!\n\nОтправка остановлена. Замените бумагу и нажмите «Отправить» повторно.",
                            "Нет бумаги",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        break;
                    }
                }

                // Результаты отправки записываем в исходный Excel-файл, на выбранный лист.
                if (!string.IsNullOrEmpty(_lastImportedFilePath) && batchResults.Count > 0)
                {
                    var writeResult = CorrectionExcelTemplateService.WriteResultsToFile(
                        _lastImportedFilePath, batchResults, _lastMatchedSheetName);

                    // A locked file is not treated as an error; the message directs the user to
                    // WritePendingCommand for a later write.
                    if (writeResult.FileLocked)
                    {
                        MessageBox.Show(
                            "Excel-файл открыт в Microsoft Excel и заблокирован для записи.\n\n" +
                            "Результаты сохранены в очереди (pending-results). Закройте файл и " +
                            "нажмите «Дозаписать» в журнале отправки.",
                            "Файл занят",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        _main.Log("WriteResultsToFile: файл занят, результаты в pending-results.");
                    }

                    foreach (var err in writeResult.Errors)
                        _main.Log("WriteResultsToFile: " + err);

                    if (writeResult.Written > 0 || writeResult.Skipped > 0)
                        _main.Log($"WriteResultsToFile: записано {writeResult.Written}, пропущено {writeResult.Skipped}.");
                }

                // Successful documents leave the list, so a repeat send covers only failed or
                // untried ones.
                foreach (var d in sentDocsToRemove)
                    Docs.Remove(d);

                finalOk = ok;
                finalFail = fail;
            });

            // После всех коррекций закрываем смену (Z-отчёт).
            StatusText = "Закрытие смены после коррекций (Z-отчёт)...";
            // The shift is finished once preparation has succeeded, whatever the batch outcome.
            await _main.FinishCorrectionsShiftAsync();

            var lastError = _main.LastKktErrorFriendly;
            // The last register error is added only when something failed and the register
            // reported a reason.
            StatusText = (finalFail > 0 && !string.IsNullOrEmpty(lastError))
                ? $"Отправка завершена. Успешно: {finalOk}, с ошибкой: {finalFail}. Последняя: {lastError}"
                : $"Отправка завершена. Успешно: {finalOk}, с ошибкой: {finalFail}.";

            // The all-sent window appears only when nothing failed and at least one receipt
            // printed.
            if (finalFail == 0 && finalOk > 0)
            {
                new FileStatusWindow(FileStatusKind.AllSent)
                {
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
            }
            RefreshCountersAndCommands();
            RebuildAllIssues();
        }

        /// <summary>«Дозаписать»: результаты из очереди pending-results — в их Excel-файлы.</summary>
        private void WritePendingResults()
        {
            int written = 0, waiting = 0;
            foreach (var pending in CorrectionExcelTemplateService.ListPendingResults())
            {
                try
                {
                    // True means the results were written; false means the file is still locked
                    // and the entry waits for a later try.
                    if (CorrectionExcelTemplateService.WritePendingResults(pending)) written++;
                    else waiting++;
                }
                catch (Exception ex)
                {
                    // An exception counts as waiting and is logged, and the loop goes on to the
                    // next pending entry.
                    waiting++;
                    _main.Log("WritePendingResults: " + ex.Message);
                }
            }
            StatusText = $"Дозаписано файлов: {written}, ожидают (файл занят): {waiting}.";
        }

        /// <summary>Очистить список документов. Архив отправки НЕ трогается.</summary>
        private void ClearAll()
        {
            // Only the working list is cleared; the archive and SendLog are kept.
            Docs.Clear();
            GlobalIssues.Clear();
            AllIssues.Clear();
            SelectedDoc = null;

            // Сбрасываем, чтобы обнаружение смены РНМ не перечитывало файл автоматически.
            _lastMatchedSheetName = "";
            _lastImportedForRnm = "";
            _lastImportedFilePath = "";
            // The cleared path disables Open in Excel, so its state is re-queried.
            OpenInExcelCommand.RaiseCanExecuteChanged();

            StatusText = "Список документов очищен. Журнал отправки сохранён в архиве.";
            // AllIssues stays empty rather than being rebuilt, so the "no errors" line appears
            // only after the next rebuild.
            RefreshCountersAndCommands();
        }

        /// <summary>Полный общий список ошибок: глобальные + документные.</summary>
        private void RebuildAllIssues()
        {
            // The guard runs first so its marked issues are part of the combined list.
            ApplyFfdGuardIssues();

            AllIssues.Clear();
            foreach (var i in GlobalIssues)
                AllIssues.Add(i);

            foreach (var d in Docs)
            {
                foreach (var i in d.Issues)
                    AllIssues.Add($"Документ {d.Id}: {i}");
            }

            // This placeholder does not block sending, because CanSendNow reads GlobalIssues and
            // document issues, never AllIssues.
            if (AllIssues.Count == 0)
                AllIssues.Add("Ошибок нет. Документы готовы к отправке.");

            OnPropertyChanged(nameof(CanSendNow));
        }

        /// <summary>
        /// Чек коррекции возврата (возврат прихода, возврат расхода) требует ФФД ≥ 1.2.
        /// Для подключённой ККМ с ФФД ниже 1.2 такие документы получают блокирующую ошибку
        /// с маркером «[ФФД]» в начале текста, и кнопка отправки недоступна до перерегистрации ККМ.
        /// </summary>
        private void ApplyFfdGuardIssues()
        {
            // Удаляем старый маркер FFD, чтобы при смене типа ККТ ошибка не оставалась.
            foreach (var d in Docs)
            {
                // The loop goes backwards so RemoveAt does not skip the element that shifts into
                // the freed index.
                for (int i = d.Issues.Count - 1; i >= 0; i--)
                {
                    if (d.Issues[i] != null && d.Issues[i].StartsWith(FfdIssueMarker, StringComparison.Ordinal))
                        d.Issues.RemoveAt(i);
                }
            }

            // When disconnected or on FFD 1.2 or higher, old markers are removed and none are
            // added.
            if (!_main.IsConnected) return;
            if (_main.IsFfd12OrHigher) return;

            // An unknown FFD number is shown as "-" in the message.
            var ffdText = string.IsNullOrWhiteSpace(_main.FfdNumber) ? "-" : _main.FfdNumber;

            foreach (var d in Docs)
            {
                // Only return-of-income and return-of-expense receipts are affected.
                if (d.ReceiptType != CorrectionReceiptType.ReturnIncome
                    && d.ReceiptType != CorrectionReceiptType.ReturnExpense)
                    continue;

                var typeName = d.ReceiptType == CorrectionReceiptType.ReturnIncome
                    ? "Возврат прихода"
                    : "Возврат расхода";

                d.Issues.Add(FfdIssueMarker +
                    $"«{typeName}» в чеке коррекции требует ФФД ≥ 1.2, а ККМ зарегистрирована на ФФД {ffdText}. " +
                    "Необходимо выполнить перерегистрацию ККМ на ФФД ≥ 1.2 и затем повторить отправку.");

                // Only Valid and Imported become Invalid. A SendFailed document keeps its status,
                // but the added issue still blocks sending through Issues.Count.
                if (d.Status == CorrectionImportStatus.Valid
                    || d.Status == CorrectionImportStatus.Imported)
                    d.Status = CorrectionImportStatus.Invalid;
            }
        }

        private async Task RunBusy(Func<Task> action)
        {
            // A call made while busy is dropped without running the action.
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                await action();
            }
            catch (Exception ex)
            {
                // Exceptions from the action end up in the status bar and the log instead of
                // reaching the command.
                StatusText = "Ошибка: " + ex.Message;
                _main.Log("CorrectionVM RunBusy EX: " + ex.Message);
            }
            finally
            {
                // The finally block always clears the busy text and state, so the commands are
                // enabled again even after an exception.
                BusyText = "";
                IsBusy = false;
            }
        }

        /// <summary>
        /// Announces every computed property, then the command states, after any change to Docs or
        /// its statuses.
        /// </summary>
        private void RefreshCountersAndCommands()
        {
            OnPropertyChanged(nameof(TotalDocs));
            OnPropertyChanged(nameof(ValidDocs));
            OnPropertyChanged(nameof(InvalidDocs));
            OnPropertyChanged(nameof(SentDocs));
            OnPropertyChanged(nameof(TotalLoadedAmount));
            OnPropertyChanged(nameof(SelectedTotal));
            OnPropertyChanged(nameof(SelectedDocCaption));
            OnPropertyChanged(nameof(CanSendNow));
            RaiseCommandStates();
        }

        /// <summary>
        /// OpenInExcelCommand is not in this list because it depends on the file path, not on busy
        /// state; it is raised where the path changes.
        /// </summary>
        private void RaiseCommandStates()
        {
            ImportExcelCommand.RaiseCanExecuteChanged();
            DownloadTemplateCommand.RaiseCanExecuteChanged();
            ValidateAllCommand.RaiseCanExecuteChanged();
            SendValidCommand.RaiseCanExecuteChanged();
            RemoveAllCommand.RaiseCanExecuteChanged();
            WritePendingCommand.RaiseCanExecuteChanged();
            BackCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Every call here passes nameof explicitly, so CallerMemberName only matters if a property
        /// setter calls it with no argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
