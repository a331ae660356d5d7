using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>Файл настроек ККТ не подошёл или ККТ не приняла настройку.</summary>
public sealed class KktSettingsBackupException : Exception
{
    public KktSettingsBackupException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Резервная копия настроек ККТ (SETTING_ID → SETTING_VALUE) в JSON и запись её обратно.
/// Получает сам объект драйвера, константы читает по имени; все вызовы идут в потоке вызывающего.
/// </summary>
public static class KktSettingsBackupService
{
    private const string BackupKind = "KktSettingsBackup";

    /// <summary>Номера настроек, которые пробуем прочитать; те, что ККТ не отдаёт, в файл не попадают.</summary>
    private const int FirstSettingId = 1;
    private const int LastSettingId = 400;

    public sealed class DeviceInfo
    {
        public int PlatformMajor { get; set; }
        public string ModelName { get; set; } = "-";
        public string Firmware { get; set; } = "-";
        public string Serial { get; set; } = "-";
    }

    public sealed class BackupFileInfo
    {
        public string Name { get; set; } = "-";
        public string Serial { get; set; } = "-";
        public string Version { get; set; } = "-";
        public int PlatformMajor { get; set; }
        public int ParamsCount => Settings.Count;
        public IReadOnlyList<KeyValuePair<int, string>> Settings { get; set; } = Array.Empty<KeyValuePair<int, string>>();
    }

    public sealed class ImportResult
    {
        /// <summary>Код commitSettings: 0 — ККТ применила настройки.</summary>
        public int ApplyResult { get; set; }
        public int ParamsChanged { get; set; }
        public int ParamsTotal { get; set; }
    }

    public static DeviceInfo ReadDeviceInfo(object driver, Action<string> log)
    {
        dynamic d = driver;
        var info = new DeviceInfo();

        d.setParam(Const(driver, "LIBFPTR_PARAM_DATA_TYPE"), Const(driver, "LIBFPTR_DT_STATUS"));
        if (Convert.ToInt32(d.queryData()) == 0)
        {
            info.ModelName = Text((string)d.getParamString(Const(driver, "LIBFPTR_PARAM_MODEL_NAME")));
            info.Serial = Text((string)d.getParamString(Const(driver, "LIBFPTR_PARAM_SERIAL_NUMBER")));
        }
        else
        {
            log($"Настройки ККТ: DT_STATUS не прочитан: {d.errorCode()} {d.errorDescription()}");
        }

        info.Firmware = ReadFirmware(driver, log);
        info.PlatformMajor = PlatformOf(info.Firmware);
        log($"ККТ: {info.ModelName}, зав. № {info.Serial}, прошивка {info.Firmware} (платформа {info.PlatformMajor}.X).");
        return info;
    }

    /// <summary>Читает все настройки ККТ и возвращает текст JSON-файла с моделью, заводским номером и прошивкой.</summary>
    public static string ExportSettings(object driver, Action<string> log, KktSnapshot? snap = null)
    {
        string model, serial, firmware;
        if (snap is not null)
        {
            model = Text(snap.ModelName);
            serial = Text(snap.SerialNumber);
            firmware = ReadFirmware(driver, log);
        }
        else
        {
            var dev = ReadDeviceInfo(driver, log);
            (model, serial, firmware) = (dev.ModelName, dev.Serial, dev.Firmware);
        }

        var settings = new List<object>();
        for (int id = FirstSettingId; id <= LastSettingId; id++)
        {
            var value = ReadSetting(driver, id);
            if (value is not null)
                settings.Add(new { Id = id, Value = value });
        }

        if (settings.Count == 0)
            throw new KktSettingsBackupException("ККТ не отдала ни одной настройки (readDeviceSetting).");

        log($"Настройки ККТ прочитаны: {settings.Count} (номера {FirstSettingId}..{LastSettingId}).");

        return JsonSerializer.Serialize(new
        {
            Kind = BackupKind,
            Created = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
            Model = model,
            Serial = serial,
            Firmware = firmware,
            Settings = settings,
        }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Разбирает файл настроек; бросает <see cref="KktSettingsBackupException"/>, если это не он.</summary>
    public static BackupFileInfo ParseBackupFile(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Kind", out var kind) || kind.ValueKind != JsonValueKind.String || kind.GetString() != BackupKind
                || !root.TryGetProperty("Settings", out var arr) || arr.ValueKind != JsonValueKind.Array)
                throw new KktSettingsBackupException("Это не файл настроек ККТ.");

            var settings = new List<KeyValuePair<int, string>>();
            foreach (var s in arr.EnumerateArray())
                settings.Add(new(s.GetProperty("Id").GetInt32(), s.GetProperty("Value").GetString()
                                 ?? throw new KktSettingsBackupException("В файле настройка без значения.")));

            if (settings.Count == 0)
                throw new KktSettingsBackupException("В файле нет ни одной настройки.");

            var version = Field(root, "Firmware");
            return new BackupFileInfo
            {
                Name = Field(root, "Model"),
                Serial = Field(root, "Serial"),
                Version = version,
                PlatformMajor = PlatformOf(version),
                Settings = settings,
            };
        }
        catch (KktSettingsBackupException) { throw; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw new KktSettingsBackupException("Файл настроек повреждён: " + ex.Message, ex);
        }
    }

    /// <summary>Записывает настройки из файла (writeDeviceSetting) и применяет их (commitSettings).</summary>
    public static ImportResult ImportSettings(object driver, BackupFileInfo info, Action<string> log, KktSnapshot? snap)
    {
        dynamic d = driver;
        int pId = Const(driver, "LIBFPTR_PARAM_SETTING_ID");
        int pValue = Const(driver, "LIBFPTR_PARAM_SETTING_VALUE");
        var result = new ImportResult { ParamsTotal = info.Settings.Count };

        log($"Импорт настроек: файл {info.Name} / {info.Serial}, касса {snap?.ModelName ?? "-"} / {snap?.SerialNumber ?? "-"}, записей {info.Settings.Count}.");

        foreach (var (id, value) in info.Settings)
        {
            var before = ReadSetting(driver, id);

            d.setParam(pId, id);
            d.setParam(pValue, value);
            if (Convert.ToInt32(d.writeDeviceSetting()) != 0)
                throw new KktSettingsBackupException($"ККТ не приняла настройку #{id} = '{value}': {d.errorCode()} {d.errorDescription()}");

            if (before != value)
            {
                result.ParamsChanged++;
                log($"Настройка #{id}: '{before}' → '{value}'.");
            }
        }

        result.ApplyResult = Convert.ToInt32(d.commitSettings());
        if (result.ApplyResult != 0)
            log($"commitSettings rc={result.ApplyResult} {d.errorCode()} {d.errorDescription()}");
        return result;
    }

    /// <summary>Значение настройки или null, если ККТ её не отдала.</summary>
    private static string? ReadSetting(object driver, int id)
    {
        dynamic d = driver;
        d.setParam(Const(driver, "LIBFPTR_PARAM_SETTING_ID"), id);
        if (Convert.ToInt32(d.readDeviceSetting()) != 0) return null;
        return (string)d.getParamString(Const(driver, "LIBFPTR_PARAM_SETTING_VALUE")) ?? "";
    }

    private static string ReadFirmware(object driver, Action<string> log)
    {
        dynamic d = driver;
        d.setParam(Const(driver, "LIBFPTR_PARAM_DATA_TYPE"), Const(driver, "LIBFPTR_DT_UNIT_VERSION"));
        d.setParam(Const(driver, "LIBFPTR_PARAM_UNIT_TYPE"), Const(driver, "LIBFPTR_UT_FIRMWARE"));
        if (Convert.ToInt32(d.queryData()) == 0)
            return Text((string)d.getParamString(Const(driver, "LIBFPTR_PARAM_UNIT_VERSION")));

        log($"Настройки ККТ: версия прошивки не прочитана: {d.errorCode()} {d.errorDescription()}");
        return "-";
    }

    /// <summary>Платформа — число до первой точки версии прошивки («5.8.100» → 5); 0 — неизвестна.</summary>
    private static int PlatformOf(string firmware)
    {
        var head = firmware.Split('.')[0].Trim();
        return int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out var major) ? major : 0;
    }

    private static string Field(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? Text(v.GetString()) : "-";

    private static string Text(string? s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();

    private static int Const(object driver, string name) =>
        Convert.ToInt32(driver.GetType().InvokeMember(name,
            BindingFlags.GetField | BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public,
            null, driver, Array.Empty<object>()), CultureInfo.InvariantCulture);
}
