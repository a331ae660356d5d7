/*
 * Checks that MigrateFromFullVersion copies the full version's data folder into the lite folder on
 * first start and leaves the lite data alone on any later call. The first call must carry over
 * settings.json, the secrets and fn-checks subfolders and inn-cache.json but not an unrelated
 * file, and must report once through the log callback. The second call comes after both folders
 * have changed, and it must copy nothing and log nothing.
 */
using EvvoDex.Tests.Helpers;
using Xunit;

namespace EvvoDex.Tests;

public class AppIdentityTests
{
    [Fact]
    public void First_start_takes_over_full_version_data_once()
    {
        var full = Path.Combine(TestEnvironment.AppData, AppIdentity.FullVersionDataFolder);
        var lite = Path.Combine(TestEnvironment.AppData, AppIdentity.DataFolder);
        // Removing the lite folder makes the first call see a fresh start.
        if (Directory.Exists(lite)) Directory.Delete(lite, true);
        Directory.CreateDirectory(Path.Combine(full, "secrets"));
        Directory.CreateDirectory(Path.Combine(full, "fn-checks", "0001234567012345"));
        File.WriteAllText(Path.Combine(full, "settings.json"), "{\"a\":1}");
        File.WriteAllText(Path.Combine(full, "secrets", "sa.bin"), "key");
        File.WriteAllText(Path.Combine(full, "fn-checks", "0001234567012345", "2026-01-01.json"), "[]");
        File.WriteAllText(Path.Combine(full, "inn-cache.json"), "{}");
        File.WriteAllText(Path.Combine(full, "notes.txt"), "x");

        var log = new List<string>();
        AppIdentity.MigrateFromFullVersion(log.Add);

        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(lite, "settings.json")));
        Assert.True(File.Exists(Path.Combine(lite, "secrets", "sa.bin")));
        Assert.True(File.Exists(Path.Combine(lite, "fn-checks", "0001234567012345", "2026-01-01.json")));
        Assert.True(File.Exists(Path.Combine(lite, "inn-cache.json")));
        // notes.txt is not one of the carried-over items, so it stays behind.
        Assert.False(File.Exists(Path.Combine(lite, "notes.txt")));
        Assert.Single(log);

        File.WriteAllText(Path.Combine(lite, "settings.json"), "{\"lite\":true}");
        File.WriteAllText(Path.Combine(full, "settings.json"), "{\"a\":2}");
        File.WriteAllText(Path.Combine(full, "secrets", "sa.bin"), "other");
        AppIdentity.MigrateFromFullVersion(log.Add);

        Assert.Equal("{\"lite\":true}", File.ReadAllText(Path.Combine(lite, "settings.json")));
        Assert.Equal("key", File.ReadAllText(Path.Combine(lite, "secrets", "sa.bin")));
        Assert.Single(log);
    }
}
