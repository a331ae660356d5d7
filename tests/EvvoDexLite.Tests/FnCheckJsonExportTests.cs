using System.Text.Json;
using System.Text.Json.Nodes;
using AddIn;
using EvvoDex.Services;
using EvvoDex.Tests.Helpers;
using Xunit;

namespace EvvoDex.Tests;

/// <summary>"Выгрузка чеков из ФН": FnCheckJsonExportService.ExportChecksJson on the driver stand-in's FN.</summary>
public class FnCheckJsonExportTests
{
    /// <summary>
    /// A fixed day, not today, keeps the exported date strings predictable.
    /// </summary>
    private static readonly DateTime Day1 = new(2026, 3, 1);

    // Three days, one shift a day: day 1 — 2 receipts (ФД 3, 4), day 2 — 3 receipts (ФД 7–9),
    // day 3 — a receipt and a correction (ФД 12, 13), the shift left open. Receipts carry no 1038/1042.
    private static void Seed(Fptr10 d)
    {
        // Each sale pays its whole sum by payTag and carries one item at that price; more appends
        // extra tags.
        FnTag[] Sale(decimal sum, int payTag, params FnTag[] more) =>
            [new(1054, 1), new(1020, sum), new(payTag, sum), new(1021, "Иванов И."), new(1077, new byte[] { 0x31, 0x04, 0x49, 0x96, 0x02, 0xD2 }),
             new(1059, new List<FnTag> { new(1030, "Товар"), new(1079, sum), new(1023, 1m), new(1043, sum), new(1199, 6) }), .. more];

        // The registration is document 1, and each shift's open and close documents take numbers
        // too, which is why 13 documents are scanned for 7 checks.
        d.AddDocument(FnDocType.Registration, Day1.AddHours(8), new FnTag(1018, "7701234567"), new FnTag(1041, "7380440700000001"));
        for (int day = 0, shift = 1; day < 3; day++, shift++)
        {
            var at = Day1.AddDays(day).AddHours(9);
            d.AddDocument(FnDocType.OpenShift, at, new FnTag(1038, shift));
            int receipts = day == 1 ? 3 : day == 0 ? 2 : 1;
            for (int r = 1; r <= receipts; r++)
                d.AddDocument(FnDocType.Receipt, at.AddHours(r), Sale(100m * r, r % 2 == 1 ? 1031 : 1081));
            if (day < 2) d.AddDocument(FnDocType.CloseShift, at.AddHours(10), new FnTag(1038, shift));
        }
        d.AddDocument(FnDocType.Correction, Day1.AddDays(2).AddHours(15), Sale(50m, 1031, new FnTag(1173, 0),
            new FnTag(1174, new List<FnTag> { new(1177, "Чек не пробит"), new(1178, Day1), new(1179, "1") })));
    }

    private static async Task<(FnCheckJsonExportService.ExportResult Result, JsonArray Checks)> ExportAsync(
        DateTime? from = null, DateTime? to = null, int? last = null, Action<Fptr10>? setup = null,
        Action<int, DateTime?, JsonObject>? onUnreadable = null)
    {
        var (kkt, _, _) = await FakeKkt.ConnectAsync(d => { Seed(d); setup?.Invoke(d); });
        var result = FnCheckJsonExportService.ExportChecksJson(kkt.Service, FakeKkt.Log, fallbackRnm: "0000000001012345",
            dateFrom: from, dateTo: to, lastChecks: last, ofdName: "ООО «Тестовый ОФД»", onUnreadable: onUnreadable);
        var root = JsonNode.Parse(result.Json)!;
        Assert.Equal("ООО «Тестовый ОФД»", (string?)root["Ofd"]);
        return (result, root["Checks"]!.AsArray());
    }

    private static string[] Col(JsonArray checks, string name) => checks.Select(c => (string)c![name]!).ToArray();

    [Fact]
    public async Task AllReceipts_AreExportedWithTheirData()
    {
        var (result, checks) = await ExportAsync();

        Assert.Equal(7, result.ChecksCount);
        Assert.Equal(13, result.DocumentsScanned);
        Assert.Equal(["3", "4", "7", "8", "9", "12", "13"], Col(checks, "documentNumber"));
        var first = checks[0]!;
        // The first receipt is one hour after the 9:00 opening. It is paid by 1031, which the
        // export shows as cash.
        Assert.Equal(("2026.03.01 10:00:00", "Приход", 100m, 100m, "1234567890"),
            ((string)first["dateTime"]!, (string)first["operationType"]!, (decimal)first["total"]!, (decimal)first["cash"]!, (string)first["fp"]!));
        // kktRegNumber is the fallbackRnm from ExportAsync, and fnNumber is the 1041 value of the
        // registration.
        Assert.Equal(("Иванов И.", "7380440700000001", "0000000001012345"),
            ((string)first["cashier"]!, (string)first["fnNumber"]!, (string)first["kktRegNumber"]!));
        var item = first["items"]![0]!;
        Assert.Equal(("Товар", 1m, 100m, "без НДС"), ((string)item["name"]!, (decimal)item["count"]!, (decimal)item["price"]!, (string)item["nds"]!));
        // Receipt 4 is paid by 1081, and its 200 appears under digit.
        Assert.Equal(200m, (decimal)checks[1]!["digit"]!);
        // The correction is document 13, the last entry.
        var corr = checks[6]!;
        Assert.Equal(("Кассовый чек коррекции", "самостоятельно", "Чек не пробит", "2026.03.01", "1"),
            ((string)corr["documentType"]!, (string)corr["correctionType"]!, (string)corr["correctionDescription"]!,
             (string)corr["correctionBaseDate"]!, (string)corr["correctionBaseNumber"]!));
    }

    [Fact]
    public async Task Period_OneDayOfThree_GivesThatDaysReceiptsWithShiftNumbers()
    {
        var (result, checks) = await ExportAsync(from: Day1.AddDays(1), to: Day1.AddDays(1));

        Assert.Equal(3, result.ChecksCount);
        Assert.Equal(["7", "8", "9"], Col(checks, "documentNumber"));
        // Shift 2 and the counters 1 to 3 follow the second day's shift and the order of the
        // receipts in it.
        Assert.Equal(["2", "2", "2"], Col(checks, "shiftNumber"));
        Assert.Equal(["1", "2", "3"], Col(checks, "shiftCheckNumber"));
    }

    [Fact]
    public async Task LastN_GivesTheLastReceiptsCountedFromTheShiftStart()
    {
        var (_, checks) = await ExportAsync(last: 2);

        // The correction counts among the last two. shiftCheckNumber counts from the shift's first
        // receipt, not from the start of the export.
        Assert.Equal(["12", "13"], Col(checks, "documentNumber"));
        Assert.Equal(["3", "3"], Col(checks, "shiftNumber"));
        Assert.Equal(["1", "2"], Col(checks, "shiftCheckNumber"));
    }

    [Fact]
    public async Task EmptyPeriod_GivesEmptyChecks()
    {
        // The span from ten to nine days before the first seeded day holds no documents.
        var (result, checks) = await ExportAsync(from: Day1.AddDays(-10), to: Day1.AddDays(-9));

        Assert.Empty(checks);
        Assert.Equal(0, result.ChecksCount);
        // The JSON keeps the Checks key with an empty array, written indented.
        Assert.Contains("\"Checks\": []", result.Json);
    }

    [Fact]
    public async Task ReceiptKeptOnlyShort_IsReportedUnreadable_NotExported()
    {
        var reported = new List<(int Doc, JsonObject Info)>();
        var (result, checks) = await ExportAsync(from: Day1.AddDays(1), to: Day1.AddDays(1),
            setup: d => d.ShortOnlyDocuments.Add(8), onUnreadable: (doc, _, info) => reported.Add((doc, info)));

        var (doc, info) = Assert.Single(reported);
        Assert.Equal(8, doc);
        // The callback gets what can still be read of document 8: its time, its total and
        // operationType 1.
        Assert.Equal(("2026.03.02 11:00:00", 200m, 1), ((string)info["dateTime"]!, (decimal)info["total"]!, (int)info["operationType"]!));
        Assert.Equal((1, 1, 2), (result.DocumentsUnreadable, result.DocumentsShort, result.ChecksCount));
        Assert.Equal(["7", "9"], Col(checks, "documentNumber"));
        // The remaining receipts keep their shift positions 1 and 3, leaving a gap where 8 was.
        Assert.Equal(["1", "3"], Col(checks, "shiftCheckNumber"));
    }
}
