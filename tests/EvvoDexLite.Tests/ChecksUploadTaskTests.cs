/*
 * Tests ChecksUploadTask.RunSync, which saves finished days from the FN into one JSON file per day
 * under ArchiveDir(rnm). It also tests CollectUnreadDays, DocumentsChecksExport.MirrorArchive and
 * ExportTodayToDocuments. Each test connects FakeKkt with the same seeded FN and uses its own
 * register number, so each test's archive lives in a separate folder. The cases cover a first and
 * a repeated run, a shift open since yesterday, a receipt readable only in short form, a stop time
 * already passed, and mirroring plus today's export.
 */
using System.Text.Json.Nodes;
using AddIn;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Tests.Helpers;
using Xunit;

namespace EvvoDex.Tests;

/// <summary>The FN day archive (night run, "Выгрузка в Документы") on the driver stand-in's FN.</summary>
public class ChecksUploadTaskTests
{
    private static readonly DateTime Today = DateTime.Today, Yesterday = Today.AddDays(-1);

    // One shift a day: the day before yesterday — receipts ФД 3, 4; yesterday — ФД 7, 8; today — ФД 11, shift open.
    private static void Seed(Fptr10 d)
    {
        d.AddDocument(FnDocType.Registration, Today.AddDays(-2).AddHours(8));
        // Day runs from two days back to today while shift counts from 1 to 3, so each day opens
        // its own shift with that number.
        for (int day = -2, shift = 1; day <= 0; day++, shift++)
        {
            var at = Today.AddDays(day).AddHours(9);
            d.AddDocument(FnDocType.OpenShift, at, new FnTag(1038, shift));
            // Past days get two receipts and today gets one. The last byte of tag 1077 varies with
            // r, so the receipts of a day differ.
            for (int r = 1; r <= (day < 0 ? 2 : 1); r++)
                d.AddDocument(FnDocType.Receipt, at.AddMinutes(r), new(1054, 1), new(1020, 100m), new(1031, 100m),
                    new(1077, new byte[] { 0, 0, 0, 0, 0, (byte)r }),
                    new(1059, new List<FnTag> { new(1030, "Товар"), new(1079, 100m), new(1023, 1m), new(1043, 100m), new(1199, 6) }));
            // Only past shifts are closed and today's stays open; the first run then saves just
            // the two past days.
            if (day < 0) d.AddDocument(FnDocType.CloseShift, at.AddHours(10), new FnTag(1038, shift));
        }
    }

    private static ChecksUploadTask.SyncResult Sync(KktFacade kkt, string rnm, DateTime? stopAt = null, DateTime? openShiftSince = null) =>
        ChecksUploadTask.RunSync(kkt.Service, rnm, "7380440700000001", TimeSpan.Zero, FakeKkt.Log, default, "7701234567", "г. Москва",
            "Магазин", stopAt: stopAt, noConnect: true, openShiftSince: openShiftSince);

    private static JsonNode DayFile(string rnm, DateTime day) => JsonNode.Parse(File.ReadAllText(Path.Combine(
        ChecksUploadTask.ArchiveDir(rnm), day.ToString("yyyy-MM-dd") + ".json")))!;

    [Fact]
    public async Task FirstRun_SavesFinishedDays_SecondRunNothingNew()
    {
        var (kkt, _, _) = await FakeKkt.ConnectAsync(Seed);

        var first = Sync(kkt, "101");
        Assert.Equal((true, 2, 4, true, 0), (first.FirstRun, first.DaysSaved, first.ChecksCount, first.YesterdayReady, first.DocumentsUnreadable));
        Assert.Equal(["7", "8"], DayFile("101", Yesterday)["Checks"]!.AsArray().Select(c => (string)c!["documentNumber"]!));
        Assert.Empty(DayFile("101", Yesterday)["unread"]!.AsArray());

        var second = Sync(kkt, "101");
        // The second run finds both days already archived, saves none and still reports yesterday
        // ready.
        Assert.Equal((false, 0, true), (second.FirstRun, second.DaysSaved, second.YesterdayReady));
    }

    [Fact]
    public async Task ShiftOpenSinceYesterday_KeepsYesterdayOut()
    {
        var (kkt, _, _) = await FakeKkt.ConnectAsync(Seed);

        // With the shift counted as open since yesterday morning, only the day before yesterday is
        // saved and no file for yesterday is written.
        var sync = Sync(kkt, "102", openShiftSince: Yesterday.AddHours(9));

        Assert.Equal((1, false), (sync.DaysSaved, sync.YesterdayReady));
        Assert.False(File.Exists(Path.Combine(ChecksUploadTask.ArchiveDir("102"), Yesterday.ToString("yyyy-MM-dd") + ".json")));
    }

    [Fact]
    public async Task UnreadableReceipt_MakesItsDayIncomplete_UntilALaterRunReadsIt()
    {
        var (kkt, d, _) = await FakeKkt.ConnectAsync(Seed);
        // Document 8 is then readable only in short form.
        d.ShortOnlyDocuments.Add(8);

        var sync = Sync(kkt, "103");
        Assert.Equal([Yesterday], sync.IncompleteDays);
        Assert.Equal((1, false), (sync.DocumentsUnreadable, sync.YesterdayReady));
        Assert.Equal("8", (string)DayFile("103", Yesterday)["unread"]![0]!["documentNumber"]!);
        var row = Assert.Single(ChecksUploadTask.CollectUnreadDays("103", FakeKkt.Log));
        Assert.Equal((Yesterday, 1, 1, "8"), (row.Date, row.UnreadCount, row.ChecksCount, row.Documents));

        d.ShortOnlyDocuments.Clear();
        var again = Sync(kkt, "103");
        // The rerun saves yesterday again with a ChecksCount of 1. Afterward the day file lists
        // both 7 and 8, and no unread days remain.
        Assert.Equal((1, 1, 0, true), (again.DaysSaved, again.ChecksCount, again.DocumentsUnreadable, again.YesterdayReady));
        Assert.Equal(["7", "8"], DayFile("103", Yesterday)["Checks"]!.AsArray().Select(c => (string)c!["documentNumber"]!));
        Assert.Empty(ChecksUploadTask.CollectUnreadDays("103", FakeKkt.Log));
    }

    [Fact]
    public async Task StopAtPast_StopsByBudget_SavesNothing()
    {
        var (kkt, _, _) = await FakeKkt.ConnectAsync(Seed);

        // A stop time a minute in the past makes the run stop on budget before saving anything.
        // Both finished days are left, and the archive folder is not even created.
        var sync = Sync(kkt, "104", stopAt: DateTime.Now.AddMinutes(-1));

        Assert.Equal((true, false, 0, 2), (sync.StoppedByBudget, sync.StoppedByUser, sync.DaysSaved, sync.DaysLeft));
        Assert.False(Directory.Exists(ChecksUploadTask.ArchiveDir("104")));
    }

    [Fact]
    public async Task MirrorArchive_CopiesNewDaysOnce_TodayGoesToItsFile()
    {
        var (kkt, _, _) = await FakeKkt.ConnectAsync(Seed);
        Sync(kkt, "105");

        var summary = DocumentsChecksExport.MirrorArchive("105", FakeKkt.Log);
        Assert.StartsWith(TestEnvironment.Root, summary.Folder);
        // The mirror goes to DirFor(rnm) inside the test root and writes one file per archived
        // day; a second call writes none.
        Assert.Equal((DocumentsChecksExport.DirFor("105"), 2, 2), (summary.Folder, summary.DaysWithChecks, summary.FilesWritten));
        Assert.True(File.Exists(Path.Combine(summary.Folder, Yesterday.ToString("yyyy-MM-dd") + ".json")));
        Assert.Equal(0, DocumentsChecksExport.MirrorArchive("105", FakeKkt.Log).FilesWritten);

        // ExportTodayToDocuments reads the open shift's single receipt 11 and writes it to today's
        // file in the same folder.
        var today = ChecksUploadTask.ExportTodayToDocuments(kkt.Service, new KktIdentity("105", "7701234567", "7380440700000001", "г. Москва", "ОФД"),
            FakeKkt.Log, null, default);
        Assert.Equal((1, 0, true), (today.ChecksCount, today.DocumentsUnreadable, today.Written));
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(summary.Folder, Today.ToString("yyyy-MM-dd") + ".json")))!;
        Assert.Equal("11", (string)file["Checks"]![0]!["documentNumber"]!);
    }
}
