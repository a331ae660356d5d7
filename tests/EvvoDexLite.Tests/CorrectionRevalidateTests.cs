/*
 * Checks that a second ValidateDocument on the same document replaces its issues rather than
 * adding to them. A quantity of 0.5 yields one issue, there is still only one after revalidation,
 * and the document stays Invalid.
 */
using EvvoDex.Models;
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests;

public class CorrectionRevalidateTests
{
    [Fact]
    public void ValidatingTwice_KeepsIssuesOfFirstRun()
    {
        var doc = new CorrectionImportDoc { Id = "1", Amount = 5m, CauseType = CorrectionCauseType.Self };
        doc.Items.Add(new CorrectionImportItem { Name = "Товар", Quantity = 0.5m, Price = 10m });

        CorrectionExcelImportService.ValidateDocument(doc);
        var first = doc.Issues.ToList();
        CorrectionExcelImportService.ValidateDocument(doc);

        Assert.Equal(["Количество по позиции должно быть минимум 1."], first);
        Assert.Equal(first, doc.Issues);
        Assert.Equal(CorrectionImportStatus.Invalid, doc.Status);
    }
}
