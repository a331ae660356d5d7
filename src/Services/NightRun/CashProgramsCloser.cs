using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace EvvoDex.Services.NightRun;

/// <summary>
/// Запись об одной закрытой кассовой программе для последующего перезапуска. Запоминаем то, что разобрали из командной
/// строки процесса: полное имя файла, аргументы и рабочий каталог (папка программы).
/// </summary>
public sealed record ClosedCashProgram(
    string DisplayName,
    string ProcessName,
    string ExePath,
    string Arguments,
    string WorkingDirectory);

/// <summary>
/// Закрывает кассовые программы на компьютере кассира перед ночным прогоном.
///
/// Трогаем только процессы ТЕКУЩЕГО сеанса Windows. Службы сеанса 0 и процессы чужих сеансов (удалённый рабочий стол,
/// другой пользователь) не закрываем.
///
/// Сначала просим каждую программу закрыться, затем добиваем оставшиеся принудительно. Для «корневых» процессов
/// (родитель не кассовый) запоминаем командные строки, чтобы после ночного прогона запустить программы обратно.
/// </summary>
public static class CashProgramsCloser
{
    /// <summary>Сколько ждем после просьбы закрыться, прежде чем убиваем принудительно.</summary>
    public static readonly TimeSpan GracefulWait = TimeSpan.FromSeconds(20);

    /// <summary>Начало имени процесса (без .exe, без учёта регистра) и человеческое название кассового софта.</summary>
    internal static readonly (string Prefix, string Display)[] CashProcessPatterns =
    {
        ("1cv8", "1С:Предприятие"),
        ("1cestart", "1С:Предприятие (запуск)"),
        ("frontol", "Frontol"),
        ("xpos", "Frontol xPOS"),
        ("dto", "Драйвер торгового оборудования АТОЛ"),
        ("dpos", "платёжный драйвер кассы (dpos)"),
        ("iikofront", "iikoFront"),
        ("rk7", "r_keeper 7"),
        ("tillypad", "Tillypad"),
        ("domino", "Домино"),
    };

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Находит кассовые процессы ТЕКУЩЕГО сеанса Windows и закрывает их: сначала мягко, затем принудительно.
    /// Возвращает «корневые» программы (родитель не кассовый) для последующего перезапуска.
    /// </summary>
    public static async Task<IReadOnlyList<ClosedCashProgram>> CloseAllAsync(Action<string> log, CancellationToken ct)
    {
        var found = FindInCurrentSession(log);
        if (found.Count == 0)
        {
            log("Ночной прогон: кассовых программ не запущено.");
            return Array.Empty<ClosedCashProgram>();
        }

        var pids = found.Select(f => f.Pid).ToHashSet();
        // Worked out before anything is closed, because the command lines and parents come from
        // processes that are about to exit. A root is a process whose parent pid is not itself
        // among the cash processes found, so children started by another cash program are not
        // relaunched twice.
        var toRestart = found
            .Where(f => !pids.Contains(f.ParentPid) && !string.IsNullOrEmpty(f.ExePath))
            // один и тот же файл с той же командной строкой (несколько окон) — перезапускаем один экземпляр
            .GroupBy(f => (f.ExePath!.ToLowerInvariant(), (f.CommandLine ?? "").ToLowerInvariant()))
            .Select(g => g.First())
            .Select(f => new ClosedCashProgram(
                f.Display,
                f.Name,
                f.ExePath!,
                ExtractArguments(f.CommandLine, f.ExePath!),
                Path.GetDirectoryName(f.ExePath!) ?? ""))
            .ToList();

        log("Ночной прогон: закрываю " + string.Join(", ", found.Select(f => $"{f.Name} (pid {f.Pid})")));

        // Сначала просим каждый процесс закрыться красиво.
        foreach (var f in found)
        {
            try
            {
                using var proc = Process.GetProcessById(f.Pid);
                // Only asks; a process with no main window gets nothing here and simply waits out
                // the full interval before being killed.
                proc.CloseMainWindow();
            }
            catch
            {
                // уже ушел
            }
        }

        var until = DateTime.UtcNow + GracefulWait;
        // Polls every 500 ms and leaves early once every process is gone. Cancellation throws out
        // of Task.Delay, so the closed programs are not returned and will not be relaunched.
        while (DateTime.UtcNow < until && found.Any(f => IsAlive(f.Pid)))
            await Task.Delay(500, ct).ConfigureAwait(false);

        foreach (var f in found.Where(f => IsAlive(f.Pid)))
        {
            try
            {
                using var proc = Process.GetProcessById(f.Pid);
                // Kills the whole tree, so child processes go too, even ones whose names match no
                // cash prefix.
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(5000);
                log($"Ночной прогон: {f.Name} (pid {f.Pid}) закрыт принудительно.");
            }
            catch (Exception ex)
            {
                log($"Ночной прогон: {f.Name} (pid {f.Pid}) закрыть не удалось: {ex.Message}");
            }
        }

        // Дать ОС/1С снять блокировки файлов: маленькая пауза между закрытием программ и началом обмена.
        await Task.Delay(2000, ct).ConfigureAwait(false);
        return toRestart;
    }

    /// <summary>Перезапускает закрытые программы. Программы, чей файл не найден, пропускаются; ошибки пишутся в лог.</summary>
    public static void RestartAll(IReadOnlyList<ClosedCashProgram> programs, Action<string> log)
    {
        foreach (var p in programs)
        {
            try
            {
                if (!File.Exists(p.ExePath))
                {
                    log($"Ночной прогон: {p.DisplayName} — файл не найден, не запускаю: {p.ExePath}");
                    continue;
                }
                // The shell starts the program in the caller's session with the remembered folder
                // as working directory.
                var psi = new ProcessStartInfo(p.ExePath, p.Arguments)
                {
                    UseShellExecute = true,
                    WorkingDirectory = p.WorkingDirectory,
                };
                // Start may return null; the handle is released at once without waiting for the
                // program.
                Process.Start(psi)?.Dispose();
                log($"Ночной прогон: {p.DisplayName} запущен обратно ({p.ExePath} {p.Arguments}).");
            }
            catch (Exception ex)
            {
                log($"Ночной прогон: {p.DisplayName} — не удалось запустить обратно: {ex.Message}");
            }
        }
    }

    private sealed class Found
    {
        public string Name { get; init; } = "";
        public string Display { get; init; } = "";
        public int Pid { get; init; }
        public int ParentPid { get; init; }
        public string? ExePath { get; init; }
        public string? CommandLine { get; init; }
    }

    /// <summary>Достаёт аргументы из командной строки: «"C:\prog\prog.exe" /route» / «prog.exe /route» / путь с пробелами — и
    /// без аргументов.</summary>
    internal static string ExtractArguments(string? commandLine, string exePath)
    {
        var cmd = (commandLine ?? "").Trim();
        if (cmd.Length == 0)
            return "";
        // Quoted path: arguments are whatever follows the closing quote, e.g. "C:\prog\prog.exe"
        // /route gives /route. With no closing quote the result is empty.
        if (cmd[0] == '"')
        {
            var end = cmd.IndexOf('"', 1);
            return end < 0 ? "" : cmd[(end + 1)..].Trim();
        }
        // Unquoted path that may contain spaces: the known path is cut off whole instead of
        // splitting at the first space.
        if (cmd.StartsWith(exePath, StringComparison.OrdinalIgnoreCase))
            return cmd[exePath.Length..].Trim();
        // Last resort: everything after the first space, e.g. prog.exe /route gives /route.
        var sp = cmd.IndexOf(' ');
        return sp < 0 ? "" : cmd[(sp + 1)..].Trim();
    }

    private static List<Found> FindInCurrentSession(Action<string> log)
    {
        var result = new List<Found>();
        var ownPid = Environment.ProcessId;
        int ownSession;
        // -1 marks the session as unknown.
        try { ownSession = Process.GetCurrentProcess().SessionId; } catch { ownSession = -1; }

        // PID → (родительский PID, командная строка, путь) — одним WMI-запросом, дешевле, чем дергать каждый процесс по отдельности.
        var wmi = new Dictionary<int, (int Parent, string? CommandLine, string? ExePath)>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, CommandLine, ExecutablePath FROM Win32_Process");
            foreach (System.Management.ManagementObject o in searcher.Get())
                using (o)
                {
                    int pid = Convert.ToInt32(o["ProcessId"]);
                    wmi[pid] = (
                        Convert.ToInt32(o["ParentProcessId"]),
                        o["CommandLine"] as string,
                        o["ExecutablePath"] as string);
                }
        }
        catch (Exception ex)
        {
            log("Ночной прогон: WMI недоступен (" + ex.Message + ") — программы закрою, но перезапуск может не сработать.");
        }

        Process[] all;
        try
        {
            all = Process.GetProcesses();
        }
        catch (Exception ex)
        {
            log("Ночной прогон: список процессов не получен: " + ex.Message);
            return result;
        }

        foreach (var p in all)
            using (p)
            {
                try
                {
                    // Keeps the closer from killing its own process if its name happens to match a
                    // prefix.
                    if (p.Id == ownPid)
                        continue;
                    var name = p.ProcessName ?? "";
                    // Prefix match, so any process whose name starts with one of these letters is
                    // taken. The first matching pattern supplies the display name.
                    var pattern = CashProcessPatterns.FirstOrDefault(x => name.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase));
                    if (pattern.Prefix is null)
                        continue;
                    if (p.SessionId == 0)
                    {
                        log("Ночной прогон: " + name + " — служба Windows, не трогаю.");
                        continue;
                    }
                    // When the own session could not be read (-1) this check is skipped and only
                    // session 0 is excluded.
                    if (ownSession >= 0 && p.SessionId != ownSession)
                    {
                        log("Ночной прогон: " + name + " — в другом сеансе пользователя, не трогаю.");
                        continue;
                    }
                    // Without a WMI entry the tuple is default: parent 0 and no command line, so
                    // the process counts as a root and is relaunched without arguments.
                    wmi.TryGetValue(p.Id, out var info);
                    result.Add(new Found
                    {
                        Pid = p.Id,
                        ParentPid = info.Parent,
                        Name = name,
                        Display = pattern.Display,
                        ExePath = info.ExePath ?? TryGetImagePath(p.Id),
                        CommandLine = info.CommandLine,
                    });
                }
                catch
                {
                    // процесс завершился между переборами
                }
            }
        return result;
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch
        {
            return false;
        }
    }

    private static string? TryGetImagePath(int pid)
    {
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero)
            return null;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // On entry size holds the buffer capacity in characters. On success it holds the
            // length written, which is why the string is cut to size.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }
}
