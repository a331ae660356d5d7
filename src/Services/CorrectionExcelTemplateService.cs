/*
 * Builds the sample correction-receipt workbook and later writes send results back into such a
 * workbook. CreateTemplate lays out a label row, a header row at row 3 and sample rows from row 4,
 * with the result header in column 13, the same column WriteResultsToFile fills by each item's row
 * number. When the workbook cannot be saved because it is busy or not writable, results go to a
 * tab-separated pending file under the application data folder. ListPendingResults finds those
 * files, and WritePendingResults replays one into its workbook and deletes it unless the write is
 * blocked again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using EvvoDex.Models;

namespace EvvoDex.Services;

public sealed class CorrectionExcelTemplateService
{
    #region Цвета — приглушённые, корпоративные палитры (не «мигающие» стандартные)

    private static readonly XLColor HeaderBlue    = XLColor.FromHtml("#0D47A1");
    private static readonly XLColor HeaderDark    = XLColor.FromHtml("#37474F");
    private static readonly XLColor AccentBlue    = XLColor.FromHtml("#DBEAFE");
    private static readonly XLColor AccentBorder  = XLColor.FromHtml("#90CAF9");
    private static readonly XLColor AltRowBlue    = XLColor.FromHtml("#F0F7FF");

    private static readonly XLColor OkFill        = XLColor.FromHtml("#C8E6C9");
    private static readonly XLColor OkText        = XLColor.FromHtml("#1B5E20");
    private static readonly XLColor OkBorder      = XLColor.FromHtml("#81C784");
    private static readonly XLColor FailFill      = XLColor.FromHtml("#FFCDD2");
    private static readonly XLColor FailText      = XLColor.FromHtml("#B71C1C");
    private static readonly XLColor FailBorder    = XLColor.FromHtml("#EF9A9A");

    #endregion

    /// <summary>
    /// Column of the «Результат» header, the 13th of 13 headers; result text is written here on
    /// every item row of a document.
    /// </summary>
    public const int ResultColumnIndex = 13;

    /// <summary>
    /// Row 1 holds the register-number label in column 1 and its value in column 2.
    /// </summary>
    public const int CashierRow         = 1;
    public const int CashierColumn      = 3;
    public const int CashierInnColumn   = 4;

    /// <summary>
    /// Builds the template in memory and writes it only once, at the end; kktRegNumber fills the
    /// value cell beside the label and is empty by default.
    /// </summary>
    public void CreateTemplate(string path, string kktRegNumber = "")
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Чеки_коррекции");

        var rnmLabel = ws.Cell(CashierRow, 1);
        rnmLabel.Value = "РНМ_ККТ:";
        rnmLabel.Style.Font.Bold = true;
        rnmLabel.Style.Font.FontSize = 12;
        rnmLabel.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        var rnmValue = ws.Cell(CashierRow, 2);
        rnmValue.Value = kktRegNumber;
        rnmValue.Style.Font.Bold = true;
        rnmValue.Style.Font.FontColor = HeaderBlue;
        rnmValue.Style.Font.FontSize = 12;
        rnmValue.Style.Fill.BackgroundColor = AccentBlue;
        rnmValue.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        rnmValue.Style.Border.OutsideBorderColor = AccentBorder;

        // The order of these thirteen headers fixes the column of each sample value and
        // WriteDataRow argument, and the last one must stay at ResultColumnIndex.
        var headers = new[]
        {
            "ИД_Коррекции",
            "Тип_Чека",
            "Тип_Основания",
            "Дата_Основания",
            "Номер_Основания",
            "Описание",
            "Тип_Оплаты",
            "Наименование",
            "Количество",
            "Цена",
            "Ставка_НДС",
            "Сумма",
            "Результат"
        };

        for (int c = 0; c < headers.Length; c++)
            ws.Cell(3, c + 1).Value = headers[c];

        // Columns 1 to 12 get the blue header; column 13, the result header, is styled separately
        // in dark grey below.
        var hdrRange = ws.Range(3, 1, 3, headers.Length - 1);
        hdrRange.Style.Font.Bold = true;
        hdrRange.Style.Font.FontColor = XLColor.White;
        hdrRange.Style.Fill.BackgroundColor = HeaderBlue;
        hdrRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        hdrRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        hdrRange.Style.Border.OutsideBorderColor = AccentBorder;

        var resultHdr = ws.Cell(3, headers.Length);
        resultHdr.Style.Font.Bold = true;
        resultHdr.Style.Font.FontColor = XLColor.White;
        resultHdr.Style.Fill.BackgroundColor = HeaderDark;
        resultHdr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        resultHdr.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        resultHdr.Style.Border.OutsideBorderColor = AccentBorder;

        // Sample rows fill columns 1 to 11; rows with the same first value repeat the document
        // fields and differ only in the item columns. Column 12 gets a formula and column 13 stays
        // empty for results.
        object[][] rows =
        {
            new object[] { 1001, "приход", "самостоятельно", "06.02.2026", "", "Коррекция по результатам сверки", "безнал", "Добобоны", 1, 239, "5" },
            new object[] { 1001, "приход", "самостоятельно", "06.02.2026", "", "Коррекция по результатам сверки", "безнал", "Пирожное", 1, 169, "7" },
            new object[] { 1002, "расход", "по предписанию", "05.02.2026", "ПР-15/26", "Коррекция по предписанию", "нал", "Услуга 1", 1, 450, "20" },
            new object[] { 1002, "расход", "по предписанию", "05.02.2026", "ПР-15/26", "Коррекция по предписанию", "нал", "Услуга 2", 2, 125, "22" },
            new object[] { 1003, "возврат прихода", "самостоятельно", "06.02.2026", "", "Коррекция возврата прихода", "безнал", "Добобоны", 1, 239, "5" },
            new object[] { 1003, "возврат прихода", "самостоятельно", "06.02.2026", "", "Коррекция возврата прихода", "безнал", "Пирожное", 1, 169, "7" },
            new object[] { 1004, "возврат расхода", "по предписанию", "05.02.2026", "ПР-15/26", "Коррекция возврата расхода", "нал", "Услуга 1", 1, 450, "20" },
        };

        for (int i = 0; i < rows.Length; i++)
        {
            int row = 4 + i;
            var data = rows[i];
            for (int c = 0; c < data.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                // Ints stay numeric so the column 12 formula can multiply quantity and price;
                // everything else, the date column included, is stored as text.
                if (data[c] is int iv)
                    cell.Value = iv;
                else if (data[c] is double dv)
                    cell.Value = dv;
                else
                    cell.Value = data[c]?.ToString() ?? "";
            }
        }

        // Last sample row: 3 + 7 rows = 10.
        int last = 3 + rows.Length;
        for (int r = 4; r <= last; r++)
        {
            var rowRange = ws.Range(r, 1, r, headers.Length);
            // Even rows (4, 6, 8, 10) are tinted, odd rows stay white.
            rowRange.Style.Fill.BackgroundColor = r % 2 == 0 ? AltRowBlue : XLColor.White;
            rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            rowRange.Style.Border.OutsideBorderColor = AccentBorder;

            // Amount = quantity (column I) × price (column J); for row 7, 2 × 125 gives 250.
            ws.Cell(r, 12).FormulaA1 = $"=I{r}*J{r}";
        }

        // If this validation cannot be created, the exception is dropped and the template is still
        // saved without the dropdown.
        try
        {
            // The VAT list covers rows 4 to 1000 of column 11, so rows the user adds below the
            // samples get the dropdown too.
            var ndsRange = ws.Range(4, 11, 1000, 11);
            var validation = ndsRange.CreateDataValidation();
            validation.List("\"22%,20%,10%,7%,5%,0%,без НДС,22/122,20/120,10/110,7/107,5/105\"");
            validation.InCellDropdown = true;
            validation.IgnoreBlanks = true;
            // Information style only warns: Excel still accepts a typed value outside the list.
            validation.ErrorStyle = XLErrorStyle.Information;
            validation.ErrorTitle = "Ставка НДС";
            validation.ErrorMessage = "Выберите одну из: 22%, 20%, 10%, 7%, 5%, 0%, без НДС. Ставки 22/122, 20/120, 10/110, 7/107, 5/105 — только для авансов.";
        }
        catch { }

        try
        {
            // Same dropdown approach for the check type in column 2, rows 4 to 1000.
            var typeRange = ws.Range(4, 2, 1000, 2);
            var validation = typeRange.CreateDataValidation();
            validation.List("\"приход,расход,возврат прихода,возврат расхода\"");
            validation.InCellDropdown = true;
            validation.IgnoreBlanks = true;
            validation.ErrorStyle = XLErrorStyle.Information;
            validation.ErrorTitle = "Тип чека";
            validation.ErrorMessage = "Допустимо: приход, расход, возврат прихода, возврат расхода.";
        }
        catch { }

        // Autofit runs after all values are in; column 2 is then widened to at least 22 so it has
        // room for the longer list values.
        ws.Columns().AdjustToContents();
        ws.Column(2).Width = Math.Max(ws.Column(2).Width, 22);
        // Freezing three rows keeps the register-number line and the header visible while
        // scrolling.
        ws.SheetView.FreezeRows(3);

        wb.SaveAs(path);
    }

    /// <summary>
    /// Pairs a document with its send outcome; a null message is stored as empty so later display
    /// and sanitising never see null.
    /// </summary>
    public sealed class DocResult
    {
        public CorrectionImportDoc Doc { get; }
        public CorrectionSendResult Result { get; }
        public string Message { get; }

        public DocResult(CorrectionImportDoc doc, CorrectionSendResult result, string message)
        {
            Doc = doc;
            Result = result;
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Written counts documents, not rows; Skipped counts documents whose sheet was not found.
    /// </summary>
    public sealed class WriteResultsReport
    {
        public int Written { get; set; }
        public int Skipped { get; set; }
        public bool FileLocked { get; set; }
        public List<string> Errors { get; } = new();
        /// <summary>
        /// Skipped documents also add an error, so they too make IsOk false.
        /// </summary>
        public bool IsOk => !FileLocked && Errors.Count == 0;
    }

    /// <summary>
    /// Opens the existing workbook, writes each document's result text and colour into the result
    /// column of all its item rows, and saves once after every sheet is done.
    /// </summary>
    public static WriteResultsReport WriteResultsToFile(
        string filePath,
        IEnumerable<DocResult> docs,
        string? defaultSheetName = null,
        bool savePending = true)
    {
        var report = new WriteResultsReport();
        // A missing path is reported as an error, not a lock, so no pending file is made.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            report.Errors.Add("Файл не найден: " + filePath);
            return report;
        }

        var list = docs?.ToList() ?? new List<DocResult>();
        // No documents: the workbook is not opened and the empty report has IsOk true.
        if (list.Count == 0)
            return report;

        try
        {
            using var wb = new XLWorkbook(filePath);

            // Documents are grouped by their own sheet name; a blank one falls back to
            // defaultSheetName, then to an empty key. Example: with defaultSheetName null, a
            // document with a blank sheet name lands under the empty key, finds no sheet and is
            // counted in Skipped.
            foreach (var group in list.GroupBy(d =>
                string.IsNullOrWhiteSpace(d.Doc.SheetName) ? defaultSheetName ?? "" : d.Doc.SheetName))
            {
                var sheetName = group.Key;

                IXLWorksheet? ws = null;
                // Sheet lookup ignores case.
                if (!string.IsNullOrWhiteSpace(sheetName))
                    ws = wb.Worksheets.FirstOrDefault(w => string.Equals(
                        w.Name, sheetName, StringComparison.OrdinalIgnoreCase));

                if (ws is null)
                {
                    report.Errors.Add($"Не найден лист «{sheetName}» — {group.Count()} документов пропущено.");
                    report.Skipped += group.Count();
                    continue;
                }

                foreach (var doc in group)
                {
                    bool ok = doc.Result.IsSuccess();
                    // The same text and colours go to every item row of the document.
                    var resultText = doc.Result.ToDisplay(doc.Message);

                    var fill = ok ? OkFill : FailFill;
                    var border = ok ? OkBorder : FailBorder;

                    foreach (var it in doc.Doc.Items)
                    {
                        // ExcelRow is taken as the sheet row number of the item, unchanged.
                        var r = ws.Cell(it.ExcelRow, ResultColumnIndex);
                        r.Value = resultText;
                        r.Style.Font.Bold = false;
                        r.Style.Font.FontColor = XLColor.Black;
                        r.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                        r.Style.Fill.BackgroundColor = fill;
                        r.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        r.Style.Border.OutsideBorderColor = border;
                    }

                    report.Written++;
                }

                // The result column is refitted once per sheet, after all its rows are written.
                ws.Column(ResultColumnIndex).AdjustToContents();
            }

            wb.Save();
        }
        catch (IOException ex)
        {
            // An IOException is treated as the file being held open; the whole input list,
            // including documents already counted as skipped, goes to a pending file when
            // savePending is set.
            report.FileLocked = true;
            report.Errors.Add("Файл занят (открыт в Excel): " + ex.Message);
            if (savePending) TrySavePending(filePath, list);
        }
        catch (UnauthorizedAccessException ex)
        {
            report.FileLocked = true;
            report.Errors.Add("Нет прав на запись в файл: " + ex.Message);
            if (savePending) TrySavePending(filePath, list);
        }
        catch (Exception ex)
        {
            // Other exceptions only add an error: FileLocked stays false and no pending file is
            // written.
            report.Errors.Add("WriteResultsToFile EX: " + ex.Message);
        }

        return report;
    }

    [Obsolete("Используйте WriteResultsToFile(... IEnumerable<DocResult> ...)")]
    public static void WriteResultToFile(
        string filePath,
        CorrectionImportDoc doc,
        bool success,
        string message,
        string? sheetName = null)
    {
        // Any failure maps to Unknown, so the specific cause cannot be expressed through this
        // overload.
        var result = success ? CorrectionSendResult.Success : CorrectionSendResult.Unknown;
        WriteResultsToFile(filePath, new[] { new DocResult(doc, result, message) }, sheetName);
    }

    private static string GetPendingDir()
    {
        // Pending files live in ApplicationData, then AppIdentity.DataFolder, then
        // pending-results; the folder is created on each call, which does nothing if it already
        // exists.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppIdentity.DataFolder, "pending-results");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void TrySavePending(string filePath, IEnumerable<DocResult> docs)
    {
        // Any failure here is dropped, so the caller may see FileLocked while no pending file
        // exists.
        try
        {
            var dir = GetPendingDir();
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
            // Timestamp to the millisecond plus a hash of the workbook path keep names apart;
            // putting the timestamp first makes name order follow time.
            var fileName = $"pending-{stamp}-{Math.Abs(filePath.GetHashCode())}.txt";
            // Layout: a FILE line with the workbook path, a STAMP line, then one tab-separated DOC
            // line per document with ID, sheet, result token, message and amount.
            var lines = new List<string>
            {
                "FILE\t" + filePath,
                "STAMP\t" + stamp
            };
            foreach (var d in docs)
            {
                // Sanitize turns tabs and line breaks in the message into spaces so each document
                // stays one line of six fields; the amount uses invariant "0.00", e.g. 1234.5
                // becomes 1234.50.
                lines.Add(string.Join("\t", new[]
                {
                    "DOC",
                    d.Doc.Id ?? "",
                    d.Doc.SheetName ?? "",
                    d.Result.ToToken(),
                    Sanitize(d.Message),
                    d.Doc.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                }));
            }
            File.WriteAllLines(Path.Combine(dir, fileName), lines, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    public static IReadOnlyList<string> ListPendingResults()
    {
        try
        {
            // Sorted by full path, which with the timestamped names lists older files first; any
            // I/O failure yields an empty list.
            return Directory.GetFiles(GetPendingDir(), "pending-*.txt")
                            .OrderBy(x => x).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// «Дозаписать»: writes one pending file's results into its workbook and deletes the pending
    /// file. The rows of each document are found by importing the workbook again, so rows already
    /// marked "Успешно" are left out. False: the workbook is still locked and the pending file stays.
    /// </summary>
    public static bool WritePendingResults(string pendingFile)
    {
        // Each line is split on tabs; field 0 is the record kind.
        var lines = File.ReadAllLines(pendingFile, System.Text.Encoding.UTF8).Select(l => l.Split('\t')).ToList();
        var filePath = lines.First(f => f[0] == "FILE")[1];
        // A DOC line needs at least five fields (kind, ID, sheet, token, message); the amount
        // field is not read here.
        var pending = lines.Where(f => f[0] == "DOC" && f.Length >= 5).ToList();
        try
        {
            // Import reads the sheets of one register number, so each number of the pending sheets is read.
            var import = new CorrectionExcelImportService();
            // The first import only maps sheets to register numbers; only numbers owning a sheet
            // named in the pending file are imported again, once each because of Distinct.
            var docs = import.Import(filePath).AvailableRegNumbers
                .Where(s => pending.Any(p => p[2] == s.SheetName))
                .Select(s => s.RegNumber).Distinct()
                .SelectMany(reg => import.Import(filePath, reg).Docs).ToList();
            // Pending entries are matched to imported documents by exact ID and sheet name;
            // entries with no match are dropped without an error.
            var results = pending
                .Select(p => (p, doc: docs.FirstOrDefault(d => d.Id == p[1] && d.SheetName == p[2])))
                .Where(x => x.doc != null)
                .Select(x => new DocResult(x.doc!, CorrectionSendResultExtensions.Parse(x.p[3]), x.p[4]));
            // savePending false keeps a failed retry from creating another pending file; only a
            // lock keeps this pending file, while other errors such as a missing sheet still lead
            // to deletion.
            if (WriteResultsToFile(filePath, results, savePending: false).FileLocked)
                return false;
        }
        catch (IOException)
        {
            // An IOException thrown by the import itself also keeps the pending file.
            return false;
        }
        File.Delete(pendingFile);
        return true;
    }

    /// <summary>
    /// Keeps a message inside one tab-separated field: tabs and line breaks become spaces, null
    /// becomes empty.
    /// </summary>
    private static string Sanitize(string s)
    {
        return (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
    }

    /// <summary>
    /// Writes one sample row in the header order of columns 1 to 11; the column 12 formula and the
    /// column 13 result are left untouched.
    /// </summary>
    private static void WriteDataRow(IXLWorksheet ws, int row, int id, string type, string cause, string date, string baseNum, string desc, string payment, string name, int qty, decimal price, string vat)
    {
        ws.Cell(row, 1).Value = id;
        ws.Cell(row, 2).Value = type;
        ws.Cell(row, 3).Value = cause;
        ws.Cell(row, 4).Value = date;
        ws.Cell(row, 5).Value = baseNum;
        ws.Cell(row, 6).Value = desc;
        ws.Cell(row, 7).Value = payment;
        ws.Cell(row, 8).Value = name;
        ws.Cell(row, 9).Value = qty;
        ws.Cell(row, 10).Value = price;
        ws.Cell(row, 11).Value = vat;
    }
}
