using System;
using System.IO;

namespace EvvoDex.Services;

/// <summary>
/// Секрет (JSON ключа сервисного аккаунта Google) в файле <c>%APPDATA%\&lt;папка&gt;\secrets\&lt;файл&gt;</c>,
/// зашифрованный <see cref="AesGcmCipher"/> тем же ключом, что settings.json и ИНН.
/// Папку secrets переносит <see cref="AppIdentity.MigrateFromFullVersion"/>.
/// </summary>
public sealed class SecureSecretStore
{
    private readonly string _path;

    public SecureSecretStore(string appFolderName, string fileName)
    {
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            appFolderName, "secrets", fileName);
    }

    public bool Exists() => File.Exists(_path);

    public bool SavePlainText(string text, Action<string>? log)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, AesGcmCipher.Encrypt(text, AesGcmCipher.FixedKey));
            log?.Invoke("Секрет сохранён (зашифровано): " + _path);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("Ошибка сохранения секрета: " + ex.Message);
            return false;
        }
    }

    /// <summary>Null, с записью в лог, если файла нет или он не расшифровывается.</summary>
    public string? LoadPlainText(Action<string>? log)
    {
        try
        {
            if (!File.Exists(_path))
            {
                log?.Invoke("Секрет не найден: " + _path);
                return null;
            }

            var plain = AesGcmCipher.Decrypt(File.ReadAllText(_path), AesGcmCipher.FixedKey);
            if (plain == null)
                log?.Invoke("Секрет не расшифровывается: " + _path);
            return plain;
        }
        catch (Exception ex)
        {
            log?.Invoke("Ошибка чтения секрета: " + ex.Message);
            return null;
        }
    }
}
