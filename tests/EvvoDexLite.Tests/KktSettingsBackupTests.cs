/*
 * Runs the settings backup round trip on the driver from kkt.Service.GetDriver(). ExportSettings
 * produces JSON, ParseBackupFile reads it into backup info, and ImportSettings writes back what
 * differs. Text that is not a backup must throw.
 */
using EvvoDex.Services;
using EvvoDex.Tests.Helpers;
using Xunit;

namespace EvvoDex.Tests;

/// <summary>"Экспорт / Импорт настроек ККТ" as MainViewModel runs them, on the driver stand-in.</summary>
public class KktSettingsBackupTests
{
    private static readonly Action<string> Log = FakeKkt.Log;

    [Fact]
    public async Task Export_ParsesBackWithModelSerialPlatformAndSettings()
    {
        var (kkt, drv, snap) = await FakeKkt.ConnectAsync(d => d.Settings[184] = "ООО «Ромашка»");

        var info = KktSettingsBackupService.ParseBackupFile(KktSettingsBackupService.ExportSettings(kkt.Service.GetDriver(), Log, snap));
        // Exported without a snapshot, the model, serial and platform are read from the device
        // itself, and they match the export that used the snapshot.
        var fromDevice = KktSettingsBackupService.ParseBackupFile(KktSettingsBackupService.ExportSettings(kkt.Service.GetDriver(), Log));

        Assert.Equal((drv.ModelName, drv.SerialNumber, "5.8.100", 5), (info.Name, info.Serial, info.Version, info.PlatformMajor));
        Assert.Equal(drv.Settings.Count, info.ParamsCount);
        Assert.Contains(new KeyValuePair<int, string>(184, "ООО «Ромашка»"), info.Settings);
        Assert.Equal((info.Name, info.Serial, info.PlatformMajor), (fromDevice.Name, fromDevice.Serial, fromDevice.PlatformMajor));
    }

    [Fact]
    public async Task Import_RestoresChangedSettingsAndApplies()
    {
        var (kkt, drv, snap) = await FakeKkt.ConnectAsync();
        var json = KktSettingsBackupService.ExportSettings(kkt.Service.GetDriver(), Log, snap);
        drv.Settings[46] = "0";
        // Both values are changed after the export, so exactly these two settings differ from the
        // backup.
        drv.Settings[190] = "Код от туалета: 1234";

        var info = KktSettingsBackupService.ParseBackupFile(json);
        Assert.Equal(info.PlatformMajor, KktSettingsBackupService.ReadDeviceInfo(kkt.Service.GetDriver(), Log).PlatformMajor);
        var result = KktSettingsBackupService.ImportSettings(kkt.Service.GetDriver(), info, Log, snap);

        // The apply result is 0, two of all the exported settings are changed, and both get their
        // original values back.
        Assert.Equal((0, 2, info.ParamsCount), (result.ApplyResult, result.ParamsChanged, result.ParamsTotal));
        Assert.Equal(("1", ""), (drv.Settings[46], drv.Settings[190]));
    }

    [Fact]
    public void ParseBackupFile_RefusesWhatIsNotABackup()
    {
        // A JSON object of another shape and plain text both throw KktSettingsBackupException.
        Assert.Throws<KktSettingsBackupException>(() => KktSettingsBackupService.ParseBackupFile("{\"Ofd\": {}, \"Checks\": []}"));
        Assert.Throws<KktSettingsBackupException>(() => KktSettingsBackupService.ParseBackupFile("settings"));
    }
}
