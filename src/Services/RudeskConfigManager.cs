/*
 * Finds an external program's numeric ID, install location and server options from TOML config
 * files under the user's AppData and LocalAppData folders. GetMyId searches a fixed list of config
 * folders, then any AppData or LocalAppData subfolder that has a config folder, and remembers the
 * folder that worked. When that fails, the caller can run the program with --get-id through
 * GetMyIdViaProcess, and its result then short-circuits later GetMyId calls. Option reads scan
 * several TOML files with regular expressions and return the first match. Option writes always go
 * to the single main TOML file.
 */
using System.Diagnostics;
using System.IO;

namespace EvvoDex.Services;

public class RudeskConfigManager
{
    private readonly string _configDir;
    /// <summary>
    /// Write target for SetOption. It is also the first file GetOption checks, so a value just
    /// written is read back before any other file's copy.
    /// </summary>
    private readonly string _mainConfigPath;
    private readonly string _config2Path;
    private readonly string _idPath;
    private readonly FileLogger? _log;

    /// <summary>
    /// Пути КОНФИГОВ, в которых есть смысл пробовать читать ID.
    /// </summary>
    private readonly string[] _allConfigDirs;
    /// <summary>
    /// Folder where an ID was last found. GetMyId re-reads it first and clears it when it stops
    /// yielding an ID.
    /// </summary>
    private string? _cachedConfigDir;
    private string? _cachedInstalledExe;  // путь к установленному exe
    /// <summary>
    /// While set, GetMyIdViaProcess returns null instead of starting another process.
    /// </summary>
    private bool _fallbackRunning;
    /// <summary>
    /// Once set, GetMyId returns it before touching any file, so an ID that appears in a config
    /// file later is not seen.
    /// </summary>
    private string? _cachedFallbackId;    // результат fallback-захвата ID
    /// <summary>
    /// Counts GetMyId calls. Only whether it is nonzero matters, through NeedsFallback.
    /// </summary>
    private int _configReadAttempts;

    public RudeskConfigManager(FileLogger? logger = null)
    {
        _log = logger;
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _configDir = Path.Combine(appData, "DORVILOR_IT_SUPPORT", "config");
        _mainConfigPath = Path.Combine(_configDir, "DORVILOR_IT_SUPPORT.toml");
        _config2Path = Path.Combine(_configDir, "DORVILOR_IT_SUPPORT2.toml");
        _idPath = Path.Combine(_configDir, "id");

        // Search order for ID and option lookups: the main folder first, then its LocalAppData
        // twin, then three more folder spellings.
        _allConfigDirs =
        [
            Path.Combine(appData, "DORVILOR_IT_SUPPORT", "config"),
            Path.Combine(localAppData, "DORVILOR_IT_SUPPORT", "config"),
            Path.Combine(appData, "RustDesk", "config"),
            Path.Combine(localAppData, "rustdesk", "config"),
            Path.Combine(localAppData, "RustDesk", "config"),
        ];
    }

    /// <summary>
    /// Возвращает ID Rudesk из конфигурации.
    /// Ищет во всех возможных местах где может быть конфиг.
    /// Если конфигов нет — возвращает null, caller должен вызвать процесс --get-id.
    /// </summary>
    public string? GetMyId()
    {
        _configReadAttempts++;

        if (!string.IsNullOrEmpty(_cachedFallbackId))
            return _cachedFallbackId;

        // The remembered folder is re-checked on every call, because its files may change between
        // calls. On a miss, the full search below runs.
        if (_cachedConfigDir is not null)
        {
            string? id = TryReadIdFromDir(_cachedConfigDir);
            if (id is not null) return id;
            _cachedConfigDir = null;
        }

        // 1. Перебираем все возможные места
        foreach (var dir in _allConfigDirs)
        {
            var id = TryReadIdFromDir(dir);
            if (id is not null) { _cachedConfigDir = dir; return id; }
        }

        // 2. Ищем любую папку с подпапкой config
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var scanPaths = new[] { appData, localAppData };
        // The first immediate subfolder of AppData, then of LocalAppData, whose config folder
        // yields an ID wins, in the order Directory.GetDirectories returns them.
        foreach (var scanPath in scanPaths)
        {
            if (!Directory.Exists(scanPath)) continue;
            try
            {
                foreach (var subDir in Directory.GetDirectories(scanPath))
                {
                    var configSubDir = Path.Combine(subDir, "config");
                    if (Directory.Exists(configSubDir))
                    {
                        var id = TryReadIdFromDir(configSubDir);
                        if (id is not null)
                        {
                            _log?.WriteLine($"Rudesk: Found ID by scan in: {configSubDir}");
                            _cachedConfigDir = configSubDir;
                            return id;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An access error on one root stops the scan of that root only; the other root is
                // still scanned.
                _log?.WriteLine($"Rudesk: scan {scanPath} access ex: {ex.Message}");
            }
        }

        _log?.WriteLine("Rudesk: ID not found in any config location");
        return null;
    }

    /// <summary>
    /// Fallback: запускает exe с аргументом --get-id.
    /// Найденный ID кэшируется и затем возвращается из GetMyId().
    /// </summary>
    public string? GetMyIdViaProcess()
    {
        // A call arriving while the flag is up returns null at once rather than waiting. The
        // finally block clears the flag on every exit path, including early returns.
        if (_fallbackRunning) return null; // не запускать повторно
        _fallbackRunning = true;
        try
        {
            var (exeCandidate, workDir) = GetBestExeForId();
            // With no installed or bundled executable there is no ID, and nothing is logged.
            if (exeCandidate is null || !File.Exists(exeCandidate)) return null;
            _log?.WriteLine($"Rudesk: Fallback --get-id using: {exeCandidate}");
            var psi = new ProcessStartInfo
            {
                FileName = exeCandidate,
                Arguments = "--get-id",
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // Standard error is drained in the background, so a child that writes much to it does
            // not block before it closes stdout.
            proc.BeginErrorReadLine();
            // ReadToEnd blocks until the child closes stdout. Only then does the 30-second wait
            // for exit start, so that timeout does not bound the read.
            string stdout = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(30000);

            // Splitting on '\n' leaves '\r' from Windows line endings, which Trim removes. The
            // first line of at least three characters that is all digits becomes the ID:
            // "123456789\r" gives "123456789", while "ID: 123" is skipped.
            var lines = stdout.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.Length < 3) continue;
                if (!trimmed.All(char.IsDigit)) continue;
                _log?.WriteLine($"Rudesk: ID (fallback): {trimmed}");
                _cachedFallbackId = trimmed;
                return trimmed;
            }
        }
        catch (Exception ex)
        {
            _log?.WriteLine($"Rudesk: Fallback --get-id failed: {ex.Message}");
        }
        finally { _fallbackRunning = false; }
        // Reached when no line qualifies or an error occurred. _cachedFallbackId keeps its
        // previous value.
        return null;
    }

    /// <summary>
    /// Можно ли использовать GetMyIdViaProcess()?
    /// Возвращает true после первой попытки чтения конфига.
    /// </summary>
    public bool NeedsFallback => _configReadAttempts >= 1;

    /// <summary>
    /// Пытается прочитать ID из конкретной папки конфига.
    /// Проверяет файл id и файлы *2.toml.
    /// </summary>
    private string? TryReadIdFromDir(string configDir)
    {
        // A missing folder returns null. Any I/O or access error below is swallowed by the empty
        // catch and also ends in null, so an unreadable folder looks like one without an ID.
        if (!Directory.Exists(configDir)) return null;
        try
        {
            // 1. Файл id (чистое число)
            var idFile = Path.Combine(configDir, "id");
            if (File.Exists(idFile))
            {
                var raw = File.ReadAllText(idFile).Trim();
                // Only non-empty, all-digit text counts. Anything else falls through to the TOML
                // files instead of returning.
                if (!string.IsNullOrEmpty(raw) && raw.All(char.IsDigit))
                {
                    _log?.WriteLine($"Rudesk: Found ID in file: {idFile} => {raw}");
                    return raw;
                }
            }

            // 2. Файл *2.toml — ищем строку id=' | id = '
            var tomlFiles = Directory.GetFiles(configDir, "*2.toml");
            foreach (var tf in tomlFiles)
            {
                // The regex matches a line starting with id = '…' anywhere in the file, across
                // sections, taking any non-empty run without quotes as the value, and the value is
                // not checked for digits. Files are tried in the order GetFiles returns them, and
                // the first match wins.
                var rawToml = File.ReadAllText(tf);
                var match = System.Text.RegularExpressions.Regex.Match(rawToml,
                    @"^id\s*=\s*'([^']+)'",
                    System.Text.RegularExpressions.RegexOptions.Multiline);
                if (match.Success)
                {
                    _log?.WriteLine($"Rudesk: Found ID in toml: {tf} => {match.Groups[1].Value}");
                    return match.Groups[1].Value;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Возвращает путь к установленному DORVILOR_IT_SUPPORT.exe, иначе к копии в engine\.
    /// </summary>
    private (string? exe, string? workDir) GetBestExeForId()
    {
        // An installed copy takes precedence over the copy in the application's engine folder. In
        // both cases the working directory is the executable's own folder.
        var installed = GetInstalledExePath();
        if (installed != null)
            return (installed, Path.GetDirectoryName(installed));
        // fallback на engine/
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var engineExe = Path.Combine(baseDir, "engine", "DORVILOR_IT_SUPPORT.exe");
        if (File.Exists(engineExe))
            return (engineExe, Path.Combine(baseDir, "engine"));
        return (null, null);
    }

    /// <summary>
    /// Ищет установленный DORVILOR_IT_SUPPORT.exe в LocalAppData.
    /// Сначала прямые пути, затем сканирует подпапки.
    /// </summary>
    public string? GetInstalledExePath()
    {
        // Кешируем — путь к установке не меняется в течение сессии
        if (_cachedInstalledExe is not null && File.Exists(_cachedInstalledExe))
            return _cachedInstalledExe;

        // Сначала DORVILOR_IT_SUPPORT, затем папки rustdesk/RustDesk.
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Fixed locations are tried in order, each with its expected executable name, and the
        // first one that exists is cached for later calls.
        var directPaths = new[]
        {
            (Path.Combine(localAppData, "DORVILOR_IT_SUPPORT"), "DORVILOR_IT_SUPPORT.exe"),
            (Path.Combine(localAppData, "rustdesk"),         "rustdesk.exe"),
            (Path.Combine(localAppData, "RustDesk"),          "rustdesk.exe"),
        };

        foreach (var (dir, exeName) in directPaths)
        {
            var exe = Path.Combine(dir, exeName);
            if (File.Exists(exe))
            {
                _log?.WriteLine($"Rudesk: Found installed exe: {exe}");
                _cachedInstalledExe = exe;
                return exe;
            }
        }

        // Последний fallback: сканируем подпапки LocalAppData.
        try
        {
            // Any LocalAppData subfolder holding the marker DLL counts as an install. The first
            // .exe there whose name does not contain "unins" is returned and cached, in the order
            // GetFiles yields them.
            foreach (var subDir in Directory.GetDirectories(localAppData))
            {
                // Папка с установкой определяется по наличию librustdesk.dll
                var dll = Path.Combine(subDir, "librustdesk.dll");
                if (File.Exists(dll))
                {
                    var exeCandidates = Directory.GetFiles(subDir, "*.exe");
                    foreach (var candidate in exeCandidates)
                    {
                        var fileName = Path.GetFileName(candidate);
                        // Пропускаем деинсталляторы
                        if (fileName.Contains("unins", StringComparison.OrdinalIgnoreCase)) continue;
                        _log?.WriteLine($"Rudesk: Found installed exe by scan: {candidate}");
                        _cachedInstalledExe = candidate;
                        return candidate;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An error anywhere in the scan ends it, and null is returned even if later folders
            // would have matched.
            _log?.WriteLine($"Rudesk: Error scanning LocalAppData: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Форматирует ID Rudesk для отображения (группы по 3 цифры).
    /// </summary>
    public static string FormatId(string id)
    {
        // Spaces are removed first, so input that is already formatted gets regrouped. Up to three
        // characters come back unchanged.
        string digits = id.Replace(" ", "");
        if (digits.Length <= 3) return digits;
        
        var groups = new List<string>();
        // Each pass takes up to three characters ending at i and inserts them at the front, so a
        // short group lands on the left. For example, "1234567" gives "1 234 567" and "123456789"
        // gives "123 456 789".
        for (int i = digits.Length; i > 0; i -= 3)
        {
            int start = Math.Max(0, i - 3);
            groups.Insert(0, digits.Substring(start, i - start));
        }
        return string.Join(" ", groups);
    }

    /// <summary>
    /// Возвращает адрес сервера из конфигурации.
    /// </summary>
    public string? GetServerAddress() => GetOption("custom-rendezvous-server");

    /// <summary>
    /// Устанавливает адрес сервера в конфигурации.
    /// </summary>
    public void SetServerAddress(string address) => SetOption("custom-rendezvous-server", address);

    /// <summary>
    /// Возвращает публичный ключ из конфигурации.
    /// </summary>
    public string? GetServerKey() => GetOption("key");

    /// <summary>
    /// Устанавливает публичный ключ в конфигурации.
    /// </summary>
    public void SetServerKey(string key) => SetOption("key", key);

    /// <summary>
    /// Возвращает адрес ретранслятора из конфигурации.
    /// </summary>
    public string? GetRelayServer() => GetOption("relay-server");

    /// <summary>
    /// Устанавливает адрес ретранслятора в конфигурации.
    /// </summary>
    public void SetRelayServer(string address) => SetOption("relay-server", address);

    /// <summary>
    /// Проверяет существует ли конфигурационный файл.
    /// </summary>
    public bool ConfigExists() => Directory.Exists(_configDir);

    /// <summary>
    /// Создает директорию конфигурации если её нет.
    /// </summary>
    public void EnsureConfigDirectory()
    {
        if (!Directory.Exists(_configDir))
        {
            Directory.CreateDirectory(_configDir);
        }
    }

    /// <summary>
    /// Применяет настройки сервера для работы с custom rendezvous/relay сервером.
    /// </summary>
    public void ApplyServerConfig(string serverAddress, string? publicKey = null, string? relayServer = null)
    {
        // The server address is always written, even if blank. Key and relay are written only when
        // non-blank, so their existing values survive. Each Set call reads and rewrites the main
        // file separately.
        EnsureConfigDirectory();
        SetServerAddress(serverAddress);
        
        if (!string.IsNullOrWhiteSpace(publicKey))
        {
            SetServerKey(publicKey);
        }
        
        if (!string.IsNullOrWhiteSpace(relayServer))
        {
            SetRelayServer(relayServer);
        }
    }

    private string? GetOption(string optionName)
    {
        // Собираем все возможные пути к конфигам
        var possibleConfigs = new List<string>();

        // Two file names are tried per folder, in _allConfigDirs order. The first file whose
        // [options] section holds the key decides the result, and later files are not consulted.
        foreach (var dir in _allConfigDirs)
        {
            possibleConfigs.Add(Path.Combine(dir, "DORVILOR_IT_SUPPORT.toml"));
            possibleConfigs.Add(Path.Combine(dir, "RustDesk.toml"));
        }

        foreach (var configPath in possibleConfigs)
        {
            if (File.Exists(configPath))
            {
                // Read errors are not caught here and reach the caller, unlike in
                // TryReadIdFromDir.
                var rawContent = File.ReadAllText(configPath);

                // Ищем в секции [options]
                var optionsMatch = System.Text.RegularExpressions.Regex.Match(rawContent,
                    @"\[options\](.*?)(\[|$)",
                    System.Text.RegularExpressions.RegexOptions.Singleline);

                // The section is the text after the first "[options]" up to the next '[' or the
                // end of the file. It is found lazily, and Singleline lets it span lines.
                if (optionsMatch.Success)
                {
                    var optionsSection = optionsMatch.Groups[1].Value;
                    var match = System.Text.RegularExpressions.Regex.Match(optionsSection,
                        "^" + System.Text.RegularExpressions.Regex.Escape(optionName) + @"\s*=\s*'([^']*)'",
                        System.Text.RegularExpressions.RegexOptions.Multiline);

                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }

                    // Пробуем без кавычек
                    match = System.Text.RegularExpressions.Regex.Match(optionsSection,
                        "^" + System.Text.RegularExpressions.Regex.Escape(optionName) + @"\s*=\s*(.+)$",
                        System.Text.RegularExpressions.RegexOptions.Multiline);

                    if (match.Success)
                    {
                        return match.Groups[1].Value.Trim();
                    }
                }
            }
        }

        return null;
    }

    private void SetOption(string optionName, string value)
    {
        // Creates the folder so the write at the end cannot fail for lack of it.
        EnsureConfigDirectory();

        // Пишем в основной конфиг DORVILOR_IT_SUPPORT.toml
        var content = File.Exists(_mainConfigPath) ? File.ReadAllText(_mainConfigPath) : "";

        // A file without the header, including a new empty one, gets "[options]" appended, so the
        // insert below has an anchor.
        if (!content.Contains("[options]"))
        {
            content += "\n[options]\n";
        }

        // The pattern matches the key at the start of any line in the file, not only inside
        // [options]. Replace rewrites every such line to key = 'value'.
        var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(optionName) + @"\s*=\s*.*$";
        var replacement = optionName + " = '" + value + "'";

        if (System.Text.RegularExpressions.Regex.IsMatch(content, pattern, System.Text.RegularExpressions.RegexOptions.Multiline))
        {
            content = System.Text.RegularExpressions.Regex.Replace(content, pattern, replacement, System.Text.RegularExpressions.RegexOptions.Multiline);
        }
        else
        {
            // Otherwise the new line is inserted right after the header and becomes the first
            // entry of the section.
            content = content.Replace("[options]", "[options]\n" + replacement);
        }

        // The whole file is rewritten in one call. The other config files that GetOption reads are
        // left unchanged.
        File.WriteAllText(_mainConfigPath, content);
    }
}
