/*
 * Each test gets a register from FakeKkt.ConnectAsync, whose setup lambda changes the Fptr10
 * before the connect. The test then calls KktFacade methods or the static KktChecks helpers on
 * kkt.Service, and checks both what they return and what the driver recorded in Documents,
 * Settings or SingleSettings. Tests share the process-wide log list and the settings file under
 * TestEnvironment's data folder. Connecting by IP saves the address there, and the COM-port test
 * saves a port there before ConnectAsync reads it back.
 */
using AddIn;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Tests.Helpers;
using EvvoDex.Utils;
using Xunit;

namespace EvvoDex.Tests;

/// <summary>The register jobs through KktFacade / KktChecks, as the main window runs them, on the driver stand-in.</summary>
public class KktFacadeTests
{
    private static readonly Action<string> Log = FakeKkt.Log;

    [Fact]
    public async Task ConnectByIp_ReadsSnapshot()
    {
        // FnValidTo set 100 days after today gives FnDaysLeft 100.
        var (kkt, drv, snap) = await FakeKkt.ConnectAsync(d => d.FnValidTo = DateTime.Today.AddDays(100));

        Assert.True(snap.IsConnected);
        Assert.Equal("TCP:127.0.0.1:5555", snap.ComPort);
        Assert.Equal((drv.ModelName, drv.SerialNumber), (snap.ModelName, snap.SerialNumber));
        Assert.Equal(("0000000001012345", "7701234567", "7380440700000001"), (snap.KktRegNumber, snap.Inn, snap.FnNumber));
        Assert.Equal("1.2", snap.FfdNumber);
        Assert.Equal("ЗАКРЫТА", snap.ShiftText);
        Assert.Equal(100, snap.FnDaysLeft);
        // A fresh AppSettingsStore reads the saved file, which proves that the connect saved the
        // address.
        Assert.Equal("127.0.0.1", new AppSettingsStore().Load().LastIpAddress);
    }

    [Fact]
    public async Task Ffd105Register_IsBelow11_AndItsNumberIsReadFromTheFnTag()
    {
        // A value of 2 under registration key 1209 makes the snapshot report FFD 1.05, which is
        // below both 1.1 and 1.2.
        var (kkt, _, snap) = await FakeKkt.ConnectAsync(d => d.Registration[1209] = 2);

        Assert.Equal("1.05", snap.FfdNumber);
        Assert.False(snap.IsFfd11OrHigher);
        Assert.False(snap.IsFfd12OrHigher);
        // The registration query names no number, so it comes from FN tag 1037.
        Assert.Equal("0000000001012345", KktChecks.TryReadRegistrationNumber(kkt.Service, Log));
    }

    [Fact]
    public async Task ConnectByWrongAddress_FailsAndStaysDisconnected()
    {
        var kkt = new KktFacade();
        FakeKkt.Attach(kkt.Service);

        // Port 5556 is not the driver's 5555, so the connect fails and neither the snapshot nor
        // the service is left connected.
        var snap = await kkt.ConnectByIpAsync(Log, "127.0.0.1", 5556);

        Assert.False(snap.IsConnected);
        Assert.False(kkt.Service.IsConnected);
    }

    [Fact]
    public async Task ConnectBySavedComPort_AndWrongPortFails()
    {
        var store = new AppSettingsStore();
        var s = store.Load();
        // The port is saved in lower case, yet the connect succeeds and the snapshot reports COM7.
        s.LastComPort = "com7";
        store.Save(s);
        var kkt = new KktFacade();
        FakeKkt.Attach(kkt.Service);

        var snap = await kkt.ConnectAsync(Log);

        Assert.True(snap.IsConnected);
        Assert.Equal("COM7", snap.ComPort);
        Assert.Equal("7701234567", snap.Inn);

        var other = new KktFacade();
        // This driver is set to COM9, so connecting through the saved COM7 fails.
        FakeKkt.Attach(other.Service, new Fptr10 { ComPort = "COM9" });
        Assert.False((await other.ConnectAsync(Log)).IsConnected);
        Assert.False(other.Service.IsConnected);
    }

    [Fact]
    public void ProbeByIp_ReturnsModelAndSerial_AndDisconnects()
    {
        var svc = new AtolFptr10Service();
        var drv = FakeKkt.Attach(svc);

        // A probe returns (model, serial) and disconnects again. An address the driver does not
        // answer on gives null.
        Assert.Equal((drv.ModelName, drv.SerialNumber), svc.ProbeByIp(Log, "127.0.0.1", 5555));
        Assert.False(svc.IsConnected);
        Assert.Null(svc.ProbeByIp(Log, "127.0.0.2", 5555));
    }

    [Fact]
    public async Task OpenShift_ThenZReport_ClosesWithFiscalDocuments()
    {
        var (kkt, drv, _) = await FakeKkt.ConnectAsync();

        var opened = await kkt.OpenShiftIfClosedAsync(Log);
        Assert.Equal(("Смена открыта", "ОТКРЫТА", 1), (opened.StatusText, opened.ShiftText, opened.ShiftNumber));
        // The open time must fall within the last minute, so it comes from the current clock.
        Assert.InRange(opened.ShiftOpenedAt!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Equal(FnDocType.OpenShift, drv.Documents.Single().Type);

        var closed = await kkt.CloseShiftAndRefreshAsync(Log);
        Assert.Equal(("Смена закрыта", "ЗАКРЫТА"), (closed.StatusText, closed.ShiftText));
        Assert.Equal(2, drv.Documents.Count);
        Assert.Equal(FnDocType.CloseShift, drv.Documents[1].Type);
        // The CloseShift document carries 1 in tag 1038, the same number as the shift just opened.
        Assert.Equal(1, drv.Documents[1].Tag(1038));
    }

    [Fact]
    public async Task OpenShift_RefusedWhenShiftExpired()
    {
        var (kkt, drv, snap) = await FakeKkt.ConnectAsync(d =>
        {
            d.ShiftOpen = true;
            d.ShiftNumber = 7;
            // The shift was opened 25 hours ago, past the 24-hour limit, so opening is refused and
            // no document is added.
            d.ShiftOpenedAt = DateTime.Now.AddHours(-25);
        });
        Assert.True(snap.IsShiftExpired24h);

        var after = await kkt.OpenShiftIfClosedAsync(Log);

        Assert.Equal("Не удалось открыть смену", after.StatusText);
        Assert.Empty(drv.Documents);
    }

    [Fact]
    public async Task XReportAndLastDocumentCopy_Print_AndFailWithoutPaper()
    {
        var (kkt, drv, _) = await FakeKkt.ConnectAsync();
        await kkt.OpenShiftIfClosedAsync(Log);

        Assert.True(await kkt.PrintXReportAsync(Log));
        Assert.True(await kkt.PrintLastDocumentCopyAsync(Log));
        // The X report and the copy succeed without adding a document, so only the OpenShift one
        // remains.
        Assert.Single(drv.Documents);

        drv.PaperPresent = false;
        Assert.False(await kkt.PrintXReportAsync(Log));
        Assert.Equal(44, kkt.Service.LastErrorCode);
        // The error is reset between the calls, so the second 44 must come from the copy itself
        // and not from the X report's leftover error.
        kkt.Service.ResetLastError();
        Assert.False(await kkt.PrintLastDocumentCopyAsync(Log));
        Assert.Equal(44, kkt.Service.LastErrorCode);
    }

    /// <summary>
    /// 2 × 100 plus 1 × 150 gives 350, which matches Amount, so the request's items and total
    /// agree.
    /// </summary>
    private static CorrectionReceiptRequest ImportedCorrection()
    {
        var doc = new CorrectionImportDoc
        {
            Id = "1", BaseDate = DateTime.Today.AddDays(-3), BaseNumber = "12-П", Description = "Не пробит чек",
            CauseType = CorrectionCauseType.Prescription, PaymentType = CorrectionPaymentType.Cash, Amount = 350m,
        };
        doc.Items.Add(new CorrectionImportItem { Name = "Кофе", Quantity = 2, Price = 100m, VatType = CorrectionVatType.Vat20 });
        doc.Items.Add(new CorrectionImportItem { Name = "Торт", Quantity = 1, Price = 150m, VatType = CorrectionVatType.Vat20 });
        return doc.ToRequest();
    }

    [Fact]
    public async Task CorrectionReceipt_LeavesCorrectionDocument()
    {
        var (kkt, drv, snap) = await FakeKkt.ConnectAsync();
        var req = ImportedCorrection();
        req.IsFfd12OrHigher = snap.IsFfd12OrHigher;

        Assert.True(await kkt.PrintCorrectionReceiptAsync(req, Log));

        var doc = drv.Documents.Last();
        Assert.Equal(FnDocType.Correction, doc.Type);
        Assert.Equal(350m, doc.Tag(1020));
        Assert.Equal(350m, doc.Tag(1031));
        Assert.Equal(1, doc.Tag(1054));
        Assert.Equal(1, doc.Tag(1173));
        var basis = (List<FnTag>)doc.Tag(1174)!;
        // The basis tag nests three values in this order: description, date, number.
        Assert.Equal(new object[] { "Не пробит чек", DateTime.Today.AddDays(-3), "12-П" }, basis.Select(t => t.Value));
        var items = doc.Tags.Where(t => t.Number == 1059).Select(t => (List<FnTag>)t.Value).ToList();
        Assert.Equal(new object[] { "Кофе", "Торт" }, items.Select(i => i[0].Value));
        // Each 1059 tag is a nested list whose first value is the item name. The first item's 1043
        // is 2 × 100 = 200.
        Assert.Equal(200m, items[0].Single(t => t.Number == 1043).Value);
        Assert.Contains(items[0], t => t.Number == 2108);
    }

    [Fact]
    public async Task CorrectionReceipt_WithoutPaper_FailsWithPaperOut()
    {
        var (kkt, drv, _) = await FakeKkt.ConnectAsync(d =>
        {
            d.ShiftOpen = true;
            d.ShiftOpenedAt = DateTime.Now;
            d.PaperPresent = false;
        });

        // The shift is already open, so the failure comes at the paper stage and no document is
        // recorded.
        Assert.False(await kkt.PrintCorrectionReceiptAsync(ImportedCorrection(), Log));

        Assert.Equal((44, "paper"), (kkt.Service.LastErrorCode, kkt.Service.LastErrorStage));
        Assert.Contains("Нет бумаги", LibFptrErrors.Format(kkt.Service.LastErrorCode, kkt.Service.LastErrorText));
        Assert.Empty(drv.Documents);

        // The paper runs out while the first position is printed.
        kkt.Service.ResetLastError();
        drv.PaperPresent = true;
        // The log callback turns the paper off when the line for position 1 is logged, so printing
        // fails mid-receipt. No partial document reaches Documents.
        Assert.False(await kkt.PrintCorrectionReceiptAsync(ImportedCorrection(), line =>
        {
            if (line.StartsWith("Позиция 1")) drv.PaperPresent = false;
            Log(line);
        }));

        Assert.Equal((44, "paper"), (kkt.Service.LastErrorCode, kkt.Service.LastErrorStage));
        Assert.Empty(drv.Documents);
    }

    [Fact]
    public async Task ZeroSums_DisabledThenAlreadyDisabled()
    {
        var (kkt, drv, _) = await FakeKkt.ConnectAsync();

        Assert.Equal(KktChecks.ZeroSumsDisableResult.Disabled, KktChecks.TryDisableZeroSumsPrinting(kkt.Service, Log));
        Assert.Equal("0", drv.Settings[46]);
        // The first call writes 0 to setting 46. The second call finds it already 0.
        Assert.Equal(KktChecks.ZeroSumsDisableResult.AlreadyDisabled, KktChecks.TryDisableZeroSumsPrinting(kkt.Service, Log));
    }

    [Fact]
    public async Task ToiletCode_WriteReadRemove()
    {
        var (kkt, drv, _) = await FakeKkt.ConnectAsync(d => d.Settings[184] = "Магазин «Ромашка»");

        // Setting 184 is filled in setup. The written code lands in 185 behind the ⇌ marker, and
        // removal clears 185 to 187 while 184 keeps its text.
        var (written, _) = KktChecks.TryWriteToiletCodeToCliche(kkt.Service, "4521", "", Log);
        Assert.Equal(KktChecks.ToiletCodeWriteResult.Written, written);
        Assert.Equal("4521", KktChecks.TryReadToiletCodeFromCliche(kkt.Service, Log));
        Assert.StartsWith("⇌", drv.Settings[185]);

        var (removed, _) = KktChecks.TryRemoveToiletCodeFromCliche(kkt.Service, Log);
        Assert.Equal(KktChecks.ToiletCodeWriteResult.Removed, removed);
        Assert.Equal("", KktChecks.TryReadToiletCodeFromCliche(kkt.Service, Log));
        Assert.Equal(new[] { "Магазин «Ромашка»", "", "", "" }, Enumerable.Range(184, 4).Select(i => drv.Settings[i]));
    }

    [Fact]
    public async Task AutoMeasurementUnit_EnabledInDriver()
    {
        var (kkt, drv, _) = await FakeKkt.ConnectAsync();

        Assert.True(KktChecks.TryEnableAutoMeasurementUnitInDriver(kkt.Service, Log));
        // The value lands in the driver's single settings as the string 1.
        Assert.Equal("1", drv.SingleSettings[drv.LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT]);
    }

    [Fact]
    public async Task BlockedRegister_SnapshotGivesBlockReasons()
    {
        var (kkt, _, snap) = await FakeKkt.ConnectAsync(d =>
        {
            d.Blocked = true;
            d.FnValidTo = DateTime.Today.AddDays(-2);
        });

        // The health read takes the snapshot and the service's last error. An FN valid-to date two
        // days in the past gives the blocking "Истёк срок действия ФН" reason.
        var health = new KktHealthService().ReadHealth(snap, false, kkt.Service.LastErrorCode, kkt.Service.LastErrorText);

        Assert.True(snap.IsBlocked);
        Assert.True(health.IsBlocked);
        Assert.Contains(health.BlockReasons, r => r.Severity == BlockSeverity.Blocking && r.Text.StartsWith("Истёк срок действия ФН"));
    }
}
