/*
 * Round-trips the correction template. CorrectionExcelTemplateService creates it for one register
 * number, and CorrectionExcelImportService reads it back into documents. WriteResultsToFile then
 * marks sent rows, so a later import skips them. If the workbook is locked, the results go to a
 * pending file, and WritePendingResults applies it later. The remaining tests edit single cells to
 * check validation, how the VAT and subject columns are read, and how a sheet is found by register
 * number.
 */
using ClosedXML.Excel;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Tests.Helpers;
using Xunit;

namespace EvvoDex.Tests;

public class CorrectionExcelTests
{
    private const string Rnm = "0001234567012345";

    /// <summary>The template, with its base dates moved to today so that the 365-day rule holds on any day.</summary>
    private static string NewTemplate(Action<IXLWorksheet>? edit = null)
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "corr.xlsx");
        new CorrectionExcelTemplateService().CreateTemplate(path, Rnm);
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet(1);
            // Rows 4 to 10 are the rows this loop treats as data, and column 4 holds their base
            // date.
            for (int r = 4; r <= 10; r++) ws.Cell(r, 4).Value = DateTime.Today.ToString("dd.MM.yyyy");
            edit?.Invoke(ws);
            wb.Save();
        }
        return path;
    }

    [Fact]
    public void Template_imports_valid_and_sent_rows_are_skipped_next_time()
    {
        var path = NewTemplate();
        var import = new CorrectionExcelImportService().Import(path, Rnm);

        Assert.False(import.RegNumberNotFound);
        Assert.Equal(new[] { "1001", "1002", "1003", "1004" }, import.Docs.Select(d => d.Id));
        Assert.All(import.Docs, d => Assert.Equal(CorrectionImportStatus.Valid, d.Status));
        Assert.Equal(408m, import.Docs[0].Amount);
        Assert.False(import.HasSkippedRows);

        // Only the first two documents get a Success result, so the second import keeps 1003 and
        // 1004 and reports skipped rows.
        var sent = import.Docs.Take(2).Select(d => new CorrectionExcelTemplateService.DocResult(d, CorrectionSendResult.Success, ""));
        Assert.True(CorrectionExcelTemplateService.WriteResultsToFile(path, sent).IsOk);

        var again = new CorrectionExcelImportService().Import(path, Rnm);
        Assert.True(again.HasSkippedRows);
        Assert.Equal(new[] { "1003", "1004" }, again.Docs.Select(d => d.Id));
    }

    [Fact]
    public void Results_pending_while_the_file_is_locked_are_written_once_it_is_free()
    {
        var path = NewTemplate();
        var docs = new CorrectionExcelImportService().Import(path, Rnm).Docs;
        var results = new[] { CorrectionSendResult.Success, CorrectionSendResult.Success, CorrectionSendResult.PaperOut }
            .Select((r, i) => new CorrectionExcelTemplateService.DocResult(docs[i], r, ""));
        string pending;
        // FileShare.None keeps the workbook locked for the whole block, so both writes inside it
        // fail.
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.True(CorrectionExcelTemplateService.WriteResultsToFile(path, results).FileLocked);
            pending = CorrectionExcelTemplateService.ListPendingResults().Single(f => File.ReadAllText(f).Contains(path));
            Assert.False(CorrectionExcelTemplateService.WritePendingResults(pending));
            Assert.True(File.Exists(pending));
        }

        // Once the stream is closed, the pending results are written and their file is deleted.
        // Document 1003 got PaperOut rather than Success, so it is imported again, with the
        // failure text in column 13 of its first item's row.
        Assert.True(CorrectionExcelTemplateService.WritePendingResults(pending));
        Assert.False(File.Exists(pending));
        var again = new CorrectionExcelImportService().Import(path, Rnm);
        Assert.Equal(new[] { "1003", "1004" }, again.Docs.Select(d => d.Id));
        using var wb = new XLWorkbook(path);
        Assert.Equal("❌ Нет бумаги", wb.Worksheet(1).Cell(again.Docs[0].Items[0].ExcelRow, 13).GetString());
    }

    [Fact]
    public void Row_without_name_makes_its_document_invalid()
    {
        // Clearing H5 blanks the name of a row belonging to document 1001.
        var path = NewTemplate(ws => ws.Cell(5, 8).Value = "");
        var doc = new CorrectionExcelImportService().Import(path, Rnm).Docs.Single(d => d.Id == "1001");

        Assert.Equal(CorrectionImportStatus.Invalid, doc.Status);
        Assert.Contains("Строка 5 (лист Чеки_коррекции): пустое Наименование.", doc.Issues);
    }

    [Fact]
    public void Vat_object_and_prescription_number_are_read_as_written()
    {
        var path = NewTemplate(ws =>
        {
            // K4 holds the VAT rate of the first item of 1001. N3 gets the header under which N5
            // gives the subject of its second item.
            ws.Cell(4, 11).Value = "22/122";
            ws.Cell(3, 14).Value = "Признак_Предмета";
            ws.Cell(5, 14).Value = "товар без маркировки";
            // Emptying E10 leaves document 1004 with no prescription number; it is read as an
            // empty string and makes the document invalid.
            ws.Cell(10, 5).Value = "";
        });
        var docs = new CorrectionExcelImportService().Import(path, Rnm).Docs;

        var first = docs.Single(d => d.Id == "1001");
        Assert.Equal(CorrectionVatType.Vat122, first.Items[0].VatType);
        Assert.Equal(CorrectionPaymentObject.ProductWithoutMark, first.Items[1].PaymentObject);
        var prescription = docs.Single(d => d.Id == "1004");
        Assert.Equal("", prescription.BaseNumber);
        Assert.Equal(CorrectionImportStatus.Invalid, prescription.Status);
    }

    [Fact]
    public void Other_register_number_finds_no_sheet_when_several_exist()
    {
        // The copied sheet Второй gets another number in B1. The requested third number matches
        // neither sheet, so both numbers are offered.
        var path = NewTemplate(ws => ws.CopyTo("Второй").Cell(1, 2).Value = "0009999999012345");
        var import = new CorrectionExcelImportService().Import(path, "0005555555012345");

        Assert.True(import.RegNumberNotFound);
        Assert.Empty(import.Docs);
        Assert.Equal(2, import.AvailableRegNumbers.Count);
    }
}
