/*
 * Runs GoogleSheetsKktLogService against a spreadsheet id that is new for each test instance. A
 * second SheetsService (_sheet), used through Put and Row, writes admin cells and reads back what
 * the service stored. The constructor's order matters: the generated key file is imported first,
 * then Configure enables logging to sheet KKT_INFO. Only then do the tests call
 * FindOrCreateByRnmAsync, which finds or appends the row for a register number. Later calls pass
 * that row number on to RereadActivationAsync and UpdateDeviceDataIfChangedAsync.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Tests.Helpers;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using Xunit;

namespace EvvoDex.Tests.Services;

/// <summary>The program's GoogleSheetsKktLogService on the Sheets stand-in; each test has its own data folder and spreadsheet.</summary>
public class GoogleSheetsKktLogServiceTests
{
    private readonly List<string> _log = new();
    /// <summary>
    /// A new id per instance puts every test's first register on row 2.
    /// </summary>
    private readonly string _sid = Guid.NewGuid().ToString("N");
    // The test's own client on the same store: the only writer of I, J and L2 here.
    private readonly SheetsService _sheet = new(new BaseClientService.Initializer());
    private readonly GoogleSheetsKktLogService _svc;

    public GoogleSheetsKktLogServiceTests()
    {
        // The name gets a random 8-character suffix. Another instance with another name reports no
        // key of its own, as the last test shows.
        _svc = new GoogleSheetsKktLogService("EvvoDexLite-" + Guid.NewGuid().ToString("N")[..8]);
        var keyPath = Path.Combine(TestEnvironment.NewTempDir(), "service_account.json");
        File.WriteAllText(keyPath, ServiceAccountJson());
        Assert.True(_svc.ImportServiceAccountFromFile(keyPath, deleteSource: true, _log.Add));
        Assert.True(_svc.Configure(_sid, "KKT_INFO", enabled: true, _log.Add));
    }

    private static string ServiceAccountJson()
    {
        // A fresh 2048-bit RSA key is exported as PKCS#8 PEM, so each run has a well-formed
        // private key.
        using var rsa = RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "test-project",
            ["private_key_id"] = Guid.NewGuid().ToString("N"),
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "writer@test-project.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token"
        });
    }

    /// <summary>
    /// OrgName "ООО Ромашка" is written to the sheet as "Ромашка", as the first test's row shows.
    /// </summary>
    private static KktSnapshot Snap(string rnm, int fnDays = 300) => new()
    {
        OrgName = "ООО Ромашка", Inn = "7701234567", KktRegNumber = rnm, FnDaysLeft = fnDays,
        ComPort = "COM3", Shift24hText = "Нет"
    };

    private void Put(string range, params string[] values)
    {
        var req = _sheet.Spreadsheets.Values.Update(new ValueRange { Values = new List<IList<object>> { values.Cast<object>().ToList() } }, _sid, range);
        // RAW stores the strings as typed, so Sheets does not turn the dates below into date
        // values.
        req.ValueInputOption = SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.RAW;
        req.Execute();
    }

    private List<string> Row(string range) =>
        _sheet.Spreadsheets.Values.Get(_sid, range).Execute().Values?[0].Select(v => v.ToString()!).ToList() ?? new();

    [Fact]
    public async Task NewRnm_CreatesRow_ActivatedNotSubscribed_AndIsFoundAgain()
    {
        var created = await _svc.FindOrCreateByRnmAsync("0001234567890123", Snap("0001234567890123"), _log.Add);

        Assert.NotNull(created);
        Assert.True(created.IsNewRow);
        Assert.Equal(2, created.SheetRow);
        Assert.Equal(("Да", "Нет"), (created.Activation, created.Subscription));
        Assert.Equal(new[] { "1", "Ромашка", "7701234567", "0001234567890123", "300", "Нет", "COM3", "Да" }, Row("KKT_INFO!A2:J2"));

        var found = await _svc.FindOrCreateByRnmAsync("0001234567890123", Snap("0001234567890123"), _log.Add);
        Assert.False(found.IsNewRow);
        Assert.Equal(2, found.SheetRow);
        Assert.Equal(("Да", "Нет", false), (found.Activation, found.Subscription, found.ClockTampered));
    }

    [Fact]
    public async Task AdminWrittenSubscription_IsRead_AndPcTimeAhead_SetsClockTampered()
    {
        var row = (await _svc.FindOrCreateByRnmAsync("0002", Snap("0002"), _log.Add)).SheetRow;
        var until = DateTime.Today.AddMonths(1).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        Put($"KKT_INFO!I{row}:K{row}", "Да", until, DateTime.Now.AddMinutes(10).ToString("dd.MM.yyyy HH:mm:ss"));

        var data = await _svc.FindOrCreateByRnmAsync("0002", Snap("0002"), _log.Add);
        // The service returns the end date as written and sets ClockTampered with K ahead of the
        // PC.
        Assert.Equal(("Да", until, true), (data.Subscription, data.SubscriptionEndDate, data.ClockTampered));

        var reread = await _svc.RereadActivationAsync(row, _log.Add);
        Assert.Equal(("Да", "Да", true), (reread.Activation, reread.Subscription, reread.ClockTampered));
    }

    [Fact]
    public async Task WithL2Key_CellsAreStoredEncrypted_AndReadBackPlain()
    {
        // The test creates KKT_INFO itself so it can put a key into L2 before the service writes
        // its first row.
        await _sheet.Spreadsheets.BatchUpdate(new BatchUpdateSpreadsheetRequest
        {
            Requests = new List<Request> { new() { AddSheet = new AddSheetRequest { Properties = new SheetProperties { Title = "KKT_INFO" } } } }
        }, _sid).ExecuteAsync();
        Put("KKT_INFO!L2", "ключ-лицензии");

        await _svc.FindOrCreateByRnmAsync("0003", Snap("0003"), _log.Add);
        var stored = Row("KKT_INFO!A2:H2");
        var key = AesGcmCipher.DeriveKeyFromSheetValue("ключ-лицензии");
        Assert.DoesNotContain("0003", stored);
        // With L2 set, the register number is stored encrypted in D (index 3) and decrypts with
        // the key derived from the L2 text.
        Assert.Equal("0003", AesGcmCipher.Decrypt(stored[3], key));

        var found = await _svc.FindOrCreateByRnmAsync("0003", Snap("0003"), _log.Add);
        // On a second call the row is found by its plain register number, and LicenseKey carries
        // the L2 text.
        Assert.Equal((2, "Да", "ключ-лицензии"), (found.SheetRow, found.Activation, found.LicenseKey));
    }

    [Fact]
    public async Task UpdateDeviceData_WritesOnlyWhenRegisterDataChanged()
    {
        var row = (await _svc.FindOrCreateByRnmAsync("0004", Snap("0004"), _log.Add)).SheetRow;

        // When the current and previous snapshots are equal, nothing is written. FN days 120
        // against 300 is a change, so the write happens and column E shows 120.
        Assert.False(await _svc.UpdateDeviceDataIfChangedAsync(row, Snap("0004"), Snap("0004"), false, _log.Add));
        Assert.True(await _svc.UpdateDeviceDataIfChangedAsync(row, Snap("0004", fnDays: 120), Snap("0004"), false, _log.Add));
        Assert.Equal("120", Row($"KKT_INFO!E{row}")[0]);
    }

    [Fact]
    public async Task UpdateDeviceData_Tag2108SwitchedOnAfterConnect_IsWritten()
    {
        var row = (await _svc.FindOrCreateByRnmAsync("0006", Snap("0006"), _log.Add)).SheetRow;
        // With no previous snapshot, the data is written.
        Assert.True(await _svc.UpdateDeviceDataIfChangedAsync(row, Snap("0006"), null, false, _log.Add, tag2108Enabled: false));

        // The snapshots are equal, yet turning tag2108Enabled on is a change that writes Да into
        // M. The same call again writes nothing.
        Assert.True(await _svc.UpdateDeviceDataIfChangedAsync(row, Snap("0006"), Snap("0006"), false, _log.Add, tag2108Enabled: true));
        Assert.Equal("Да", Row($"KKT_INFO!M{row}")[0]);
        Assert.False(await _svc.UpdateDeviceDataIfChangedAsync(row, Snap("0006"), Snap("0006"), false, _log.Add, tag2108Enabled: true));
    }

    [Fact]
    public async Task CorrectionStatsAndUnreadDays_CreateTheirSheetsAndRows()
    {
        var stats = new[] { new CorrectionSendArchiveService.MonthlyStats { MonthKey = "2025-03", TotalCount = 3, SuccessCount = 2, FailCount = 1, TotalAmount = 150m } };
        Assert.True(await _svc.SyncCorrectionStatsToLogAsync(Snap("0005"), stats, _log.Add));
        // TotalAmount 150 is written with two decimals as 150.00 on row 2 of KKT_LOG.
        Assert.Equal(new[] { "2025-03", "7701234567", "0005", "Ромашка", "3", "2", "1", "150.00" }, Row("KKT_LOG!A2:H2"));

        var days = new[] { new GoogleSheetsKktLogService.UnreadDayRow(new DateTime(2025, 3, 4), 2, 10, "17, 18", "не читается") };
        Assert.True(await _svc.SyncUnreadDaysAsync(Snap("0005"), days, _log.Add));
        // The day is written day-first with dots, followed by the same INN, register number and
        // name columns as the log row.
        Assert.Equal(new[] { "04.03.2025", "7701234567", "0005", "Ромашка", "2", "10", "17, 18", "не читается" }, Row("KKT_UNREAD!A2:H2"));
    }

    [Fact]
    public void ImportServiceAccount_StoresKey_MissingFileIsRefused()
    {
        var other = new GoogleSheetsKktLogService("EvvoDexLite-" + Guid.NewGuid().ToString("N")[..8]);
        // A missing file is refused and leaves this instance without a key, while _svc keeps the
        // key imported in the constructor.
        Assert.False(other.ImportServiceAccountFromFile(Path.Combine(TestEnvironment.NewTempDir(), "none.json"), false, _log.Add));
        Assert.False(other.HasServiceAccountKey());
        Assert.True(_svc.HasServiceAccountKey());
    }
}
