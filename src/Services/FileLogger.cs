/*
 * Appends timestamped lines to one UTF-8 file per day, kept in a logs folder under the user's
 * application-data directory. Day files older than 90 days are deleted when a logger is
 * constructed. Logging is switched on or off by a flag file, whose state is cached in a static
 * field shared by every instance. Lines starting with the listed prefixes are written even when
 * logging is off. Each day file stops growing once it reaches 20 MB, after a single notice line is
 * added.
 */
using System.IO;
using System.Text;

namespace EvvoDex.Services;

public sealed class FileLogger
{
    private static readonly TimeSpan KeepLogsFor = TimeSpan.FromDays(90);
    private readonly object _lock = new();

    private static readonly object s_stateLock = new();
    private static bool? s_enabled;

    // Признак "лог включён" читается из файла logs/log-enabled.flag:
    // удаление файла выключает лог.

    // Служебные записи жизненно важных процессов (обновление, ночной прогон,
    // выгрузка) пишутся ВСЕГДА, даже при выключенном логе.
    private static readonly string[] AlwaysLoggedPrefixes =
        ["Сервис ККМ", "Архив чеков", "Выгрузка в Документы", "Ночной прогон", "Обновление", "Тихое обновление"];

    public string LogDirectory { get; }
    public string TodayLogPath => Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");

    public bool IsEnabled
    {
        get
        {
            lock (s_stateLock)
            {
                // The first read caches whether the flag file exists, and later reads use only the
                // cached value. A flag file created or deleted outside Toggle therefore has no
                // effect until a new process starts.
                return s_enabled ?? (s_enabled = File.Exists(EnabledFlagPath)).Value;
            }
        }
    }

    private string EnabledFlagPath => Path.Combine(LogDirectory, "log-enabled.flag");

    private void SaveEnabled(bool on)
    {
        try
        {
            if (on)
                File.WriteAllText(EnabledFlagPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            else if (File.Exists(EnabledFlagPath))
                File.Delete(EnabledFlagPath);
        }
        catch { /* флаг не критичен */ }
    }

    public FileLogger(string appFolderName = AppIdentity.DataFolder)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        LogDirectory = Path.Combine(appData, appFolderName, "logs");
        Directory.CreateDirectory(LogDirectory);
        DeleteOldLogs();
    }

    private void DeleteOldLogs()
    {
        try
        {
            var cutoff = DateTime.Now - KeepLogsFor;
            // Age is judged by last write time, not by the date in the file name.
            foreach (var file in Directory.EnumerateFiles(LogDirectory, "????-??-??.log"))
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
        }
        catch { }
    }

    public void Toggle()
    {
        bool now;
        lock (s_stateLock)
        {
            // If the state has never been read, the current value comes from the flag file before
            // it is inverted.
            now = !(s_enabled ?? File.Exists(EnabledFlagPath));
            s_enabled = now; // новое значение сразу, до записи файла
        }
        SaveEnabled(now);

        if (now)
        {
            WriteLine("=== ЛОГ ВКЛЮЧЁН ===");
        }
        else
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === ЛОГ ВЫКЛЮЧЕН ==={Environment.NewLine}";
            // Goes straight to AppendCapped because WriteLine would now drop this line, since
            // logging is already off.
            lock (_lock) AppendCapped(TodayLogPath, line);
        }
    }

    private static bool IsAlwaysLogged(string line)
    {
        foreach (var prefix in AlwaysLoggedPrefixes)
            if (line.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    public void WriteLine(string line)
    {
        // A null line is checked as empty and written as an empty message.
        if (!IsEnabled && !IsAlwaysLogged(line ?? "")) return;
        var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
        lock (_lock) AppendCapped(TodayLogPath, text);
    }

    private const long MaxDayLogBytes = 20L * 1024 * 1024;
    private string? _cappedPath;

    private void AppendCapped(string path, string text)
    {
        // Once a file is found full, later calls for it return without any disk access. A new day
        // gives a new path, so writing resumes then.
        if (_cappedPath == path) return;
        try
        {
            var info = new FileInfo(path);
            if (info.Exists && info.Length >= MaxDayLogBytes)
            {
                _cappedPath = path;
                // The limit is 20 × 1024 × 1024 = 20971520 bytes, and shifting it right by 20
                // gives the 20 shown in the notice.
                File.AppendAllText(path,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === ЛОГ ЗА ДЕНЬ ДОСТИГ {MaxDayLogBytes >> 20} МБ — до конца дня не пишется ==={Environment.NewLine}",
                    Encoding.UTF8);
                return;
            }
        }
        catch { }
        // If the size check throws, the text is still appended. A failure here reaches the caller.
        File.AppendAllText(path, text, Encoding.UTF8);
    }
}
