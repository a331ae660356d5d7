/*
 * Reads an Excel workbook of correction receipts and turns its rows into validated correction
 * documents. Import picks which sheets to read, by matching the register number in cell B1 against
 * an optional target, and feeds each chosen sheet into one shared ImportResult through
 * ParseSheetInto. ParseSheetInto finds the header row, maps column aliases to column numbers and
 * parses each data row with the small Parse* helpers, which append readable issues instead of
 * throwing. It then groups rows by correction id into CorrectionImportDoc objects and runs
 * ValidateDocument on each one. ValidateDocument is public and can be called again on a document
 * after it has been edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using EvvoDex.Models;

namespace EvvoDex.Services
{
    /// <summary>
    /// Holds no instance state: every call to Import builds a fresh ImportResult, so one instance
    /// can be reused across imports.
    /// </summary>
    public sealed class CorrectionExcelImportService
    {
        /// <summary>
        /// Upper limit, in whole days between today and the base date, that ValidateDocument
        /// accepts; a date exactly this many days old still passes.
        /// </summary>
        public const int MaxBaseDateAgeDays = 365;

        /// <summary>
        /// Returns a result with RegNumberNotFound set and no documents when a target was given, it
        /// matched no sheet and the file has more than one candidate sheet. A missing required
        /// column on any chosen sheet throws out of this method, so that file yields no result at
        /// all.
        /// </summary>
        public ImportResult Import(string path, string targetRegNumber = null)
        {
            var result = new ImportResult();
            using (var workbook = new XLWorkbook(path))
            {
                var sheets = new List<IXLWorksheet>();
                foreach (var sheet in workbook.Worksheets)
                {
                    // B1 of each sheet is read as the register number and A3 as a sample data
                    // cell, so a sheet can be labelled before it holds any rows.
                    var regNumber = CellText(sheet.Cell(1, 2)).Trim();
                    var firstDataCell = CellText(sheet.Cell(3, 1)).Trim();
                    // A sheet is left out only when B1 and A3 are both blank and the sheet as a
                    // whole is empty. Every kept sheet is also listed in AvailableRegNumbers, so
                    // callers can offer the choices when no match is found.
                    if (!(string.IsNullOrEmpty(regNumber) && string.IsNullOrEmpty(firstDataCell)) || !sheet.IsEmpty())
                    {
                        sheets.Add(sheet);
                        result.AvailableRegNumbers.Add(new SheetRegInfo { SheetName = sheet.Name, RegNumber = regNumber });
                    }
                }

                if (sheets.Count == 0)
                {
                    throw new InvalidOperationException("Excel-файл пустой.");
                }

                // Leading zeros are stripped from both sides before the comparison, so a target of
                // "000123" matches a B1 value of "0123". A target made only of zeros becomes empty
                // and is treated as no target.
                var targetNorm = (targetRegNumber ?? "").Trim().TrimStart('0');
                var selected = new List<IXLWorksheet>();
                if (!string.IsNullOrEmpty(targetNorm))
                {
                    var matches = result.AvailableRegNumbers
                        .Where(s => !string.IsNullOrWhiteSpace(s.RegNumber)
                                    && string.Equals(s.RegNumber.TrimStart('0'), targetNorm, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // All sheets whose number matches are parsed into the same result. When
                    // nothing matches but the file has just one candidate sheet, that sheet is
                    // used anyway.
                    if (matches.Count > 0)
                    {
                        foreach (var match in matches)
                        {
                            var matchedSheet = sheets.FirstOrDefault(w => w.Name == match.SheetName);
                            if (matchedSheet != null)
                            {
                                selected.Add(matchedSheet);
                            }
                        }
                    }
                    else if (sheets.Count == 1)
                    {
                        selected.Add(sheets[0]);
                    }
                    else
                    {
                        // Returning here skips all parsing; the caller gets only
                        // AvailableRegNumbers to choose from.
                        result.RegNumberNotFound = true;
                        return result;
                    }
                }
                else
                {
                    // Without a target, only the first candidate sheet is read, even when the
                    // workbook has more.
                    selected.Add(sheets[0]);
                }

                result.MatchedSheetName = string.Join(", ", selected.Select(s => s.Name));
                // FileRegNumber comes from the first chosen sheet only, even when several sheets
                // matched.
                result.FileRegNumber = CellText(selected[0].Cell(1, 2)).Trim();
                foreach (var sheet in selected)
                {
                    // Sheets are parsed in workbook order into one result, so documents from later
                    // sheets follow those from earlier ones, and the first sheet with a cashier
                    // fills SheetCashierName.
                    ParseSheetInto(sheet, result);
                }
                return result;
            }
        }

        /// <summary>
        /// Adds one CorrectionImportDoc per distinct correction id found on the sheet to res.Docs.
        /// Rows without a usable id feed only their issues into res.GlobalIssues. A sheet with no
        /// used range adds nothing.
        /// </summary>
        private void ParseSheetInto(IXLWorksheet ws, ImportResult res)
        {
            var used = ws.RangeUsed();
            if (used == null)
            {
                return;
            }

            var headerRowNumber = 1;
            var lastRow = used.LastRowUsed()?.RowNumber() ?? 1;
            // Only the first five rows are searched for a header holding either marker word; when
            // none matches, row 1 is taken as the header.
            for (var row = 1; row <= Math.Min(lastRow, 5); row++)
            {
                var rowText = string.Join(" ", ws.Row(row).CellsUsed().Select(c => CellText(c)));
                if (rowText.Contains("ИД_Коррекции", StringComparison.OrdinalIgnoreCase)
                    || rowText.Contains("Наименование", StringComparison.OrdinalIgnoreCase))
                {
                    headerRowNumber = row;
                    break;
                }
            }

            // Each column is found by trying its aliases in order, and the first alias present in
            // the header wins. The four required columns throw when none of their aliases is
            // found, while optional ones yield null and are checked before each use.
            var map = BuildHeaderMap(ws.Row(headerRowNumber));
            var idColumn = RequireColumn(map, "ИД_Коррекции", "ID", "ИД", "Код");
            var dateColumn = RequireColumn(map, "Дата_Основания", "Дата_Коррекции", "Дата");
            var paymentColumn = RequireColumn(map, "Тип_Оплаты", "Форма_Оплаты", "Оплата");
            var nameColumn = RequireColumn(map, "Наименование", "Товар", "Услуга", "Позиция");
            var quantityColumn = OptionalColumn(map, "Количество", "Qty", "Кол-во");
            var priceColumn = OptionalColumn(map, "Цена", "Стоимость", "FinalPrice");
            var sumColumn = OptionalColumn(map, "Сумма", "Итог", "Amount");
            var vatColumn = OptionalColumn(map, "Ставка_НДС", "НДС", "VAT");
            var receiptTypeColumn = OptionalColumn(map, "Тип_Чека", "Тип_Расчета", "Вид_Чека", "Тип_Коррекции");
            var causeTypeColumn = OptionalColumn(map, "Тип_Основания", "Основание", "Причина_Коррекции", "Вид_Основания");
            var baseNumberColumn = OptionalColumn(map, "Номер_Основания", "Номер_Документа", "Основание_Номер");
            var descriptionColumn = OptionalColumn(map, "Описание", "Комментарий", "Основание_Описание");

            // The cashier's name and INN are taken from fixed cells defined by
            // CorrectionExcelTemplateService, not from the data rows, so one sheet has one
            // cashier.
            var cashierName = ExtractCashierFromHeaderCell(CellText(ws.Cell(CorrectionExcelTemplateService.CashierRow, CorrectionExcelTemplateService.CashierColumn)));
            var cashierInnRaw = CellText(ws.Cell(CorrectionExcelTemplateService.CashierRow, CorrectionExcelTemplateService.CashierInnColumn));
            var cashierInn = "";
            if (!string.IsNullOrWhiteSpace(cashierInnRaw))
            {
                // Only the digits are kept, so "123 456 7890" becomes a 10-digit value and is
                // accepted. Any other count of digits adds a sheet-level issue and leaves the INN
                // empty.
                var digits = new string(cashierInnRaw.Where(char.IsDigit).ToArray());
                if (digits.Length == 10 || digits.Length == 12)
                {
                    cashierInn = digits;
                }
                else
                {
                    res.GlobalIssues.Add($"Лист {ws.Name}: ИНН кассира в D1 ('{cashierInnRaw}') невалиден — " +
                                         "должно быть 10 цифр (ИП/ЮЛ) или 12 (физлицо). На чек уйдёт ИНН с ККТ.");
                }
            }

            // Only the first sheet that supplies a value fills these result fields; later sheets
            // never overwrite them.
            if (string.IsNullOrEmpty(res.SheetCashierName) && !string.IsNullOrWhiteSpace(cashierName))
            {
                res.SheetCashierName = cashierName;
            }
            if (string.IsNullOrEmpty(res.SheetCashierInn) && !string.IsNullOrWhiteSpace(cashierInn))
            {
                res.SheetCashierInn = cashierInn;
            }

            var rows = new List<ParsedRow>();
            // Reads every row from the one after the header to the last used row. Each row
            // collects its own issues, so one bad cell marks its document instead of stopping the
            // import.
            for (var row = headerRowNumber + 1; row <= lastRow; row++)
            {
                if (IsRowEmpty(ws.Row(row)))
                {
                    continue;
                }

                // Rows whose result column already contains "Успешно" are skipped and flagged
                // through HasSkippedRows, so a file can be imported again without repeating those
                // rows.
                if (CellText(ws.Cell(row, CorrectionExcelTemplateService.ResultColumnIndex)).Contains("Успешно", StringComparison.OrdinalIgnoreCase))
                {
                    res.HasSkippedRows = true;
                    continue;
                }

                var parsed = new ParsedRow { ExcelRow = row };
                // A non-numeric id is reported by ParseCorrectionId and returned as empty, so that
                // row also gets the empty-id issue below and ends up in GlobalIssues rather than
                // in a document.
                parsed.Id = ParseCorrectionId(CellText(ws.Cell(row, idColumn)), parsed.Issues, row);
                if (string.IsNullOrWhiteSpace(parsed.Id))
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): пустой ИД_Коррекции.");
                }

                // A missing date is only recorded here; the document takes its date from the first
                // row in its group that has one.
                parsed.BaseDate = ParseDate(ws.Cell(row, dateColumn));
                if (!parsed.BaseDate.HasValue)
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): не удалось прочитать дату.");
                }

                // Receipt type and cause type keep their enum defaults when their optional columns
                // are absent, and then no issue is raised for them.
                parsed.PaymentType = ParsePaymentType(CellText(ws.Cell(row, paymentColumn)), parsed.Issues, row);
                if (receiptTypeColumn.HasValue)
                {
                    parsed.ReceiptType = ParseReceiptType(CellText(ws.Cell(row, receiptTypeColumn.Value)), parsed.Issues, row);
                }
                if (causeTypeColumn.HasValue)
                {
                    parsed.CauseType = ParseCauseType(CellText(ws.Cell(row, causeTypeColumn.Value)), parsed.Issues, row);
                }
                if (baseNumberColumn.HasValue)
                {
                    var baseNumber = CellText(ws.Cell(row, baseNumberColumn.Value));
                    // A blank base-number cell is stored as "-", the same placeholder ParsedRow
                    // starts with, so blank and absent look alike later.
                    parsed.BaseNumber = string.IsNullOrWhiteSpace(baseNumber) ? "-" : baseNumber;
                }
                if (descriptionColumn.HasValue)
                {
                    var description = CellText(ws.Cell(row, descriptionColumn.Value));
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        parsed.Description = description;
                    }
                }

                var item = new CorrectionImportItem { ExcelRow = row, Name = CellText(ws.Cell(row, nameColumn)) };
                if (string.IsNullOrWhiteSpace(item.Name))
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): пустое Наименование.");
                }

                // Missing columns and unreadable cells both give null here, so the row falls back
                // to the defaults below.
                var quantity = quantityColumn.HasValue ? ParseDecimal(ws.Cell(row, quantityColumn.Value)) : null;
                var price = priceColumn.HasValue ? ParseDecimal(ws.Cell(row, priceColumn.Value)) : null;
                var sum = sumColumn.HasValue ? ParseDecimal(ws.Cell(row, sumColumn.Value)) : null;

                // Quantity defaults to 1 when it is not given; a value such as 0.5 is kept but
                // flagged, because the minimum is 1.
                item.Quantity = quantity.GetValueOrDefault(1m);
                if (item.Quantity < 1m)
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): Количество должно быть минимум 1.");
                }

                if (price.HasValue)
                {
                    item.Price = price.Value;
                }
                else if (sum.HasValue)
                {
                    // Price is derived from Sum divided by Quantity and rounded to two places,
                    // with halves rounded away from zero. For example, a Sum of 100 and a Quantity
                    // of 3 give 33.333…, stored as 33.33.
                    item.Price = item.Quantity > 0m
                        ? Math.Round(sum.Value / item.Quantity, 2, MidpointRounding.AwayFromZero)
                        : 0m;
                }
                else
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): укажите Цена или Сумма.");
                }

                if (item.Price < 0m)
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): Цена не может быть отрицательной.");
                }

                // A VAT column that exists but is blank is an issue on that row, and a file
                // without the column flags every row, so VAT is in effect mandatory.
                if (vatColumn.HasValue)
                {
                    var vatRaw = CellText(ws.Cell(row, vatColumn.Value));
                    if (string.IsNullOrWhiteSpace(vatRaw))
                    {
                        parsed.Issues.Add($"Строка {row} (лист {ws.Name}): Ставка_НДС не заполнена. Выберите одну из: 22%, 20%, 10%, 7%, 5%, 0%, без НДС, 22/122, 20/120, 10/110, 7/107, 5/105.");
                        item.VatType = CorrectionVatType.None;
                    }
                    else
                    {
                        item.VatType = ParseVatType(vatRaw, parsed.Issues, row);
                    }
                }
                else
                {
                    parsed.Issues.Add($"Строка {row} (лист {ws.Name}): в файле отсутствует колонка Ставка_НДС.");
                }

                // Both columns are optional, and a blank cell leaves the item's own default value
                // in place instead of defaulting with an issue.
                var paymentObjectColumn = OptionalColumn(map, "Признак_Предмета", "Признак_Предмета_Расчета", "PaymentObject", "Тег_1212");
                var paymentMethodColumn = OptionalColumn(map, "Признак_Способа", "Признак_Способа_Расчета", "PaymentMethod", "Тег_1214");
                if (paymentObjectColumn.HasValue)
                {
                    var paymentObjectRaw = CellText(ws.Cell(row, paymentObjectColumn.Value));
                    if (!string.IsNullOrWhiteSpace(paymentObjectRaw))
                    {
                        item.PaymentObject = ParsePaymentObject(paymentObjectRaw, parsed.Issues, row);
                    }
                }
                if (paymentMethodColumn.HasValue)
                {
                    var paymentMethodRaw = CellText(ws.Cell(row, paymentMethodColumn.Value));
                    if (!string.IsNullOrWhiteSpace(paymentMethodRaw))
                    {
                        item.PaymentMethod = ParsePaymentMethod(paymentMethodRaw, parsed.Issues, row);
                    }
                }

                parsed.Item = item;
                rows.Add(parsed);
            }

            // A sheet whose rows were all blank or already successful adds no documents and no
            // row-level issues.
            if (rows.Count == 0)
            {
                return;
            }

            // Ids are grouped after trimming. Because ids hold only digits, groups are ordered by
            // their numeric value, and an id too large for int sorts last. "1" and "01" stay
            // separate groups, since keys are compared as text.
            var groups = rows
                .Where(x => !string.IsNullOrWhiteSpace(x.Id))
                .GroupBy(x => x.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => int.TryParse(g.Key, out var number) ? number : int.MaxValue)
                .ToList();

            foreach (var group in groups)
            {
                var first = group.First();
                // The first row with a parsed date supplies the document date; the other rows'
                // dates are only compared further down.
                var baseDate = group.Where(x => x.BaseDate.HasValue).Select(x => x.BaseDate).FirstOrDefault();
                var dateMissing = !baseDate.HasValue;

                // BaseDate falls back to DateTime.MinValue when no row has a date, which later
                // also fails the age check in ValidateDocument. For a Self cause the base number
                // is kept as written, so the placeholder "-" stays. For any other cause "-" or
                // blank becomes "", which triggers the prescription check below.
                var doc = new CorrectionImportDoc
                {
                    Id = group.Key,
                    SheetName = ws.Name,
                    BaseDate = baseDate ?? DateTime.MinValue,
                    BaseNumber = first.CauseType == CorrectionCauseType.Self
                        ? (first.BaseNumber ?? "").Trim()
                        : string.IsNullOrWhiteSpace(first.BaseNumber) || first.BaseNumber.Trim() == "-" ? "" : first.BaseNumber.Trim(),
                    Description = string.IsNullOrWhiteSpace(first.Description) ? "Чек коррекции" : first.Description,
                    OperatorName = cashierName,
                    OperatorInn = cashierInn,
                    ReceiptType = first.ReceiptType,
                    CauseType = first.CauseType,
                    PaymentType = first.PaymentType,
                    Status = CorrectionImportStatus.Imported
                };

                // These issues are added at import time. Their wording does not start with any
                // prefix RemoveRuntimeValidationIssues strips ("Дата_Основания" has an underscore,
                // not a space), so they survive re-validation.
                if (dateMissing)
                {
                    doc.Issues.Add("Дата_Основания не заполнена ни в одной строке документа. Укажите фактическую дату получения оплаты.");
                }
                if (first.CauseType == CorrectionCauseType.Prescription && string.IsNullOrWhiteSpace(doc.BaseNumber))
                {
                    doc.Issues.Add("Тип_Основания = «по предписанию», но Номер_Основания пуст — заполните номер документа из предписания.");
                }

                // Row issues are copied into the document, so any warning on any row, even one
                // where a default was applied, later makes the whole document Invalid.
                foreach (var parsed in group)
                {
                    doc.Items.Add(parsed.Item);
                    foreach (var issue in parsed.Issues)
                    {
                        doc.Issues.Add(issue);
                    }
                }

                // The document takes its receipt type, cause type and payment type from the first
                // row. These checks report any row that disagrees instead of silently dropping its
                // value.
                if (group.Select(x => x.ReceiptType).Distinct().Count() > 1)
                {
                    doc.Issues.Add($"Документ {doc.Id} (лист {ws.Name}): в строках указан разный Тип_Чека. Допустимо одно значение: 'приход', 'расход', 'возврат прихода' или 'возврат расхода'.");
                }
                if (group.Select(x => x.CauseType).Distinct().Count() > 1)
                {
                    doc.Issues.Add($"Документ {doc.Id} (лист {ws.Name}): в строках указан разный Тип_Основания.");
                }
                if (group.Select(x => x.PaymentType).Distinct().Count() > 1)
                {
                    doc.Issues.Add($"Документ {doc.Id} (лист {ws.Name}): в строках указан разный Тип_Оплаты.");
                }

                // Dates are compared by day only. Two or more distinct days under one id are
                // reported with every day listed in ascending order.
                var dates = group
                    .Where(x => x.BaseDate.HasValue)
                    .Select(x => x.BaseDate.Value.Date)
                    .Distinct()
                    .ToList();
                if (dates.Count > 1)
                {
                    var dateList = string.Join(", ", dates.OrderBy(d => d).Select(d => d.ToString("dd.MM.yyyy")));
                    doc.Issues.Add($"Документ {doc.Id} (лист {ws.Name}): " +
                                   $"в строках с одним ИД_Коррекции указаны разные Дата_Основания: {dateList}. " +
                                   "Если это разные коррекции — присвойте им разные ИД_Коррекции.");
                }

                // The "-" placeholder and blank values are ignored, and the remaining numbers are
                // compared case-insensitively, so "A1" and "a1" count as one number.
                var baseNumbers = group
                    .Select(x => (x.BaseNumber ?? "-").Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s) && s != "-")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (baseNumbers.Count > 1)
                {
                    var numberList = string.Join(", ", baseNumbers);
                    doc.Issues.Add($"Документ {doc.Id} (лист {ws.Name}): " +
                                   $"в строках указаны разные Номер_Основания: {numberList}.");
                }

                // Amount is the sum of the items' Sum values, rounded to two places with halves
                // away from zero, and it is set before validation because ValidateDocument checks
                // it.
                doc.Amount = Math.Round(doc.Items.Sum(i => i.Sum), 2, MidpointRounding.AwayFromZero);
                ValidateDocument(doc);
                res.Docs.Add(doc);
            }

            // Rows without a valid id belong to no document, so their issues are kept only at the
            // result level.
            foreach (var parsed in rows.Where(x => string.IsNullOrWhiteSpace(x.Id)))
            {
                foreach (var issue in parsed.Issues)
                {
                    res.GlobalIssues.Add(issue);
                }
            }
        }

        /// <summary>
        /// Can run more than once on the same document: it first removes the messages an earlier
        /// run added, then checks emptiness, amount, base-date range, the prescription number and
        /// the request model's own Validate. Status ends as Valid only when no issue of any origin
        /// remains.
        /// </summary>
        public static void ValidateDocument(CorrectionImportDoc doc)
        {
            // Without this step, each repeated call would add the same runtime messages again and
            // a fixed document would stay Invalid.
            RemoveRuntimeValidationIssues(doc);
            if (doc.Items.Count == 0)
            {
                doc.Issues.Add("Документ пустой: нет ни одной позиции.");
            }
            if (doc.Amount <= 0m)
            {
                doc.Issues.Add("Сумма документа должна быть больше 0.");
            }

            // Uses the local calendar day, so a document that is valid today can fail once it
            // passes the limit. A base date of DateTime.MinValue from the import always fails this
            // check.
            var today = DateTime.Today;
            var baseDate = doc.BaseDate.Date;
            if (baseDate > today)
            {
                doc.Issues.Add($"Дата основания {baseDate:dd.MM.yyyy} в будущем — недопустимо.");
            }
            else
            {
                // Whole days between the two dates; a base date 366 days before today is flagged,
                // while 365 days still passes.
                var ageDays = (today - baseDate).Days;
                if (ageDays > MaxBaseDateAgeDays)
                {
                    doc.Issues.Add($"Дата основания {baseDate:dd.MM.yyyy} старше {MaxBaseDateAgeDays} дней " +
                                   $"({ageDays} дн.) — слишком старая для чека коррекции.");
                }
            }

            if (doc.CauseType == CorrectionCauseType.Prescription && string.IsNullOrWhiteSpace(doc.BaseNumber))
            {
                doc.Issues.Add("Для основания 'По предписанию' заполните Номер_Основания.");
            }

            // Validate reports problems by throwing, so its message becomes one more issue instead
            // of escaping to the caller. Only the first problem it throws is recorded per run.
            try
            {
                doc.ToRequest(null).Validate();
            }
            catch (Exception ex)
            {
                doc.Issues.Add(ex.Message);
            }

            // Any issue at all, including import-time warnings about defaulted values, makes the
            // document Invalid.
            doc.Status = doc.Issues.Any() ? CorrectionImportStatus.Invalid : CorrectionImportStatus.Valid;
        }

        /// <summary>
        /// Removes only messages whose start matches one of these prefixes, ignoring case.
        /// Import-time messages such as "Документ 5 (лист …)" do not start with "Документ пустой"
        /// and are kept.
        /// </summary>
        private static void RemoveRuntimeValidationIssues(CorrectionImportDoc doc)
        {
            var prefixes = new[]
            {
                "Документ пустой",
                "Сумма документа",
                "Дата основания",
                "Для основания",
                "Сумма должна быть больше 0",
                "Укажите номер основания",
                "Дата основания не может быть в будущем",
                // Messages thrown by CorrectionReceiptRequest.Validate(). The import-time
                // "Тип_Основания = «по предписанию», но …" has a comma there and stays.
                "У позиции должно быть заполнено наименование",
                "Количество по позиции",
                "Цена по позиции",
                "Тип_Основания = «по предписанию»:"
            };
            // Walks backwards so that RemoveAt does not shift indexes that have not been checked
            // yet.
            for (var i = doc.Issues.Count - 1; i >= 0; i--)
            {
                var message = doc.Issues[i] ?? "";
                if (prefixes.Any(p => message.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    doc.Issues.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Keys are normalized header texts and values are 1-based column numbers. When two headers
        /// normalize to the same key, the later column overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, int> BuildHeaderMap(IXLRow headerRow)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in headerRow.CellsUsed())
            {
                var text = CellText(cell);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Normalizing lets "Кол-во", "кол во" and "КОЛ_ВО" all map to the same key,
                    // "колво".
                    map[NormalizeHeader(text)] = cell.Address.ColumnNumber;
                }
            }
            return map;
        }

        /// <summary>
        /// The exception names all the aliases tried, and nothing catches it inside this class, so
        /// it ends the whole Import call.
        /// </summary>
        private static int RequireColumn(Dictionary<string, int> map, params string[] aliases)
        {
            var column = OptionalColumn(map, aliases);
            if (!column.HasValue)
            {
                throw new InvalidOperationException("Не найдены обязательные колонки: " + string.Join(", ", aliases));
            }
            return column.Value;
        }

        /// <summary>
        /// Aliases go through the same normalization as the headers, so the alias lists may keep
        /// underscores, hyphens and mixed case.
        /// </summary>
        private static int? OptionalColumn(Dictionary<string, int> map, params string[] aliases)
        {
            foreach (var alias in aliases)
            {
                var key = NormalizeHeader(alias);
                if (map.TryGetValue(key, out var column))
                {
                    return column;
                }
            }
            return null;
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only letters and digits; "ИД_Коррекции"
        /// becomes "идкоррекции". Null or whitespace gives an empty string.
        /// </summary>
        private static string NormalizeHeader(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "";
            }

            var sb = new StringBuilder(s.Length);
            var lower = s.ToLowerInvariant();
            foreach (var ch in lower)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A row counts as empty when it has no used cells, or when every used cell reads as blank
        /// text, for example cells that only hold spaces.
        /// </summary>
        private static bool IsRowEmpty(IXLRow row)
        {
            return row.CellsUsed().All(c => string.IsNullOrWhiteSpace(CellText(c)));
        }

        /// <summary>
        /// Strips at most one leading label such as "Кассир:" or "operator:", compared
        /// case-insensitively, and trims the rest. Text without a known label is returned as it is
        /// after trimming.
        /// </summary>
        private static string ExtractCashierFromHeaderCell(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            var text = raw.Trim();
            foreach (var prefix in new[] { "кассир:", "cashier:", "оператор:", "operator:", "фио:", "фио кассира:" })
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(prefix.Length).Trim();
                    break;
                }
            }
            return text;
        }

        /// <summary>
        /// Gives the text of any cell, with "" for null or empty cells, so callers never deal with
        /// null.
        /// </summary>
        private static string CellText(IXLCell cell)
        {
            if (cell == null)
            {
                return "";
            }
            if (cell.IsEmpty())
            {
                return "";
            }

            try
            {
                // A typed string read is tried first. Any exception from it is swallowed, and the
                // formatted display string is used instead, which covers numbers and dates.
                if (cell.TryGetValue<string>(out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            catch
            {
            }

            return cell.GetFormattedString().Trim();
        }

        /// <summary>
        /// Accepts digits only after trimming, so "12" passes while "12a" or "1.0" add an issue and
        /// return "". Blank input returns "" with no issue here; the caller adds the empty-id
        /// issue.
        /// </summary>
        private static string ParseCorrectionId(string raw, ICollection<string> issues, int row)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            var id = raw.Trim();
            if (!Regex.IsMatch(id, "^\\d+$"))
            {
                issues.Add($"Строка {row}: ИД_Коррекции должен содержать только цифры (пример: 1, 2, 3). Получено: '{raw}'.");
                return "";
            }
            return id;
        }

        /// <summary>
        /// Returns null for empty or unreadable cells, so callers can tell "not given" apart from
        /// zero.
        /// </summary>
        private static decimal? ParseDecimal(IXLCell cell)
        {
            if (cell == null || cell.IsEmpty())
            {
                return null;
            }

            try
            {
                // Numeric cells are read as double and converted to decimal. Exceptions from the
                // typed read are swallowed and the text path below is tried.
                if (cell.TryGetValue<double>(out var number))
                {
                    return Convert.ToDecimal(number);
                }
            }
            catch
            {
            }

            var text = CellText(cell);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            // Text is parsed under ru-RU first and then under the invariant culture, so both comma
            // and point decimal separators have a chance to be read.
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.GetCultureInfo("ru-RU"), out var ru))
            {
                return ru;
            }
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant))
            {
                return invariant;
            }
            return null;
        }

        /// <summary>
        /// Every path drops the time of day, so values compare by calendar day only. Returns null
        /// when no path can read the cell.
        /// </summary>
        private static DateTime? ParseDate(IXLCell cell)
        {
            if (cell == null || cell.IsEmpty())
            {
                return null;
            }

            try
            {
                if (cell.TryGetValue<DateTime>(out var date))
                {
                    return date.Date;
                }
            }
            catch
            {
            }

            var text = CellText(cell);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Fixed day-first and ISO formats are tried before the culture-based parses, so a
            // slash date is read as day/month whatever the machine's culture is.
            foreach (var format in new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" })
            {
                if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
                {
                    return exact.Date;
                }
            }
            if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var ru))
            {
                return ru.Date;
            }
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var invariant))
            {
                return invariant.Date;
            }
            return null;
        }

        /// <summary>
        /// Blank or unknown text adds an issue and falls back to Income. A "return" without a
        /// direction adds an issue and falls back to ReturnIncome.
        /// </summary>
        private static CorrectionReceiptType ParseReceiptType(string raw, ICollection<string> issues, int row)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                issues.Add($"Строка {row}: Тип_Чека не заполнен. Укажите 'приход', 'расход', 'возврат прихода' или 'возврат расхода'.");
                return CorrectionReceiptType.Income;
            }

            // Return words are checked first because "возврат прихода" also contains "приход";
            // checking in the other order would read every return as a plain income or expense.
            var s = raw.Trim().ToLowerInvariant();
            if (s.Contains("возврат") || s.Contains("return") || s.Contains("refund"))
            {
                if (s.Contains("приход") || s.Contains("income") || s.Contains("sell"))
                {
                    return CorrectionReceiptType.ReturnIncome;
                }
                if (s.Contains("расход") || s.Contains("expense") || s.Contains("buy"))
                {
                    return CorrectionReceiptType.ReturnExpense;
                }
                issues.Add($"Строка {row}: уточните возврат — 'возврат прихода' или 'возврат расхода'. Применено: 'возврат прихода'.");
                return CorrectionReceiptType.ReturnIncome;
            }

            if (s.Contains("приход") || s.Contains("income") || s.Contains("sell"))
            {
                return CorrectionReceiptType.Income;
            }
            if (s.Contains("расход") || s.Contains("expense") || s.Contains("buy"))
            {
                return CorrectionReceiptType.Expense;
            }

            issues.Add($"Строка {row}: неизвестный Тип_Чека '{raw}'. Допустимо: 'приход', 'расход', 'возврат прихода', 'возврат расхода'.");
            return CorrectionReceiptType.Income;
        }

        /// <summary>
        /// A blank cell means Self with no issue; only text that matches neither keyword is
        /// reported, and it still falls back to Self.
        /// </summary>
        private static CorrectionCauseType ParseCauseType(string raw, ICollection<string> issues, int row)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return CorrectionCauseType.Self;
            }

            var s = raw.Trim().ToLowerInvariant();
            if (s.Contains("предпис"))
            {
                return CorrectionCauseType.Prescription;
            }
            if (s.Contains("сам"))
            {
                return CorrectionCauseType.Self;
            }

            issues.Add($"Строка {row}: неизвестный Тип_Основания '{raw}', применено 'самостоятельно'.");
            return CorrectionCauseType.Self;
        }

        /// <summary>
        /// Blank or unknown text adds an issue and defaults to Electronic.
        /// </summary>
        private static CorrectionPaymentType ParsePaymentType(string raw, ICollection<string> issues, int row)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                issues.Add($"Строка {row}: Тип_Оплаты пустой, применён 'безнал'.");
                return CorrectionPaymentType.Electronic;
            }

            var s = raw.Trim().ToLowerInvariant();
            // "безнал" is tested before "нал" because it contains "нал" and would otherwise be
            // read as Cash.
            if (s.Contains("безнал") || s.Contains("электр") || s.Contains("card") || s.Contains("electron"))
            {
                return CorrectionPaymentType.Electronic;
            }
            if (s.Contains("нал") || s.Contains("cash"))
            {
                return CorrectionPaymentType.Cash;
            }

            issues.Add($"Строка {row}: неизвестный Тип_Оплаты '{raw}', применён 'безнал'.");
            return CorrectionPaymentType.Electronic;
        }

        /// <summary>
        /// Blank input returns None without an issue here, because the caller has already reported
        /// a blank VAT cell.
        /// </summary>
        private static CorrectionVatType ParseVatType(string raw, ICollection<string> issues, int row)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return CorrectionVatType.None;
            }

            var s = raw.Trim().ToLowerInvariant();
            if (s.Contains("без") || s == "no" || s == "none")
            {
                return CorrectionVatType.None;
            }
            // The compound rates are checked before the plain percentages, and "122" before "120",
            // so "22/122" is not read as 22% or 20/120.
            if (s.Contains("22/122") || s.Contains("122"))
            {
                return CorrectionVatType.Vat122;
            }
            if (s.Contains("20/120") || s.Contains("120"))
            {
                return CorrectionVatType.Vat120;
            }
            if (s.Contains("10/110") || s.Contains("110"))
            {
                return CorrectionVatType.Vat110;
            }
            if (s.Contains("7/107") || s.Contains("107"))
            {
                return CorrectionVatType.Vat107;
            }
            if (s.Contains("5/105") || s.Contains("105"))
            {
                return CorrectionVatType.Vat105;
            }

            // Percent signs and spaces are removed first, so "20 %" becomes "20" before it is
            // parsed.
            var cleaned = s.Replace("%", "").Replace(" ", "").Trim();
            decimal? rate = null;
            if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.GetCultureInfo("ru-RU"), out var ru))
            {
                rate = ru;
            }
            else if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
            {
                rate = invariant;
            }

            if (rate.HasValue)
            {
                var value = rate.Value;
                // Fractions between 0 and 1 are taken as shares, so "0,2" or "0.2" becomes 20 and
                // maps to Vat20.
                if (value > 0m && value < 1m)
                {
                    value *= 100m;
                }

                // Values within 0.01 of a whole number are accepted, so "20.004" counts as 20. A
                // whole rate outside the supported set, such as 18, is reported as unknown.
                var rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);
                if (Math.Abs(value - rounded) < 0.01m)
                {
                    switch (rounded)
                    {
                        case 0:
                            return CorrectionVatType.Vat0;
                        case 5:
                            return CorrectionVatType.Vat5;
                        case 7:
                            return CorrectionVatType.Vat7;
                        case 10:
                            return CorrectionVatType.Vat10;
                        case 20:
                            return CorrectionVatType.Vat20;
                        case 22:
                            return CorrectionVatType.Vat22;
                        default:
                            return UnknownVat(raw, issues, row);
                    }
                }
            }

            return UnknownVat(raw, issues, row);
        }

        private static CorrectionVatType UnknownVat(string raw, ICollection<string> issues, int row)
        {
            issues.Add($"Строка {row}: неизвестная Ставка_НДС '{raw}'. Допустимо: 22%, 20%, 10%, 7%, 5%, 0%, без НДС, 22/122, 20/120, 10/110, 7/107, 5/105.");
            return CorrectionVatType.None;
        }

        /// <summary>
        /// A numeric code is accepted when it is defined in the enum; otherwise keyword matches are
        /// tried in a fixed order, and anything unmatched adds an issue and falls back to
        /// Commodity.
        /// </summary>
        private static CorrectionPaymentObject ParsePaymentObject(string raw, ICollection<string> issues, int row)
        {
            var s = (raw ?? "").Trim().ToLowerInvariant();
            if (int.TryParse(s, out var code) && Enum.IsDefined(typeof(CorrectionPaymentObject), code))
            {
                return (CorrectionPaymentObject)code;
            }

            // Marked goods are tested first, and "без марк" is excluded, because that phrase also
            // contains "марк".
            if (s.Contains("товар") && ((s.Contains("марк") && !s.Contains("без марк")) || s.Contains("с км")))
            {
                return CorrectionPaymentObject.ProductWithMark;
            }
            if (s.Contains("товар") && (s.Contains("без км") || s.Contains("без марк")))
            {
                return CorrectionPaymentObject.ProductWithoutMark;
            }
            if (s.Contains("подакциз"))
            {
                return CorrectionPaymentObject.ExciseCommodity;
            }
            if (s.Contains("товар") || s.Contains("commodity"))
            {
                return CorrectionPaymentObject.Commodity;
            }
            if (s.Contains("услуг") || s.Contains("service"))
            {
                return CorrectionPaymentObject.Service;
            }
            if (s.Contains("работ") || s.Contains("job"))
            {
                return CorrectionPaymentObject.Job;
            }
            // "выпла" is excluded here so that "выплата" reaches MoneyPayout below instead of
            // matching Payment on "плат".
            if (s.Contains("плат") && !s.Contains("выпла"))
            {
                return CorrectionPaymentObject.Payment;
            }
            if (s.Contains("аванс"))
            {
                return CorrectionPaymentObject.Payment;
            }
            if (s.Contains("выпла"))
            {
                return CorrectionPaymentObject.MoneyPayout;
            }
            if (s.Contains("залог"))
            {
                return CorrectionPaymentObject.Deposit;
            }
            if (s.Contains("курорт"))
            {
                return CorrectionPaymentObject.ResortFee;
            }

            issues.Add($"Строка {row}: неизвестный Признак_Предмета '{raw}', применён 'товар' (1).");
            return CorrectionPaymentObject.Commodity;
        }

        /// <summary>
        /// A numeric code is accepted when it is defined in the enum; otherwise keyword rules run
        /// in order, and anything unmatched adds an issue and falls back to FullPayment.
        /// </summary>
        private static CorrectionPaymentMethod ParsePaymentMethod(string raw, ICollection<string> issues, int row)
        {
            var s = (raw ?? "").Trim().ToLowerInvariant();
            if (int.TryParse(s, out var code) && Enum.IsDefined(typeof(CorrectionPaymentMethod), code))
            {
                return (CorrectionPaymentMethod)code;
            }

            // "предоплата 100%" must be tested before the plain prepayment rule, because both
            // contain "предопл".
            if (s.Contains("предопл") && s.Contains("100"))
            {
                return CorrectionPaymentMethod.FullPrepayment;
            }
            if (s.Contains("предопл"))
            {
                return CorrectionPaymentMethod.Prepayment;
            }
            if (s.Contains("аванс"))
            {
                return CorrectionPaymentMethod.Advance;
            }
            if (s.Contains("полн") && s.Contains("расч"))
            {
                return CorrectionPaymentMethod.FullPayment;
            }
            if (s.Contains("частичн") && s.Contains("кред"))
            {
                return CorrectionPaymentMethod.PartialPaymentAndCredit;
            }
            if (s.Contains("частичн") && s.Contains("расч"))
            {
                return CorrectionPaymentMethod.PartialPaymentAndCredit;
            }
            if (s.Contains("опла") && s.Contains("кред"))
            {
                return CorrectionPaymentMethod.CreditPayment;
            }
            if (s.Contains("кред"))
            {
                return CorrectionPaymentMethod.Credit;
            }

            issues.Add($"Строка {row}: неизвестный Признак_Способа '{raw}', применён 'полный расчёт' (4).");
            return CorrectionPaymentMethod.FullPayment;
        }

        /// <summary>
        /// Shared by every sheet parsed in one Import call. Docs and GlobalIssues grow across
        /// sheets, while the cashier fields keep the first value found.
        /// </summary>
        public sealed class ImportResult
        {
            public bool HasSkippedRows { get; set; }

            public bool RegNumberNotFound { get; set; }

            public List<CorrectionImportDoc> Docs { get; } = new List<CorrectionImportDoc>();

            public List<string> GlobalIssues { get; } = new List<string>();

            public string FileRegNumber { get; set; } = "";

            public List<SheetRegInfo> AvailableRegNumbers { get; } = new List<SheetRegInfo>();

            public string MatchedSheetName { get; set; } = "";

            public string SheetCashierName { get; set; } = "";

            public string SheetCashierInn { get; set; } = "";
        }

        /// <summary>
        /// Pairs each candidate sheet's name with the raw, trimmed text of its B1 cell, leading
        /// zeros included.
        /// </summary>
        public sealed class SheetRegInfo
        {
            public string SheetName { get; set; } = "";

            public string RegNumber { get; set; } = "";
        }

        /// <summary>
        /// Holds one data row's parsed values and its own issues until rows are grouped into
        /// documents.
        /// </summary>
        private sealed class ParsedRow
        {
            public int ExcelRow { get; set; }

            public DateTime? BaseDate { get; set; }

            public CorrectionReceiptType ReceiptType { get; set; }

            public CorrectionCauseType CauseType { get; set; }

            public string Id { get; set; } = "";

            /// <summary>
            /// Starts as "-", the same placeholder used for a blank base-number cell, so rows from
            /// a file without that column look like blank ones.
            /// </summary>
            public string BaseNumber { get; set; } = "-";

            public string Description { get; set; } = "Чек коррекции";

            public CorrectionPaymentType PaymentType { get; set; } = CorrectionPaymentType.Electronic;

            public CorrectionImportItem Item { get; set; } = new CorrectionImportItem();

            public List<string> Issues { get; } = new List<string>();
        }
    }
}
