using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace EvvoDex.Services
{
    /// <summary>
    /// Хранитель <see cref="AppSettings"/> в файле <c>settings.json</c> в папке приложения внутри
    /// <c>ApplicationData</c>. Доступ к файлу внутри процесса упорядочен статической блокировкой,
    /// по одной на каждый путь.
    /// </summary>
    /// <remarks>
    /// Контракт: запись никогда не затирает существующий <c>settings.json</c>, если его не удалось
    /// прочитать (<see cref="AppSettings.IsReadFailure"/>). Файл с битым содержимым откладывается
    /// в сторону как <c>settings.json.bad-*</c>; хранится не более <see cref="MaxBadCopies"/> копий.
    ///
    /// Содержимое файла шифруется; файл, записанный открытым текстом, при загрузке
    /// перезаписывается в зашифрованном виде.
    ///
    /// Чтение и замена файла, упёршиеся во временную блокировку, повторяются с нарастающей паузой.
    /// </remarks>
    public sealed class AppSettingsStore
    {
        /// <summary>Блокировки по нормализованному пути файла, по одной на каждый файл.</summary>
        private static readonly ConcurrentDictionary<string, object> _locks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private const int ReadAttempts = 5;
        private const int ReplaceAttempts = 4;
        private const int MaxBadCopies = 5;

        /// <summary>Формат записи — с отступами.</summary>
        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly object _lock;
        private readonly string _path;

        /// <param name="appFolderName">Подпапка, в которую кладётся <c>settings.json</c>.</param>
        public AppSettingsStore(string appFolderName = AppIdentity.DataFolder)
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                appFolderName);
            Directory.CreateDirectory(dir);
            // The full path is the lock key, so different spellings of the same location share one
            // lock. The dictionary ignores case.
            _path = Path.GetFullPath(Path.Combine(dir, "settings.json"));

            // Одна блокировка на файл, общая для всех экземпляров хранителя в процессе.
            _lock = _locks.GetOrAdd(_path, _ => new object());
        }

        /// <summary>
        /// Загрузка настроек. Битый или недоступный файл никогда не затирается поверх:
        /// см. <see cref="AppSettings.IsReadFailure"/>.
        /// </summary>
        public AppSettings Load()
        {
            lock (_lock)
            {
                try
                {
                    return LoadCore();
                }
                catch (Exception ex)
                {
                    // Непредвиденное исключение не глотается без следа; результат помечается
                    // как непрочитанный, чтобы его не записали поверх файла.
                    TraceLine("Load EX: " + ex.Message);
                    // Any exception escaping LoadCore marks the result unsaveable, so it can never
                    // overwrite the file.
                    return new AppSettings { IsReadFailure = true };
                }
            }
        }

        /// <summary>
        /// Записывает настройки на диск. Настройки, помеченные <see cref="AppSettings.IsReadFailure"/>,
        /// не записываются.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="settings"/> — null.</exception>
        public void Save(AppSettings settings)
        {
            // The null check comes before the lock, so a null argument never takes the lock.
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            lock (_lock)
            {
                // The check is made under the lock, so it cannot interleave with a Load of the
                // same file in this process.
                if (settings.IsReadFailure)
                {
                    TraceLine("Save пропущен: settings.json не удалось прочитать, умолчания не записываю поверх него.");
                    return;
                }
                SaveInternal(settings);
            }
        }

        /// <summary>Чтение и разбор настроек.</summary>
        private AppSettings LoadCore()
        {
            string raw;
            try
            {
                if (!File.Exists(_path))
                    return new AppSettings(); // явное и однозначное отсутствие файла

                raw = ReadWithRetries();
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                // The file vanished between the existence check and the read, which counts as a
                // missing file.
                return new AppSettings();
            }
            catch (Exception ex)
            {
                TraceLine("чтение settings.json не удалось: " + ex.Message);
                return new AppSettings { IsReadFailure = true };
            }

            // Файл, записанный прежней версией, не зашифрован.
            bool isPlain = !AesGcmCipher.IsEncrypted(raw);

            AppSettings settings;
            try
            {
                settings = Parse(raw, isPlain);
            }
            catch (Exception ex)
            {
                // If the corrupt file was moved or copied aside, the defaults may be saved over
                // it. Only when neither worked does the result block saving.
                bool quarantined = QuarantineCorruptFile(ex);
                // Если битый файл отложить не удалось, затирать его нельзя.
                return new AppSettings { IsReadFailure = !quarantined };
            }

            if (isPlain)
            {
                // Файл прочитан и разобран успешно — перезаписываем его в зашифрованном виде.
                try
                {
                    // Runs inside the lock already taken by Load. A failed migration is only
                    // traced, and the parsed settings are still returned.
                    SaveInternal(settings);
                }
                catch (Exception ex)
                {
                    TraceLine("migrate-to-encrypted EX: " + ex.Message);
                }
            }
            return settings;
        }

        private static AppSettings Parse(string raw, bool isPlain)
        {
            string plain;
            if (!isPlain)
            {
                // A null from Decrypt becomes an exception, so an undecryptable file is
                // quarantined like unparsable JSON.
                plain = AesGcmCipher.Decrypt(raw, AesGcmCipher.FixedKey)
                    ?? throw new InvalidDataException("settings.json не расшифровывается.");
            }
            else
            {
                plain = raw;
            }
            // JSON consisting of the literal null deserializes to null and yields defaults.
            return JsonSerializer.Deserialize<AppSettings>(plain) ?? new AppSettings();
        }

        /// <summary>
        /// Повторяет чтение при временной ошибке ввода-вывода (файл занят другим процессом и т. п.),
        /// не более <see cref="ReadAttempts"/> попыток.
        /// </summary>
        private string ReadWithRetries()
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return File.ReadAllText(_path);
                }
                catch (Exception ex) when (attempt < ReadAttempts && IsTransientIoError(ex))
                {
                    // The sleep happens while _lock is held, so other threads in this process wait
                    // for this file.
                    Thread.Sleep(RetryDelayMs(attempt));
                }
            }
        }

        /// <summary>
        /// Откладывает битый файл в сторону как <c>settings.json.bad-*</c> (переносом, а при неудаче —
        /// копированием).
        ///
        /// Возвращает <c>false</c>, когда не удалось ни то, ни другое.
        /// </summary>
        private bool QuarantineCorruptFile(Exception reason)
        {
            string backup = _path
                + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // The name has one-second resolution, so a second corrupt file in the same second gets
            // a random suffix instead of failing the move.
            if (File.Exists(backup))
                backup += "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

            try
            {
                File.Move(_path, backup);
                TraceLine($"settings.json повреждён ({reason.Message}) — отложен как {Path.GetFileName(backup)}, беру умолчания.");
                CleanupOldBadCopies();
                return true;
            }
            catch (Exception moveEx)
            {
                try
                {
                    File.Copy(_path, backup, overwrite: false);
                    TraceLine($"settings.json повреждён ({reason.Message}) — сохранена копия {Path.GetFileName(backup)}.");
                    CleanupOldBadCopies();
                    return true;
                }
                catch (Exception copyEx)
                {
                    TraceLine(
                        $"settings.json повреждён ({reason.Message}), но отложить его не удалось: {moveEx.Message} / {copyEx.Message}");
                    return false;
                }
            }
        }

        /// <summary>Оставляет не более <see cref="MaxBadCopies"/> самых новых копий <c>*.bad-*</c>.</summary>
        private void CleanupOldBadCopies()
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (string.IsNullOrEmpty(dir))
                    return;

                // The yyyyMMdd-HHmmss stamp sorts as a string in time order, so after a descending
                // sort Skip leaves the five newest copies. Per-file delete failures are ignored.
                foreach (var stale in Directory.GetFiles(dir, Path.GetFileName(_path) + ".bad-*")
                                               .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase)
                                               .Skip(MaxBadCopies))
                {
                    try
                    {
                        File.Delete(stale);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void SaveInternal(AppSettings settings)
        {
            var raw = JsonSerializer.Serialize(settings, _writeOptions);
            var content = AesGcmCipher.Encrypt(raw, AesGcmCipher.FixedKey);
            WriteAtomic(content);
        }

        /// <summary>
        /// Запись так, чтобы файл не оставался записанным наполовину: сначала пишется и сбрасывается
        /// на диск временный <c>settings.json.tmp</c>, затем он заменяет собой <c>settings.json</c>.
        /// </summary>
        private void WriteAtomic(string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var tmp = _path + ".tmp";
            try
            {
                // FileShare.None keeps others from opening the temporary file while it is written.
                // WriteThrough and Flush(true) push the data to disk before the replace.
                using (var stream = new FileStream(
                    tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // Written without a byte-order mark.
                    var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(flushToDisk: true);
                }

                ReplaceWithRetries(tmp);
            }
            finally
            {
                try
                {
                    // After a successful Replace or Move the temporary file no longer exists. This
                    // cleanup matters only when writing or replacing failed.
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                }
            }
        }

        private void ReplaceWithRetries(string tmp)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // File.Replace needs an existing destination, so the first write uses a move
                    // instead.
                    if (File.Exists(_path))
                        File.Replace(tmp, _path, null, ignoreMetadataErrors: true);
                    else
                        File.Move(tmp, _path);
                    return;
                }
                catch (Exception ex) when (attempt < ReplaceAttempts && IsTransientIoError(ex))
                {
                    Thread.Sleep(RetryDelayMs(attempt));
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                {
                    // Замена не удалась — перезаписываем файл копированием.
                    TraceLine($"File.Replace не удался ({ex.Message}) — перезаписываю копированием.");
                    // Reached after a non-transient error or when a transient one persists on the
                    // last attempt, because the first filter is then false. If this copy also
                    // throws, the exception leaves Save.
                    File.Copy(tmp, _path, overwrite: true);
                    return;
                }
            }
        }

        /// <summary>
        /// Ошибка, которая может пройти при повторе. <see cref="FileNotFoundException"/>,
        /// <see cref="DirectoryNotFoundException"/>, <see cref="PathTooLongException"/> и
        /// <see cref="DriveNotFoundException"/> временными не считаются.
        /// </summary>
        private static bool IsTransientIoError(Exception ex)
            => ex is UnauthorizedAccessException
                || (ex is IOException
                    && !(ex is FileNotFoundException)
                    && !(ex is DirectoryNotFoundException)
                    && !(ex is PathTooLongException)
                    && !(ex is DriveNotFoundException));

        /// <summary>
        /// Pause doubles from 30 ms and stops growing at 240 ms: attempts 1, 2, 3, 4+ wait 30, 60,
        /// 120, 240 ms. A failed read therefore waits at most 450 ms in total, and a failed replace
        /// at most 210 ms.
        /// </summary>
        private static int RetryDelayMs(int attempt) => 30 << Math.Min(attempt - 1, 3);

        private static void TraceLine(string message)
        {
            Trace.WriteLine("AppSettingsStore: " + message);
        }
    }
}
