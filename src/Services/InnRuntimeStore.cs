/*
 * Keeps one operator INN in memory, read lazily from an encrypted JSON file in the user's
 * application data folder and rewritten on each change. Reads call EnsureLoaded, which parses the
 * file only once; SetAndSave replaces the value and rewrites the file. One lock guards the value,
 * the loaded flag and all file access.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace EvvoDex.Services;

internal static class InnRuntimeStore
{
    private static readonly object _sync = new();
    private static readonly string _dir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        AppIdentity.DataFolder);

    private static readonly string _file = Path.Combine(_dir, "runtime.json");
    /// <summary>
    /// Set once the value comes from the file or a save, so later reads never touch the file again.
    /// </summary>
    private static bool _loaded;
    private static string? _currentInn;

    public static string FilePath => _file;

    public static string? GetCurrentInn()
    {
        EnsureLoaded();
        lock (_sync)
        {
            return _currentInn;
        }
    }

    public static void SetAndSave(string? inn, Action<string>? log = null)
    {
        // Strips non-digits, so " 77-07 " becomes "7707"; unlike loading, no length check is
        // applied here.
        inn = NormalizeInn(inn);
        lock (_sync)
        {
            _currentInn = string.IsNullOrWhiteSpace(inn) ? null : inn;
            // Marks the store as loaded so a later read cannot overwrite this value with older
            // file contents.
            _loaded = true;
            try
            {
                Directory.CreateDirectory(_dir);
                var dto = new InnSettingsDto { OperatorInn = _currentInn };
                string plain = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
                string blob = AesGcmCipher.Encrypt(plain, AesGcmCipher.FixedKey);
                File.WriteAllText(_file, blob);
                log?.Invoke("ИНН сохранён (зашифровано): " + _file);
            }
            catch (Exception ex)
            {
                log?.Invoke("Ошибка сохранения ИНН в JSON: " + ex.Message);
            }
        }
    }

    public static string NormalizeInn(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Null or whitespace gives an empty string, which callers treat as "no value".
        return new string(value.Where(char.IsDigit).ToArray());
    }

    private static void EnsureLoaded()
    {
        lock (_sync)
        {
            if (_loaded) return;
            try
            {
                if (!File.Exists(_file))
                {
                    _currentInn = null;
                    _loaded = true;
                    return;
                }

                string blob = File.ReadAllText(_file);
                // Text that is not recognised as encrypted is parsed as plain JSON; a null decrypt
                // result falls back to the raw text, which then usually fails to parse.
                string plain = AesGcmCipher.IsEncrypted(blob)
                    ? (AesGcmCipher.Decrypt(blob, AesGcmCipher.FixedKey) ?? blob)
                    : blob;
                var dto = JsonSerializer.Deserialize<InnSettingsDto>(plain);
                string inn = NormalizeInn(dto?.OperatorInn);
                // Only 10 or 12 digit values survive loading; anything else, or any exception,
                // leaves null.
                _currentInn = IsValidInn(inn) ? inn : null;
            }
            catch
            {
                _currentInn = null;
            }
            finally
            {
                _loaded = true;
            }
        }
    }

    private static bool IsValidInn(string inn)
    {
        return !string.IsNullOrWhiteSpace(inn) && (inn.Length == 10 || inn.Length == 12);
    }

    private sealed class InnSettingsDto
    {
        public string? OperatorInn { get; set; }
    }
}
