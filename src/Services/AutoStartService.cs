/*
 * Manages an auto-start value under the current user's Windows Run registry key, so Windows
 * launches this executable with the tray argument at sign-in. Apply either removes the value or
 * writes the quoted process path plus that argument. It writes only when the stored text differs
 * and catches every exception, passing the message to the caller's log delegate.
 */
using Microsoft.Win32;

namespace EvvoDex.Services;

public static class AutoStartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EvvoDexLite";

    /// <summary>
    /// Appended to the command line written into the Run value, so a launch from auto-start arrives
    /// with this argument.
    /// </summary>
    public const string TrayArgument = "--tray";

    public static void Apply(bool enabled, Action<string> log)
    {
        try
        {
            // OpenSubKey returns null when the key does not exist yet, so CreateSubKey is the
            // fallback that makes it.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null) return;

            if (!enabled)
            {
                // The value is deleted and logged only when a string value is present, so turning
                // auto-start off when it is already off logs nothing.
                if (key.GetValue(ValueName) is string)
                {
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                    log($"Автозапуск с Windows: выключен, запись удалена.");
                }
                return;
            }

            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;

            // The quotes keep a path with spaces as one token. Example: "C:\Program
            // Files\EvvoDexLite\EvvoDexLite.exe" --tray.
            var targetValue = $"\"{exe}\" {TrayArgument}";
            var current = key.GetValue(ValueName) as string;
            // Case-insensitive comparison means a stored path that differs only in letter case is
            // left alone, and repeated calls with the same setting neither rewrite nor log.
            if (!string.Equals(current, targetValue, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, targetValue, RegistryValueKind.String);
                log($"Автозапуск с Windows: включён — {targetValue}");
            }
        }
        catch (Exception ex)
        {
            log($"Автозапуск с Windows: не удалось изменить запись: {ex.Message}");
        }
    }
}
