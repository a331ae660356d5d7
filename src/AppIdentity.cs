using System;
using System.IO;

namespace EvvoDex;

/// <summary>
/// Идентичность Lite-варианта: собственный каталог данных, mutex единственного экземпляра,
/// имя ярлыка, манифест обновлений и имя exe.
/// </summary>
public static class AppIdentity
{
    /// <summary>Собственный каталог данных (соседний с полной EvvoDex): settings.json, secrets, fn-checks.</summary>
    public const string DataFolder = "EvvoDexLite";
    /// <summary>Каталог данных полной версии — источник переноса настроек при первом запуске Lite.</summary>
    public const string FullVersionDataFolder = "EvvoDex";
    /// <summary>
    /// This is the same value as App.MutexName, which App keeps as its own copy. Both must change
    /// together, or single-instance detection splits.
    /// </summary>
    public const string MutexName = @"Global\EvvoDexLite_SingleInstance_F3A7B2";
    public const string DisplayName = "КТО: Z-отчеты и выручка Lite";
    /// <summary>
    /// This is the same text as App.ShortcutName, including the double space. A mismatch would
    /// create a second shortcut.
    /// </summary>
    public const string ShortcutFileName = "КТО  Z-отчеты и выручка Lite.lnk";

    /// <summary>Манифест обновлений Lite-версии.</summary>
    public const string UpdateManifestFileName = "update-lite.json";

    /// <summary>Имя главного exe Lite-версии.</summary>
    public const string UpdateExeFileName = "EvvoDexLite.exe";

    /// <summary>Перенос настроек, секретов и локальных кэшей из папки полной версии
    /// при первом запуске Lite. Безопасно повторять: существующие файлы Lite не затираются.</summary>
    public static void MigrateFromFullVersion(Action<string>? log)
    {
        try
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string liteDir = Path.Combine(root, DataFolder);
            string fullDir = Path.Combine(root, FullVersionDataFolder);
            // settings.json in the Lite folder is the marker. Once it exists, migration never runs
            // again.
            if (File.Exists(Path.Combine(liteDir, "settings.json")) || !File.Exists(Path.Combine(fullDir, "settings.json")))
                return;

            Directory.CreateDirectory(liteDir);
            // After this copy succeeds, later starts skip migration. A failure in the steps below
            // is not retried.
            File.Copy(Path.Combine(fullDir, "settings.json"), Path.Combine(liteDir, "settings.json"), overwrite: false);
            foreach (var sub in new[] { "secrets", "fn-checks" })
                CopyTree(Path.Combine(fullDir, sub), Path.Combine(liteDir, sub));
            // Only top-level *.json files are copied here. settings.json already exists by now and
            // is skipped.
            foreach (var cache in Directory.GetFiles(fullDir, "*.json"))
            {
                var target = Path.Combine(liteDir, Path.GetFileName(cache));
                if (!File.Exists(target)) File.Copy(cache, target);
            }

            log?.Invoke("Перенесены настройки полной версии: " + fullDir + " → " + liteDir);
        }
        catch (Exception ex)
        {
            log?.Invoke("Перенос настроек полной версии EX: " + ex.Message);
        }
    }

    /// <summary>
    /// The copy is recursive and never overwrites a file. A missing source folder is ignored.
    /// </summary>
    private static void CopyTree(string src, string dst)
    {
        if (!Directory.Exists(src)) return;
        Directory.CreateDirectory(dst);
        foreach (var file in Directory.GetFiles(src))
        {
            var target = Path.Combine(dst, Path.GetFileName(file));
            if (!File.Exists(target)) File.Copy(file, target);
        }
        foreach (var sub in Directory.GetDirectories(src))
            CopyTree(sub, Path.Combine(dst, Path.GetFileName(sub)));
    }
}
