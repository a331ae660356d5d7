/*
 * Keeps one row per KKT in the main worksheet of a Google spreadsheet, matched by RNM in column D,
 * and also writes per-day unread-check rows to KKT_UNREAD and monthly correction statistics to
 * KKT_LOG. Each public operation that calls the Sheets API loads settings, waits on the
 * single-slot _sync semaphore, gets a reused SheetsService from EnsureClient and sends its row
 * data as one batch of ranges. Values are encrypted with a key derived from cell L2 of the main
 * worksheet when that cell has text, and written as plain text otherwise. The raw L2 text and its
 * derived key are cached together for five minutes and shared by every operation. Building a
 * client first measures the offset between the local clock and the server clock. When that offset
 * is two minutes or more, tokens are signed by a corrected clock. The row number that
 * FindOrCreateByRnmAsync returns is the sheetRow that UpdateDeviceDataIfChangedAsync and
 * RereadActivationAsync take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Json;
using Google.Apis.Services;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.Services
{
    /// <summary>
    /// Instance state (cached client, header-check markers, last-written values, L2 cache) is
    /// shared by all methods. Each public method that calls the Sheets API waits on _sync first, so
    /// calls on one instance reach the spreadsheet one at a time.
    /// </summary>
    public sealed class GoogleSheetsKktLogService
    {
        // Допуск на погрешность часов: если разница меньше — часы считаются корректными.
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

        // Форматы даты для парсинга времени ПК из ячейки Google Sheets
        private static readonly string[] DateFormats = new[]
        {
            "dd.MM.yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm",
            "dd.MM.yyyy",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd"
        };

        /// <summary>
        /// Loaded afresh at the start of each operation, so a change saved by Configure applies to
        /// the very next call without rebuilding anything.
        /// </summary>
        private readonly AppSettingsStore _settingsStore;
        /// <summary>
        /// Holds the service account JSON in the file gcp_sa_key.bin. EnsureClient loads it on
        /// every call and compares its fingerprint with _serviceKeyFingerprint.
        /// </summary>
        private readonly SecureSecretStore _secretStore;

        // Защита от одновременных операций с таблицей
        private readonly SemaphoreSlim _sync = new SemaphoreSlim(1, 1);

        // SheetsService переиспользуется: пересоздать его означало бы заново читать и
        // парсить JSON ключа на каждую операцию.
        private SheetsService _service;
        /// <summary>
        /// Fingerprint of the JSON that _service was built from. When the stored key gives a
        /// different fingerprint, EnsureClient builds a new client.
        /// </summary>
        private string _serviceKeyFingerprint;
        /// <summary>
        /// The "sid::ws" pair whose main worksheet and A-O header were last verified.
        /// EnsureSheetAndHeaderAsync skips all its requests while this matches, and setting it to
        /// null forces the next check.
        /// </summary>
        private string _headersEnsuredKey;
        /// <summary>
        /// Becomes true on the first UpdateDeviceDataIfChangedAsync call that receives a license
        /// key, so that call writes even when no device data changed. Later calls on this instance
        /// no longer force a write for that reason.
        /// </summary>
        private bool _encryptedOnce;
        /// <summary>
        /// Full O-column text last written, timestamp included. Change detection compares it with
        /// the timestamps stripped by KktBlockReasons.StripTimestamp.
        /// </summary>
        private string _lastWrittenBlockStatus;
        /// <summary>
        /// Last ID written to column N, either by row creation or by an update. Passing the same ID
        /// again does not by itself trigger a write.
        /// </summary>
        private string _lastWrittenRudeskId;
        /// <summary>The 2108 state last written to M, so a switch after connecting is written too.</summary>
        private bool? _lastWrittenTag2108;
        /// <summary>
        /// Starting at DateTime.MinValue makes the one-hour age test true, so the first non-null
        /// block status on this instance is always written.
        /// </summary>
        private DateTime _lastBlockWriteAt = DateTime.MinValue;

        // Заголовок основного листа, колонки A-O.
        private static readonly string[] Header = new[]
        {
            "№", "Юр лицо", "ИНН", "РНМ", "Остаток ФН", "Смена истекла", "Порт",
            "Активация", "Подписка", "Срок подписки до", "Время ПК", "", "Тег 2108", "RustDesk ID",
            "Блокировка ККМ"
        };

        // Старее этого окна записанная причина считается устаревшей, даже если ККМ
        // с тех пор не пробил ни одного чека.
        private static readonly TimeSpan BlockStatusMaxAge = TimeSpan.FromHours(1);

        // Кэш L2-ключа: ключ не меняется внутри сессии, поэтому кэшируем 5 минут.
        private string _l2RawCache;
        /// <summary>
        /// Key derived from the cached raw L2 text. It is null when L2 is empty, and
        /// GetGlobalAesKeyAsync then treats the cache as a miss and reads L2 again.
        /// </summary>
        private byte[] _l2KeyCache;
        /// <summary>
        /// The "sid::ws" pair the cached L2 values came from. A request for another spreadsheet or
        /// worksheet is a miss and replaces the cache.
        /// </summary>
        private string _l2CacheKey;
        /// <summary>
        /// Expiry in UTC. Both L2 readers set it to the read time plus L2CacheTtl.
        /// </summary>
        private DateTime _l2CacheUntil;
        private static readonly TimeSpan L2CacheTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Settings and the secret file share the folder name passed here.
        /// </summary>
        public GoogleSheetsKktLogService(string appFolderName = "EvvoDexLite")
        {
            _settingsStore = new AppSettingsStore(appFolderName);
            _secretStore = new SecureSecretStore(appFolderName, "gcp_sa_key.bin");
        }

        /// <summary>
        /// Delegates to the secret store's Exists check. The JSON is not parsed here, so a bad key
        /// only shows up when EnsureClient builds a client.
        /// </summary>
        public bool HasServiceAccountKey() => _secretStore.Exists();

        /// <summary>
        /// Reduces the spreadsheet reference to a bare ID, replaces a blank worksheet name with
        /// KKT_INFO, and saves the three values. When no ID can be extracted, nothing is saved and
        /// false is returned. Other settings loaded from the store are written back as loaded.
        /// </summary>
        public bool Configure(string spreadsheetIdOrUrl, string worksheetName, bool enabled, Action<string> log = null)
        {
            var id = ExtractSpreadsheetId(spreadsheetIdOrUrl);
            if (string.IsNullOrWhiteSpace(id))
            {
                log?.Invoke("Google Sheets: не удалось извлечь SpreadsheetId.");
                return false;
            }

            var settings = _settingsStore.Load();
            settings.GoogleSpreadsheetId = id;
            settings.GoogleWorksheetName = string.IsNullOrWhiteSpace(worksheetName) ? "KKT_INFO" : worksheetName.Trim();
            settings.GoogleSheetsEnabled = enabled;
            _settingsStore.Save(settings);
            log?.Invoke($"Google Sheets: конфигурация сохранена. SpreadsheetId={id}, лист={settings.GoogleWorksheetName}, enabled={enabled}");
            return true;
        }

        /// <summary>
        /// Copies a service account JSON file into the secret store and, if asked, deletes the
        /// source afterwards. It returns true even when only the deletion fails, because the key is
        /// already stored by then.
        /// </summary>
        public bool ImportServiceAccountFromFile(string path, bool deleteSource, Action<string> log = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    log?.Invoke("Google ключ не найден: " + path);
                    return false;
                }

                var json = File.ReadAllText(path);

                // Returns before the source file is touched when the store refuses the key, so a
                // failed import never deletes the file.
                if (!_secretStore.SavePlainText(json, log))
                    return false;

                if (deleteSource)
                {
                    try
                    {
                        File.Delete(path);
                        log?.Invoke("Исходный JSON ключ удалён после импорта.");
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke("Ключ импортирован, но исходный файл удалить не удалось: " + ex.Message);
                    }
                }

                // Ключ изменился — следующий запрос пересоберет credentials.
                _service = null;
                // Clearing the client, its fingerprint and the header marker makes the next
                // operation build credentials from the new key and recheck the main worksheet
                // header.
                _serviceKeyFingerprint = null;
                _headersEnsuredKey = null;

                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("Не удалось импортировать service_account.json: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the main worksheet row whose RNM matches rnm and returns its activation,
        /// subscription and saved PC time, or creates a new row when none matches. It ensures the
        /// worksheet and header, reads L2, scans A2:K once, and writes row cells only through batch
        /// updates. Returns null when the feature is off, no client can be built, or any API call
        /// throws.
        /// </summary>
        public async Task<SheetRowData> FindOrCreateByRnmAsync(
            string rnm, KktSnapshot snap, Action<string> log, string rudeskId = null)
        {
            // Checked before taking the lock, so a disabled or unconfigured setup returns null
            // without waiting for other operations.
            var settings = _settingsStore.Load();
            if (!settings.GoogleSheetsEnabled || string.IsNullOrWhiteSpace(settings.GoogleSpreadsheetId))
            {
                log("Google Sheets: выключено или нет SpreadsheetId.");
                return null;
            }

            // Released in finally, which every return inside the try passes through, the early
            // null returns included.
            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                var service = EnsureClient(log);
                if (service == null)
                    return null;

                var sid = settings.GoogleSpreadsheetId;
                var ws = string.IsNullOrWhiteSpace(settings.GoogleWorksheetName) ? "KKT_INFO" : settings.GoogleWorksheetName.Trim();

                // Runs before the scan so that the worksheet exists and row 1 holds the header.
                // Data rows start at sheet row 2 throughout this method.
                await EnsureSheetAndHeaderAsync(service, sid, ws, log).ConfigureAwait(false);

                // Читаем L2 первой операцией и отдельно — ключ нужен для расшифровки A-K,
                // а кэшированный глобальный ключ должен попасть в результат и при обычной записи строки.
                var globalAesKey = await GetGlobalAesKeyAsync(service, sid, ws).ConfigureAwait(false);
                // Called right after GetGlobalAesKeyAsync, so it is normally served from the cache
                // that call just filled and L2 is read only once. When L2 has no value at all, the
                // cached raw text is null and L2 is read a second time.
                var globalLicenseKey = GetGlobalLicenseKeyRaw(service, sid, ws);
                if (globalAesKey != null)
                    log("Глобальный ключ L2 прочитан.");
                else
                    log("Ключ L2 не найден — данные без шифрования.");

                // Сканируем A2:K — последняя колонка Время ПК.
                var range = Esc(ws) + "!A2:K";
                // One read covers A-K for every row. Index i in resp.Values is sheet row i + 2,
                // because the range starts at row 2.
                var getReq = service.Spreadsheets.Values.Get(sid, range);
                var resp = await getReq.ExecuteAsync().ConfigureAwait(false);

                int foundSheetRow = -1;
                List<string> foundRow = null;
                int existingRows = 0;

                if (resp.Values != null)
                {
                    existingRows = resp.Values.Count;
                    for (int i = 0; i < resp.Values.Count; i++)
                    {
                        // Cells are padded to 11 so that indexes 3 to 10 stay valid when the API
                        // returns a shorter row for trailing empty cells.
                        var cells = resp.Values[i].Select(v => v?.ToString() ?? "").ToList();
                        while (cells.Count < 11) cells.Add("");

                        // With a key, D is decrypted before comparing. The match trims both sides
                        // and ignores case, and the first matching row wins.
                        var cellRnm = globalAesKey != null ? AesGcmCipher.DecryptOrOriginal(cells[3], globalAesKey) : cells[3];
                        if (string.Equals(cellRnm.Trim(), rnm.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            foundSheetRow = i + 2;
                            foundRow = cells;
                            break;
                        }
                    }

                    // Fallback: сканируем D (индекс 3) plain-text — поддержка старых данных
                    if (foundSheetRow < 0)
                    {
                        // Runs only when the first pass found nothing. It compares the raw D text
                        // with no decryption, so a row holding the RNM as plain text matches here
                        // whatever the first pass made of it.
                        for (int i = 0; i < resp.Values.Count; i++)
                        {
                            var cells = resp.Values[i].Select(v => v?.ToString() ?? "").ToList();
                            while (cells.Count < 11) cells.Add("");

                            if (string.Equals(cells[3].Trim(), rnm.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                log($"РНМ '{rnm}' найден через plain-text fallback (строка {i + 2}).");
                                foundSheetRow = i + 2;
                                foundRow = cells;
                                break;
                            }
                        }
                    }
                }

                // No row matched, so the new row either takes the first blank row in the scanned
                // range or goes right after the last one.
                if (foundSheetRow < 0)
                {
                    // РНМ не найден — создаём новую строку
                    log($"РНМ '{rnm}' не найден — создаю новую строку.");

                    if (globalAesKey == null)
                        log("⚠ Ключ L2 не задан — запись будет в plain-text. Заполните ячейку L2 для включения шифрования.");

                    // Сначала пробуем переиспользовать пустую строку под таблицей
                    // (после удаления устройства у админа строка пустая, но ниже могут быть другие)
                    int nextSheetRow = -1;
                    if (resp.Values != null)
                    {
                        for (int i = 0; i < resp.Values.Count; i++)
                        {
                            var cells = resp.Values[i];
                            // Строка считается пустой если все колонки A-G пустые
                            bool isEmpty = true;
                            // Only A-G decide whether a row is empty. A row returned with no cells
                            // also counts as empty, because the loop then checks nothing. H and K
                            // of a reused row are overwritten below, and its other columns are
                            // left as they are.
                            for (int ci = 0; ci < Math.Min(cells.Count, 7); ci++)
                            {
                                if (!string.IsNullOrWhiteSpace(cells[ci]?.ToString()))
                                { isEmpty = false; break; }
                            }
                            if (isEmpty)
                            {
                                nextSheetRow = i + 2; // resp.Values[0] = строка 2
                                log($"Найдена пустая строка {nextSheetRow} — переиспользую её.");
                                break;
                            }
                        }
                    }

                    // Example: five rows are returned (sheet rows 2-6) and none is blank. Then
                    // existingRows = 5 and the new row goes to sheet row 7.
                    if (nextSheetRow < 0)
                    {
                        // Нет пустых строк — пишем в конец
                        nextSheetRow = existingRows + 2;
                    }

                    // Column A gets the row's position under the header, so sheet row 7 is stored
                    // as 6.
                    var rowNumber = nextSheetRow - 1;
                    // The shift flag is whether Shift24hText contains "Превышено", written as "Да"
                    // or "Нет". HasDeviceDataChanged derives it the same way.
                    var is24hExceeded = !string.IsNullOrWhiteSpace(snap.Shift24hText) && snap.Shift24hText.Contains("Превышено");
                    var evvoDexNow = DateTime.Now;
                    // Stored in the dd.MM.yyyy HH:mm:ss pattern, the first one TryParseDate tries
                    // when it reads K back.
                    var pcTimeNow = evvoDexNow.ToString("dd.MM.yyyy HH:mm:ss");

                    // Values for A-G, each passed through Enc, so every cell is encrypted when L2
                    // gave a key and stays plain otherwise. A missing INN, RNM, FN days value or
                    // port is written as "-".
                    var bRow = new List<object>
                    {
                        Enc(rowNumber.ToString(), ref globalAesKey),
                        Enc(OrgNameFormatter.Shorten(snap.OrgName), ref globalAesKey),
                        Enc(snap.Inn ?? "-", ref globalAesKey),
                        Enc(snap.KktRegNumber ?? "-", ref globalAesKey),
                        Enc(snap.FnDaysLeft?.ToString(CultureInfo.InvariantCulture) ?? "-", ref globalAesKey),
                        Enc(is24hExceeded ? "Да" : "Нет", ref globalAesKey),
                        Enc(snap.ComPort ?? "-", ref globalAesKey)
                    };

                    // Three ranges cover A-G, H and K. I, J, L, M and O are not written in this
                    // batch, and N is added only below.
                    var writeRows = new List<ValueRange>
                    {
                        new ValueRange
                        {
                            Range = $"{Esc(ws)}!A{nextSheetRow}:G{nextSheetRow}",
                            Values = new List<IList<object>> { bRow }
                        },
                        // Новая строка: Активация = "Да" (одноразово).
                        // Подписка и Срок подписка до — пишет только админ в таблице.
                        new ValueRange
                        {
                            Range = $"{Esc(ws)}!H{nextSheetRow}",
                            Values = new List<IList<object>> { new List<object> { Enc("Да", ref globalAesKey) } }
                        },
                        // Время ПК — колонка K
                        new ValueRange
                        {
                            Range = $"{Esc(ws)}!K{nextSheetRow}",
                            Values = new List<IList<object>> { new List<object> { Enc(pcTimeNow, ref globalAesKey) } }
                        }
                    };
                    // RustDesk ID — колонка N (обычно пуст при первом создании)
                    var rudeskClean = string.IsNullOrWhiteSpace(rudeskId)
                        ? null
                        : rudeskId.Replace(" ", "").Trim();
                    // N is added only when a non-blank ID was passed. Spaces inside it are removed
                    // first, so "123 456 789" becomes "123456789".
                    if (!string.IsNullOrWhiteSpace(rudeskClean))
                    {
                        writeRows.Add(new ValueRange
                        {
                            Range = $"{Esc(ws)}!N{nextSheetRow}",
                            Values = new List<IList<object>> { new List<object> { Enc(rudeskClean, ref globalAesKey) } }
                        });
                        // Recorded so that a later update passing the same ID does not count it as
                        // changed.
                        _lastWrittenRudeskId = rudeskClean;
                    }

                    // All ranges go out in one API request. An exception here reaches the catch,
                    // and the method returns null.
                    await BatchUpdateValuesAsync(service, sid, writeRows).ConfigureAwait(false);

                    log($"Новая строка #{rowNumber} создана для РНМ '{rnm}'. Активация=Да (одноразово). Подписка/Срок — заполнит админ.{(rudeskClean != null ? " RustDesk ID=" + rudeskClean + "." : "")}");

                    // A new row reports Activation "Да" and Subscription "Нет" from what was just
                    // written. The clock check is skipped, because the stored time is the current
                    // one.
                    return new SheetRowData
                    {
                        SheetRow = nextSheetRow,
                        IsNewRow = true,
                        Activation = "Да",
                        Subscription = "Нет",
                        SubscriptionEndDate = "",
                        PcTime = pcTimeNow,
                        ClockTampered = false
                    };
                }

                // РНМ найден — расшифровываем ячейки глобальным ключом L2
                if (globalAesKey != null)
                {
                    // All of A-K are decrypted in place with the L2 key before any cell is read
                    // below.
                    for (int i = 0; i < Math.Min(foundRow.Count, 11); i++)
                        foundRow[i] = AesGcmCipher.DecryptOrOriginal(foundRow[i], globalAesKey);
                    log("Колонки A-K расшифрованы глобальным ключом L2.");
                }

                // K holds the last PC time this program wrote. Thanks to the padding during the
                // scan, foundRow always has at least 11 cells here.
                var savedPcTime = foundRow.Count > 10 ? foundRow[10] : "";
                var clockTampered = false;

                if (!string.IsNullOrWhiteSpace(savedPcTime))
                {
                    // A K value that is blank or cannot be parsed skips the clock check and leaves
                    // clockTampered false.
                    var savedTime = TryParseDate(savedPcTime);
                    if (savedTime.HasValue)
                    {
                        var diff = DateTime.Now - savedTime.Value;
                        // A stored time more than five minutes ahead of now means the clock was
                        // moved back. Stored 12:10 against now 12:00 gives a diff of -10 minutes,
                        // below -5, so the row is flagged; a 3-minute gap is tolerated.
                        if (diff.TotalMinutes < -ClockTolerance.TotalMinutes)
                        {
                            clockTampered = true;
                            log($"ВНИМАНИЕ: Часы ПК переведены назад! Записано={savedPcTime}, Текущее={DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                        }
                    }
                }

                // Существующая строка с пустой Активация (H) — проставляем "Да" один раз (пополнированное устройство).
                var activationCell = foundRow[7];
                // A found row with a blank H gets "Да" written once. A failure is only logged;
                // activationCell then stays blank and the result reports "Нет".
                if (string.IsNullOrWhiteSpace(activationCell))
                {
                    try
                    {
                        // This single cell is encrypted directly with AesGcmCipher.Encrypt.
                        // Without a key, "Да" goes in as plain text.
                        var actEnc = globalAesKey != null ? AesGcmCipher.Encrypt("Да", globalAesKey) : "Да";
                        var fillRow = new ValueRange
                        {
                            Range = $"{Esc(ws)}!H{foundSheetRow}",
                            Values = new List<IList<object>> { new List<object> { actEnc } }
                        };
                        await BatchUpdateValuesAsync(service, sid, new[] { fillRow }).ConfigureAwait(false);
                        activationCell = "Да";
                        var encFlag = globalAesKey != null ? "(encrypted)" : "(plain-text — нет L2)";
                        log($"Пополнение: Активация (H) у строки {foundSheetRow} была пустая — записано 'Да' {encFlag}.");
                    }
                    catch (Exception ex)
                    {
                        log("Пополнение Активации EX: " + ex.Message);
                    }
                }

                var result = new SheetRowData
                {
                    SheetRow = foundSheetRow,
                    IsNewRow = false,
                    Activation = string.IsNullOrWhiteSpace(activationCell) ? "Нет" : activationCell,
                    Subscription = string.IsNullOrWhiteSpace(foundRow[8]) ? "Нет" : foundRow[8],
                    SubscriptionEndDate = foundRow[9],
                    PcTime = savedPcTime,
                    ClockTampered = clockTampered
                };

                // The key fields are filled only when L2 has text. DerivedAesKey is the same key
                // used for decryption above.
                if (!string.IsNullOrWhiteSpace(globalLicenseKey))
                {
                    result.LicenseKey = globalLicenseKey;
                    result.DerivedAesKey = globalAesKey;
                    log("Ключ L2 сохранён в результате.");
                }
                else
                {
                    log("Ключ L2 не найден.");
                }

                log($"РНМ '{rnm}' найден (строка {foundSheetRow}). Актив={result.Activation}, Подп={result.Subscription}, Срок={result.SubscriptionEndDate}, ЧасыОК={!clockTampered}");
                return result;
            }
            catch (Exception ex)
            {
                log("FindOrCreateByRnmAsync EX: " + ex.Message);
                // An invalid_grant message drops the cached client and its fingerprint. The next
                // EnsureClient call then measures the clock offset again and signs with a
                // corrected clock if needed.
                if (ex.Message.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase))
                {
                    // Ключ признан рассинхронным — пересоздаём клиент с коррекцией часов.
                    _service = null;
                    _serviceKeyFingerprint = null;
                    log("Клиент Google сброшен — следующая попытка пойдёт с коррекцией часов.");
                }
                return null;
            }
            finally
            {
                _sync.Release();
            }
        }

        // Tag2108Enabled: null — не трогаем колонку; иначе "Да"/"Нет"
        // rudeskId: если задан — пишем в ячейку N. null — не трогаем.
        // Записываем только затрагиваемые колонки, несколько диапазонов одним запросом.
        public async Task<bool> UpdateDeviceDataIfChangedAsync(
            int sheetRow, KktSnapshot snap, KktSnapshot previousSnap,
            bool clockTampered, Action<string> log,
            string licenseKey = null,
            bool? tag2108Enabled = null,
            string rudeskId = null,
            string blockStatus = null)
        {
            // Change detection runs before the settings load and the lock, so a call with nothing
            // new returns false without any API request. Spaces are removed from the ID before
            // comparing, as in row creation.
            var rudeskClean = string.IsNullOrWhiteSpace(rudeskId) ? null : rudeskId.Replace(" ", "").Trim();
            var rudeskChanged = rudeskClean != null &&
                                !string.Equals(rudeskClean, _lastWrittenRudeskId, StringComparison.Ordinal);
            // Nullable comparison: the first call with a value always counts, since
            // _lastWrittenTag2108 starts null. Passing null leaves column M alone.
            var tag2108Changed = tag2108Enabled.HasValue && tag2108Enabled != _lastWrittenTag2108;
            // A block status counts as changed when its text differs once timestamps are stripped,
            // or when the last write is over an hour old. For example, the same reason last
            // written 65 minutes ago is written again.
            var blockChanged = blockStatus != null &&
                               (!string.Equals(
                                    KktBlockReasons.StripTimestamp(blockStatus),
                                    KktBlockReasons.StripTimestamp(_lastWrittenBlockStatus),
                                    StringComparison.Ordinal) ||
                                DateTime.Now - _lastBlockWriteAt > BlockStatusMaxAge);

            bool hasLicenseKey = !string.IsNullOrWhiteSpace(licenseKey);
            // A null previousSnap, as on the first update, counts as changed.
            bool dataChanged = previousSnap == null || HasDeviceDataChanged(snap, previousSnap);
            bool needsEncryption = hasLicenseKey && !_encryptedOnce;

            // False is returned here, and also below for a disabled setup, a missing client or a
            // failed write, so false does not tell these cases apart.
            if (!dataChanged && !needsEncryption && !rudeskChanged && !blockChanged && !tag2108Changed)
                return false;

            if (needsEncryption)
                _encryptedOnce = true;

            var settings = _settingsStore.Load();
            if (!settings.GoogleSheetsEnabled || string.IsNullOrWhiteSpace(settings.GoogleSpreadsheetId))
                return false;

            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                var service = EnsureClient(log);
                if (service == null)
                    return false;

                var sid = settings.GoogleSpreadsheetId;
                var ws = string.IsNullOrWhiteSpace(settings.GoogleWorksheetName) ? "KKT_INFO" : settings.GoogleWorksheetName.Trim();

                var is24hExceeded = !string.IsNullOrWhiteSpace(snap.Shift24hText) && snap.Shift24hText.Contains("Превышено");

                // Берём ключ из уже прочитанного снапшота, иначе отдельным запросом.
                var resolvedRaw = string.IsNullOrWhiteSpace(licenseKey)
                    ? GetGlobalLicenseKeyRaw(service, sid, ws)
                    : licenseKey;
                // The L2 text comes from the licenseKey argument when one is given, so no L2 read
                // is needed; otherwise it comes from the shared cache or a fresh read. A null key
                // writes everything as plain text.
                var aesKey = string.IsNullOrWhiteSpace(resolvedRaw)
                    ? null
                    : AesGcmCipher.DeriveKeyFromSheetValue(resolvedRaw);

                // Covers B-G only. Column A keeps the number given when the row was created, and
                // H-J keep whatever the sheet already holds.
                var bRow = new List<object>
                {
                    Enc(OrgNameFormatter.Shorten(snap.OrgName), ref aesKey),
                    Enc(snap.Inn ?? "-", ref aesKey),
                    Enc(snap.KktRegNumber ?? "-", ref aesKey),
                    Enc(snap.FnDaysLeft?.ToString(CultureInfo.InvariantCulture) ?? "-", ref aesKey),
                    Enc(is24hExceeded ? "Да" : "Нет", ref aesKey),
                    Enc(snap.ComPort ?? "-", ref aesKey)
                };

                var writeRows = new List<ValueRange>
                {
                    new ValueRange
                    {
                        // Example: sheetRow 7 gives the range B7:G7 on the main worksheet.
                        Range = $"{Esc(ws)}!B{sheetRow}:G{sheetRow}",
                        Values = new List<IList<object>> { bRow }
                    }
                };

                // Время ПК — K{sheetRow}.
                // Если часы переведены назад — НЕ записываем.
                if (!clockTampered)
                {
                    // When the clock was moved back, K keeps the later stored time. The next
                    // FindOrCreateByRnmAsync or RereadActivationAsync call then still sees the
                    // stored time ahead of the clock.
                    var pcTimeNow = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    var encPcTime = aesKey != null ? AesGcmCipher.Encrypt(pcTimeNow, aesKey) : pcTimeNow;
                    writeRows.Add(new ValueRange
                    {
                        Range = $"{Esc(ws)}!K{sheetRow}",
                        Values = new List<IList<object>> { new List<object> { encPcTime } }
                    });
                }

                // Тег 2108 — M{sheetRow}
                if (tag2108Enabled.HasValue)
                {
                    // M is written whenever a value is passed and some write happens, not only
                    // when tag2108Changed is true.
                    var tag2108Str = tag2108Enabled.Value ? "Да" : "Нет";
                    var encTag2108 = aesKey != null ? AesGcmCipher.Encrypt(tag2108Str, aesKey) : tag2108Str;
                    writeRows.Add(new ValueRange
                    {
                        Range = $"{Esc(ws)}!M{sheetRow}",
                        Values = new List<IList<object>> { new List<object> { encTag2108 } }
                    });
                }

                // RustDesk ID — N{sheetRow}
                if (!string.IsNullOrWhiteSpace(rudeskClean))
                {
                    // N is likewise written whenever a non-blank ID is passed and any write
                    // happens.
                    var encRudesk = aesKey != null ? AesGcmCipher.Encrypt(rudeskClean, aesKey) : rudeskClean;
                    writeRows.Add(new ValueRange
                    {
                        Range = $"{Esc(ws)}!N{sheetRow}",
                        Values = new List<IList<object>> { new List<object> { encRudesk } }
                    });
                }

                // Блокировка ККМ — O{sheetRow}
                if (blockStatus != null)
                {
                    // The whole status, timestamp included, goes into O.
                    writeRows.Add(new ValueRange
                    {
                        Range = $"{Esc(ws)}!O{sheetRow}",
                        Values = new List<IList<object>> { new List<object> { Enc(blockStatus, ref aesKey) } }
                    });
                }

                await BatchUpdateValuesAsync(service, sid, writeRows).ConfigureAwait(false);
                // The status, time and ID are remembered only after the batch succeeds, so a
                // failed write is retried on the next call.
                if (!string.IsNullOrWhiteSpace(rudeskClean))
                    _lastWrittenRudeskId = rudeskClean;
                if (blockStatus != null)
                {
                    _lastWrittenBlockStatus = blockStatus;
                    _lastBlockWriteAt = DateTime.Now;
                }
                if (tag2108Enabled.HasValue)
                    _lastWrittenTag2108 = tag2108Enabled;
                // The ID and block status are named in the log only when they changed, even if
                // they were written anyway.
                log("Google Sheets: данные обновлены" +
                    (clockTampered ? " (время ПК НЕ записано — часы переведены)" : "") +
                    (rudeskChanged ? " RustDesk ID=" + rudeskClean : "") +
                    (blockChanged ? " Блокировка ККМ обновлена" : "") + ".");
                return true;
            }
            catch (Exception ex)
            {
                log("UpdateDeviceDataIfChangedAsync EX: " + ex.Message);
                return false;
            }
            finally
            {
                _sync.Release();
            }
        }

        /// <summary>
        /// Rereads H-K of one known row and returns activation, subscription, end date and PC time,
        /// along with the L2 text and derived key. The clock check uses the same five-minute rule
        /// but does not log. Returns null when the feature is disabled or unconfigured, the row is
        /// empty, or a call fails.
        /// </summary>
        public async Task<SheetRowData> RereadActivationAsync(int sheetRow, Action<string> log)
        {
            var settings = _settingsStore.Load();
            if (!settings.GoogleSheetsEnabled || string.IsNullOrWhiteSpace(settings.GoogleSpreadsheetId))
                return null;

            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                var service = EnsureClient(log);
                if (service == null)
                    return null;

                var sid = settings.GoogleSpreadsheetId;
                var ws = string.IsNullOrWhiteSpace(settings.GoogleWorksheetName) ? "KKT_INFO" : settings.GoogleWorksheetName.Trim();

                // Example: sheetRow 7 gives H7:K7, so cells 0 to 3 are H, I, J and K.
                var range = Esc(ws) + "!H" + sheetRow + ":K" + sheetRow;
                var getReq = service.Spreadsheets.Values.Get(sid, range);
                var resp = await getReq.ExecuteAsync().ConfigureAwait(false);

                if (resp.Values == null || resp.Values.Count == 0)
                    return null;

                // Padded to 4 so that every index below is valid when trailing cells come back
                // empty.
                var cells = resp.Values[0].Select(v => v?.ToString() ?? "").ToList();
                while (cells.Count < 4) cells.Add("");

                // Ссылаемся на глобальный ключ L2
                var sheetKeyRaw = GetGlobalLicenseKeyRaw(service, sid, ws);
                // L2 is read after the row. A cached value is used while it is less than five
                // minutes old.
                var aesKey = string.IsNullOrWhiteSpace(sheetKeyRaw) ? null : AesGcmCipher.DeriveKeyFromSheetValue(sheetKeyRaw);

                if (aesKey != null)
                {
                    for (int i = 0; i < 4; i++)
                        cells[i] = AesGcmCipher.DecryptOrOriginal(cells[i], aesKey);
                }

                var savedPcTime = cells[3];
                var clockTampered = false;

                if (!string.IsNullOrWhiteSpace(savedPcTime))
                {
                    var savedTime = TryParseDate(savedPcTime);
                    if (savedTime.HasValue)
                    {
                        var diff = DateTime.Now - savedTime.Value;
                        if (diff.TotalMinutes < -ClockTolerance.TotalMinutes)
                            clockTampered = true;
                    }
                }

                return new SheetRowData
                {
                    SheetRow = sheetRow,
                    Activation = string.IsNullOrWhiteSpace(cells[0]) ? "Нет" : cells[0],
                    Subscription = string.IsNullOrWhiteSpace(cells[1]) ? "Нет" : cells[1],
                    SubscriptionEndDate = cells[2],
                    PcTime = savedPcTime,
                    ClockTampered = clockTampered,
                    LicenseKey = string.IsNullOrWhiteSpace(sheetKeyRaw) ? null : sheetKeyRaw,
                    DerivedAesKey = aesKey
                };
            }
            catch (Exception ex)
            {
                log("RereadActivationAsync EX: " + ex.Message);
                return null;
            }
            finally
            {
                _sync.Release();
            }
        }

        // Кэш значения L2 (raw текст из ячейки и производный ключ),
        // экономит лишние запросы к Google. Ключ перечитывается раз в L2CacheTtl.
        private async Task<byte[]> GetGlobalAesKeyAsync(SheetsService service, string sid, string ws)
        {
            // Both L2 readers share one cache, so whichever runs first within the TTL saves the
            // other a request.
            var cacheKey = sid + "::" + ws;
            // A hit needs a non-null key, the same sid::ws pair and an unexpired entry. A blank L2
            // leaves the key null, so it is fetched again on every call.
            if (_l2KeyCache != null &&
                string.Equals(_l2CacheKey, cacheKey, StringComparison.Ordinal) &&
                DateTime.UtcNow < _l2CacheUntil)
            {
                return _l2KeyCache;
            }

            // Errors are swallowed and null is returned, so a failed read looks the same as an
            // empty L2. The previous cache entry stays as it was.
            try
            {
                // Reads the single cell L2. An empty cell returns no values, and rawKey ends up
                // null.
                var getL2 = service.Spreadsheets.Values.Get(sid, Esc(ws) + "!L2");
                var l2Resp = await getL2.ExecuteAsync().ConfigureAwait(false);
                var rawKey = l2Resp.Values?.FirstOrDefault()?.FirstOrDefault()?.ToString();

                // The raw text and derived key are cached together, so GetGlobalLicenseKeyRaw can
                // reuse them.
                _l2RawCache = rawKey;
                _l2CacheKey = cacheKey;
                _l2CacheUntil = DateTime.UtcNow + L2CacheTtl;
                _l2KeyCache = string.IsNullOrWhiteSpace(rawKey) ? null : AesGcmCipher.DeriveKeyFromSheetValue(rawKey);
                return _l2KeyCache;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the raw L2 text from which AesGcmCipher.DeriveKeyFromSheetValue derives the key.
        /// Its hit test checks the raw text rather than the key, so whitespace-only L2 text stays
        /// cached for the TTL.
        /// </summary>
        private string GetGlobalLicenseKeyRaw(SheetsService service, string sid, string ws)
        {
            var cacheKey = sid + "::" + ws;
            if (_l2RawCache != null &&
                string.Equals(_l2CacheKey, cacheKey, StringComparison.Ordinal) &&
                DateTime.UtcNow < _l2CacheUntil)
            {
                return _l2RawCache;
            }

            try
            {
                var getL2 = service.Spreadsheets.Values.Get(sid, Esc(ws) + "!L2");
                // Uses the blocking Execute, so the caller's thread waits for the request.
                var l2Resp = getL2.Execute();
                var rawKey = l2Resp.Values?.FirstOrDefault()?.FirstOrDefault()?.ToString();

                _l2RawCache = rawKey;
                _l2CacheKey = cacheKey;
                _l2CacheUntil = DateTime.UtcNow + L2CacheTtl;
                _l2KeyCache = string.IsNullOrWhiteSpace(rawKey) ? null : AesGcmCipher.DeriveKeyFromSheetValue(rawKey);

                // Also refreshes the derived key, so both cached values come from the same read.
                return rawKey;
            }
            catch { return null; }
        }

        /// <summary>
        /// Clears both cached values and expires the entry, so the next reader fetches L2 again.
        /// </summary>
        private void InvalidateL2Cache()
        {
            _l2RawCache = null;
            _l2KeyCache = null;
            _l2CacheKey = null;
            _l2CacheUntil = DateTime.MinValue;
        }

        // ── Синхронизация статистики коррекций в лист KKT_LOG ──

        private const string LogReadRange = "A2:N"; // A=Месяц,B=ИНН,C=РНМ,D=Юр лицо,E=Всего,F=Успешных,G=С ошибкой,H=Сумма всего,I=Сумма успех,J=Сумма ошибка,K=Обновлено,L=Закрытий смены,M=Копий последнего,N=Детализация ошибок
        /// <summary>
        /// Format pattern for one KKT_LOG row; row 5 gives A5:N5.
        /// </summary>
        private const string LogWriteRangeSuffix = "A{0}:N{0}";
        /// <summary>
        /// Fourteen titles for A-N, in the same order as the values written for each month.
        /// </summary>
        private static readonly string[] LogHeader =
        {
            "Месяц", "ИНН", "РНМ", "Юр лицо", "Всего чеков", "Успешных", "С ошибкой",
            "Сумма (всего)", "Сумма (успех)", "Сумма (ошибка)", "Обновлено", "Закрытий смены",
            "Копий последнего", "Детализация ошибок"
        };
        /// <summary>
        /// Marker in the form sid::LOG::sheet for the verified KKT_LOG header.
        /// </summary>
        private string _logHeadersEnsuredKey;
        private const string UnreadSheet = "KKT_UNREAD";
        private static readonly string[] UnreadHeader =
        {
            "Дата", "ИНН", "РНМ", "Юр лицо", "Не прочитано чеков", "Прочитано чеков", "Номера ФД", "Проблема", "Обновлено"
        };
        /// <summary>
        /// Set to sid::UNREAD once KKT_UNREAD exists and its header has been written. After that,
        /// the metadata and header requests are skipped for that spreadsheet.
        /// </summary>
        private string _unreadHeadersEnsuredKey;

        /// <summary>Строка листа KKT_UNREAD: день, по которому есть непрочитанные чеки.</summary>
        public sealed record UnreadDayRow(
            DateTime Date, int UnreadCount, int ChecksCount, string Documents, string Problem);

        /// <summary>
        /// Синхронизирует дни с непрочитанными чеками в лист KKT_UNREAD:
        /// счётчик непрочитанного и номера ФД обновляются по текущей картине,
        /// а когда день дочитан и проблемы больше нет — отметка снимается.
        /// Шифруется глобальным ключом L2, как и KKT_LOG.
        /// </summary>
        public async Task<bool> SyncUnreadDaysAsync(
            KktSnapshot snap, IReadOnlyList<UnreadDayRow> days, Action<string> log)
        {
            var settings = _settingsStore.Load();
            if (!settings.GoogleSheetsEnabled || string.IsNullOrWhiteSpace(settings.GoogleSpreadsheetId))
                return false;

            // A snapshot without an RNM writes nothing, because rows are matched by RNM.
            var rnm = snap.KktRegNumber ?? "";
            if (string.IsNullOrWhiteSpace(rnm))
                return false;

            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                var service = EnsureClient(log);
                if (service == null) return false;

                var sid = settings.GoogleSpreadsheetId;
                // The header has nine entries, so 'A' plus 8 gives the last column.
                var lastCol = ((char)('A' + UnreadHeader.Length - 1)).ToString(); // I

                var ensureKey = sid + "::UNREAD";
                if (!string.Equals(_unreadHeadersEnsuredKey, ensureKey, StringComparison.Ordinal))
                {
                    // The title match ignores case, as in the other sheet checks.
                    var spreadsheet = await service.Spreadsheets.Get(sid).ExecuteAsync().ConfigureAwait(false);
                    var exists = spreadsheet.Sheets?.Any(s => string.Equals(
                        s.Properties?.Title, UnreadSheet, StringComparison.OrdinalIgnoreCase)) == true;

                    // Листа ещё нет и писать нечего — не создаём его
                    if (!exists && days.Count == 0)
                        return true;

                    if (!exists)
                    {
                        await service.Spreadsheets.BatchUpdate(new BatchUpdateSpreadsheetRequest
                        {
                            Requests = new List<Request>
                            {
                                new Request { AddSheet = new AddSheetRequest { Properties = new SheetProperties { Title = UnreadSheet } } }
                            }
                        }, sid).ExecuteAsync().ConfigureAwait(false);
                        log("KKT_UNREAD: создан лист.");
                    }

                    // The header row is written every time this block runs, without being compared
                    // first.
                    var hdrVr = new ValueRange { Values = new List<IList<object>> { UnreadHeader.Cast<object>().ToList<object>() } };
                    var updHdrReq = service.Spreadsheets.Values.Update(hdrVr, sid, Esc(UnreadSheet) + "!A1:" + lastCol + "1");
                    updHdrReq.ValueInputOption = SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.RAW;
                    await updHdrReq.ExecuteAsync().ConfigureAwait(false);

                    // Set only after the header write succeeds. The early return for an absent
                    // sheet with no days leaves it unset, so the sheet is checked again on the
                    // next call.
                    _unreadHeadersEnsuredKey = ensureKey;
                }

                // Шифрование L2 — тем же ключом, что KKT_LOG
                var sheetName = string.IsNullOrWhiteSpace(settings.GoogleWorksheetName) ? "KKT_INFO" : settings.GoogleWorksheetName.Trim();
                // The key comes from the main worksheet's L2, so KKT_UNREAD rows use the same key
                // as the main worksheet and KKT_LOG.
                var licenseKey = GetGlobalLicenseKeyRaw(service, sid, sheetName);
                var unreadAesKey = string.IsNullOrWhiteSpace(licenseKey) ? null : AesGcmCipher.DeriveKeyFromSheetValue(licenseKey);
                var inn = snap.Inn ?? "-";
                var orgName = OrgNameFormatter.Shorten(snap.OrgName);
                var nowStr = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

                // Один раз читаем лист KKT_UNREAD: строки этого РНМ по дате —
                // номер строки и записанный счётчик непрочитанных чеков.
                var unreadGet = service.Spreadsheets.Values.Get(sid, Esc(UnreadSheet) + "!A2:" + lastCol);
                var unreadResp = await unreadGet.ExecuteAsync().ConfigureAwait(false);
                // Maps each date already stored for this RNM to its sheet row and stored unread
                // count. Rows of other RNMs are left out but still count toward lastRow. When a
                // date appears twice, the later row wins.
                var existing = new Dictionary<string, (int Row, string UnreadCell)>(StringComparer.Ordinal);
                // Row 1 is the header, so with no data rows the first new day goes to row 2.
                var lastRow = 1;
                if (unreadResp.Values != null)
                {
                    // Example: three data rows (sheet rows 2-4) give lastRow = 4, and the first
                    // new day is written to row 5.
                    lastRow = unreadResp.Values.Count + 1;
                    for (int i = 0; i < unreadResp.Values.Count; i++)
                    {
                        var cells = unreadResp.Values[i].Select(v => v?.ToString() ?? "").ToList();
                        while (cells.Count < 5) cells.Add("");
                        // The RNM match is exact after trimming and is case-sensitive, unlike the
                        // main worksheet scan.
                        if (string.Equals(Dec(cells[2], unreadAesKey).Trim(), rnm.Trim(), StringComparison.Ordinal))
                            existing[Dec(cells[0], unreadAesKey).Trim()] = (i + 2, Dec(cells[4], unreadAesKey).Trim());
                    }
                }

                List<ValueRange> batch = new List<ValueRange>();
                // Each call queues one full A-I row with the current time in I. Values are
                // encrypted with the same key used for reading.
                void append(int rowNumber, string date, int unread, string checks, string docs, string problem)
                {
                    batch.Add(new ValueRange
                    {
                        Range = $"{Esc(UnreadSheet)}!A{rowNumber}:{lastCol}{rowNumber}",
                        Values = new List<IList<object>> { new List<object>
                        {
                            Enc(date, ref unreadAesKey), Enc(inn, ref unreadAesKey), Enc(rnm, ref unreadAesKey),
                            Enc(orgName, ref unreadAesKey), Enc(unread.ToString(CultureInfo.InvariantCulture), ref unreadAesKey),
                            Enc(checks, ref unreadAesKey), Enc(docs, ref unreadAesKey),
                            Enc(problem, ref unreadAesKey), Enc(nowStr, ref unreadAesKey)
                        } }
                    });
                }

                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var day in days)
                {
                    // Dates are keyed as dd.MM.yyyy in the invariant culture, the same text
                    // written into A, so a day written earlier is found again here.
                    var dateStr = day.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    seen.Add(dateStr);

                    int rowNumber;
                    // A day not yet stored takes the next row after the last one read. A known day
                    // overwrites its own row.
                    if (!existing.TryGetValue(dateStr, out var prev))
                        rowNumber = ++lastRow; // новый день — новая строка
                    else
                        rowNumber = prev.Row;

                    append(rowNumber, dateStr, day.UnreadCount,
                        day.ChecksCount.ToString(CultureInfo.InvariantCulture), day.Documents, day.Problem);
                }

                // День, которого больше нет в списке, — чеки дочитаны, отметка снимается
                // (если она ещё не снята ранее).
                var resolved = 0;
                // Days stored earlier but missing from the current list are treated as fully read.
                foreach (var kv in existing)
                {
                    if (seen.Contains(kv.Key))
                        continue;
                    // A stored count of "0" means the day was already closed, so it is not
                    // rewritten on every sync.
                    if (kv.Value.UnreadCell == "0")
                        continue;
                    // The closing row sets the unread count to 0, empties the check count and
                    // document columns, and writes a fixed resolution text into the problem
                    // column.
                    append(kv.Value.Row, kv.Key, 0, "", "", "чеки дочитаны, проблемы нет");
                    resolved++;
                }

                // Every listed day is written on each call, so the batch is empty only when the
                // list is empty and nothing needs closing.
                if (batch.Count > 0)
                    await BatchUpdateValuesAsync(service, sid, batch).ConfigureAwait(false);

                if (days.Count > 0 || resolved > 0)
                    log($"{UnreadSheet}: дней с непрочитанными чеками записано {days.Count}, снято проблем {resolved}.");
                return true;
            }
            catch (Exception ex)
            {
                log("SyncUnreadDaysAsync EX: " + ex.Message);
                return false;
            }
            finally
            {
                _sync.Release();
            }
        }

        /// <summary>
        /// Синхронизирует месячную статистику коррекций в лист KKT_LOG.
        /// Для каждого месяца с данными находит существующую строку (по РНМ + Месяц)
        /// и обновляет её, либо создаёт новую. Колонка K заполняется текущим временем.
        /// Все значения шифруются глобальным ключом L2.
        /// </summary>
        public async Task<bool> SyncCorrectionStatsToLogAsync(
            KktSnapshot snap,
            IReadOnlyList<CorrectionSendArchiveService.MonthlyStats> monthlyStats,
            Action<string> log,
            Dictionary<string, int> closeShiftCounts = null,
            Dictionary<string, int> printLastDocCopyCounts = null)
        {
            // A null or empty list returns false before settings are read, with no log line.
            if (monthlyStats == null || monthlyStats.Count == 0)
                return false;

            var settings = _settingsStore.Load();
            if (!settings.GoogleSheetsEnabled || string.IsNullOrWhiteSpace(settings.GoogleSpreadsheetId))
            {
                log("KKT_LOG: Google Sheets выключено.");
                return false;
            }

            await _sync.WaitAsync().ConfigureAwait(false);
            try
            {
                var service = EnsureClient(log);
                if (service == null)
                    return false;

                var sid = settings.GoogleSpreadsheetId;
                // Creates KKT_LOG and fixes its A-N header when needed. This is done once per
                // spreadsheet while the marker stays the same.
                await EnsureLogSheetAndHeaderAsync(service, sid, "KKT_LOG", log).ConfigureAwait(false);

                // A missing RNM becomes "-", and "-" is also the value matched against column C.
                var rnm = snap.KktRegNumber ?? "-";
                var inn = snap.Inn ?? "-";
                var orgName = OrgNameFormatter.Shorten(snap.OrgName);

                // L2-ключ листа KKT_INFO шифрует и KKT_LOG — без него пишется plain-text.
                var sheetName = string.IsNullOrWhiteSpace(settings.GoogleWorksheetName) ? "KKT_INFO" : settings.GoogleWorksheetName.Trim();
                var licenseKey = GetGlobalLicenseKeyRaw(service, sid, sheetName);
                var logAesKey = string.IsNullOrWhiteSpace(licenseKey) ? null : AesGcmCipher.DeriveKeyFromSheetValue(licenseKey);

                // Читаем весь лист KKT_LOG, чтобы понять, какие строки уже есть (расшифровываем для сопоставления)
                var getReq = service.Spreadsheets.Values.Get(sid, Esc("KKT_LOG") + "!" + LogReadRange);
                var resp = await getReq.ExecuteAsync().ConfigureAwait(false);

                // Maps "month|RNM" to the sheet row for every existing row, whatever its RNM, and
                // later duplicates overwrite earlier ones. Lookups are exact and case-sensitive.
                var existingMap = new Dictionary<string, int>();
                int lastFoundRow = 1;
                if (resp.Values != null)
                {
                    // With N data rows the last one sits at sheet row N + 1, and new months go
                    // after it.
                    lastFoundRow = resp.Values.Count + 1;
                    for (int i = 0; i < resp.Values.Count; i++)
                    {
                        var cells = resp.Values[i].Select(v => v?.ToString() ?? "").ToList();
                        while (cells.Count < 3) cells.Add("");
                        // Only A and C are decrypted, the two parts of the lookup key.
                        var rowMonth = logAesKey != null ? AesGcmCipher.DecryptOrOriginal(cells[0], logAesKey) : cells[0];
                        var rowRnm = logAesKey != null ? AesGcmCipher.DecryptOrOriginal(cells[2], logAesKey) : cells[2];
                        var key = rowMonth + "|" + rowRnm;
                        existingMap[key] = i + 2;
                    }
                }

                var nowStr = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                int writtenCount = 0;
                var batch = new List<ValueRange>(monthlyStats.Count);

                foreach (var s in monthlyStats)
                {
                    var closeShiftCount = 0;
                    var printLastDocCopyCount = 0;
                    // A month missing from either dictionary, or a null dictionary, leaves that
                    // count at 0.
                    closeShiftCounts?.TryGetValue(s.MonthKey, out closeShiftCount);
                    printLastDocCopyCounts?.TryGetValue(s.MonthKey, out printLastDocCopyCount);

                    // Не плодим пустые строки: месяц без каких-либо данных не записываем.
                    if (s.TotalCount == 0 &&
                        s.TotalAmount == 0m &&
                        closeShiftCount == 0 &&
                        printLastDocCopyCount == 0)
                    {
                        // A month is skipped only when all four figures are zero. It still counts
                        // in monthlyStats.Count for the final log line.
                        log("KKT_LOG: пропуск пустого месяца " + s.MonthKey + ".");
                        continue;
                    }

                    var lookupKey = s.MonthKey + "|" + rnm;
                    // Fourteen values in LogHeader order. Amounts use two decimals with a dot, so
                    // 1234.5 becomes "1234.50", and K gets the sync time.
                    var rowValues = new List<object>
                    {
                        Enc(s.MonthKey, ref logAesKey),
                        Enc(inn, ref logAesKey),
                        Enc(rnm, ref logAesKey),
                        Enc(orgName, ref logAesKey),
                        Enc(s.TotalCount.ToString(), ref logAesKey),
                        Enc(s.SuccessCount.ToString(), ref logAesKey),
                        Enc(s.FailCount.ToString(), ref logAesKey),
                        Enc(s.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture), ref logAesKey),
                        Enc(s.SuccessAmount.ToString("0.00", CultureInfo.InvariantCulture), ref logAesKey),
                        Enc(s.FailAmount.ToString("0.00", CultureInfo.InvariantCulture), ref logAesKey),
                        Enc(nowStr, ref logAesKey),
                        Enc(closeShiftCount.ToString(), ref logAesKey),
                        Enc(printLastDocCopyCount.ToString(), ref logAesKey),
                        Enc(s.FailBreakdown, ref logAesKey)
                    };

                    int targetRow;
                    bool isNew;

                    // An existing month row is overwritten in full. A new month goes to the row
                    // after the last one read, and that row advances for each new month in this
                    // call.
                    if (existingMap.TryGetValue(lookupKey, out var existing))
                    {
                        targetRow = existing;
                        isNew = false;
                    }
                    else
                    {
                        lastFoundRow++;
                        targetRow = lastFoundRow;
                        isNew = true;
                    }

                    // Example: targetRow 12 gives KKT_LOG!A12:N12.
                    var writeRange = Esc("KKT_LOG") + "!" + string.Format(LogWriteRangeSuffix, targetRow);
                    batch.Add(new ValueRange
                    {
                        Range = writeRange,
                        Values = new List<IList<object>> { rowValues }
                    });
                    writtenCount++;

                    log($"KKT_LOG: {(isNew ? "новая" : "обновлена")} строка {targetRow} ({s.MonthKey}).");
                }

                // Записываем разом — при многомесячной истории это один API-вызов вместо десятков
                if (batch.Count > 0)
                    await BatchUpdateValuesAsync(service, sid, batch).ConfigureAwait(false);

                log($"KKT_LOG: синхронизация завершена, записано {writtenCount} из {monthlyStats.Count} месяцев одним batch-запросом.");
                return true;
            }
            catch (Exception ex)
            {
                log("SyncCorrectionStatsToLogAsync EX: " + ex.Message);
                return false;
            }
            finally
            {
                _sync.Release();
            }
        }

        /// <summary>
        /// Same steps as EnsureSheetAndHeaderAsync, applied to the log sheet. The check runs
        /// against the fourteen LogHeader titles in A1:N1, and the result is remembered under its
        /// own marker.
        /// </summary>
        private async Task EnsureLogSheetAndHeaderAsync(SheetsService service, string sid, string ws, Action<string> log)
        {
            var key = sid + "::LOG::" + ws;
            if (string.Equals(_logHeadersEnsuredKey, key, StringComparison.Ordinal))
                return;

            var spreadsheet = await service.Spreadsheets.Get(sid).ExecuteAsync().ConfigureAwait(false);
            var exists = spreadsheet.Sheets?.Any(s => string.Equals(s.Properties?.Title, ws, StringComparison.OrdinalIgnoreCase)) == true;

            if (!exists)
            {
                await service.Spreadsheets.BatchUpdate(new BatchUpdateSpreadsheetRequest
                {
                    Requests = new List<Request>
                    {
                        new Request { AddSheet = new AddSheetRequest { Properties = new SheetProperties { Title = ws } } }
                    }
                }, sid).ExecuteAsync().ConfigureAwait(false);
                log("KKT_LOG: создан лист '" + ws + "'.");
            }

            // Проверяем заголовок A1:N1.
            var headerGet = service.Spreadsheets.Values.Get(sid, Esc(ws) + "!A1:N1");
            var headerResp = await headerGet.ExecuteAsync().ConfigureAwait(false);
            bool needsFix = true;
            // A missing or short header row, or any title that differs beyond letter case, leads
            // to a rewrite of A1:N1.
            if (headerResp.Values?.Count > 0)
            {
                var arr = headerResp.Values[0].Select(x => x?.ToString() ?? "").ToArray();
                if (arr.Length >= LogHeader.Length)
                {
                    var normalized = arr.Take(LogHeader.Length).ToArray();
                    needsFix = !normalized.SequenceEqual(LogHeader, StringComparer.OrdinalIgnoreCase);
                }
            }

            if (needsFix)
            {
                // RAW input keeps the titles as literal text.
                var hdrVr = new ValueRange { Values = new List<IList<object>> { LogHeader.Cast<object>().ToList<object>() } };
                var updHdrReq = service.Spreadsheets.Values.Update(hdrVr, sid, Esc(ws) + "!A1:N1");
                updHdrReq.ValueInputOption = SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.RAW;
                await updHdrReq.ExecuteAsync().ConfigureAwait(false);
                log("KKT_LOG: заголовки A-N записаны.");
            }

            // Stored only after every request has succeeded, so a failure here repeats the check
            // next time.
            _logHeadersEnsuredKey = key;
        }

        // Метод расчета расхождения времени с сервером Google
        private static TimeSpan MeasureGoogleClockOffset(Action<string> log)
        {
            // Any failure, including the seven-second cancellation, is logged and returns zero.
            // CreateCredential then uses the standard credential.
            try
            {
                // A HEAD request to the token endpoint is sent only for its Date header; no body
                // is needed.
                using (var req = new HttpRequestMessage(HttpMethod.Head, "https://oauth2.googleapis.com/token"))
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7)))
                using (var response = TimeProbeHttp.Send(req, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    var serverDate = response.Headers.Date;
                    if (!serverDate.HasValue)
                    {
                        log("Проверка часов: сервер не вернул заголовок Date.");
                        return TimeSpan.Zero;
                    }
                    // Positive when the server is ahead: server 12:03 against local 12:00 gives +3
                    // minutes. The Date header carries whole seconds only.
                    var offset = serverDate.Value.UtcDateTime - DateTime.UtcNow;
                    log($"Проверка часов: расхождение с Google {offset.TotalMinutes:F1} мин.");
                    return offset;
                }
            }
            catch (Exception ex)
            {
                log("Проверка часов не удалась: " + ex.Message);
                return TimeSpan.Zero;
            }
        }

        // Возвращает клиентские креденшалы
        private static Google.Apis.Http.IConfigurableHttpClientInitializer CreateCredential(
            string json, TimeSpan clockOffset, Action<string> log)
        {
            // Если часы сбиты на 2 минуты и более, Google отвечает invalid_grant.
            // Тогда JWT выписывается по часам, сдвинутым на измеренное расхождение.
            if (Math.Abs(clockOffset.TotalMinutes) >= 2.0)
            {
                // Example: an offset of -2.5 minutes takes this branch, and -1.5 minutes does not.
                try
                {
                    // Reads client_email and private_key from the service account JSON, so the
                    // credential can be built by hand with a custom clock.
                    var config = NewtonsoftJsonSerializer.Instance.Deserialize<JsonCredentialParameters>(json);
                    // Missing fields or a parse error fall through to the standard credential
                    // below, so a failed clock correction does not by itself stop client creation.
                    if (config != null && !string.IsNullOrWhiteSpace(config.ClientEmail) && !string.IsNullOrWhiteSpace(config.PrivateKey))
                    {
                        // OffsetClock shifts the clock used for token timestamps by the measured
                        // offset, so issue and expiry times follow the server's clock.
                        var initializer = new ServiceAccountCredential.Initializer(config.ClientEmail)
                        {
                            Scopes = new[] { SheetsService.Scope.Spreadsheets },
                            Clock = new OffsetClock(clockOffset)
                        };
                    
                        log($"Часы ПК сбиты на {clockOffset.TotalMinutes:F1} мин — JWT выписывается по времени сервера Google.");
                        return new ServiceAccountCredential(initializer.FromPrivateKey(config.PrivateKey));
                    }
                }
                catch (Exception ex)
                {
                    log("Коррекция часов не применена: " + ex.Message);
                }
            }

            // Without correction, the library loads the key JSON and scopes it to read-write
            // spreadsheet access.
            return GoogleCredential.FromJson(json).CreateScoped(SheetsService.Scope.Spreadsheets);
        }
        /// <summary>
        /// Clock that adds a fixed offset to local time. With +3 minutes, Now and UtcNow read three
        /// minutes later than the machine clock.
        /// </summary>
        private sealed class OffsetClock : Google.Apis.Util.IClock
        {
            private readonly TimeSpan _offset;
            public OffsetClock(TimeSpan offset) { _offset = offset; }
            public DateTime Now => DateTime.Now + _offset;
            public DateTime UtcNow => DateTime.UtcNow + _offset;
        }

        /// <summary>
        /// Returns the cached SheetsService while the stored key JSON keeps the same fingerprint.
        /// Otherwise it measures the clock offset, builds a credential and a new service, and
        /// records the fingerprint. Returns null, after logging, when no key is stored or building
        /// fails.
        /// </summary>
        private SheetsService EnsureClient(Action<string> log)
        {
            // The key is loaded on every call, even when the cached client is reused, because the
            // fingerprint check needs it.
            var json = _secretStore.LoadPlainText(log);
            if (string.IsNullOrWhiteSpace(json))
            {
                log("Google Sheets: ключ не найден.");
                return null;
            }

            // The fingerprint, not the JSON itself, is what later calls compare against.
            var fingerprint = CreateFingerprint(json);
            if (_service != null && string.Equals(_serviceKeyFingerprint, fingerprint, StringComparison.Ordinal))
                return _service;

            try
            {
                // Measured only when the client is rebuilt. A clock change after connecting is
                // therefore picked up only once the client is dropped, as after invalid_grant or a
                // key import.
                var clockOffset = MeasureGoogleClockOffset(log);
                var cred = CreateCredential(json, clockOffset, log);

                _service = new SheetsService(new BaseClientService.Initializer
                {
                    HttpClientInitializer = cred,
                    ApplicationName = "KKT Info Writer"
                });

                // Таймаут на OAuth/API-вызов: без него зависший запрос держал бы _sync
                // и блокировал все обращения к таблице.
                try { _service.HttpClient.Timeout = TimeSpan.FromSeconds(15); }
                catch (Exception ex) { log("Не удалось задать HttpClient.Timeout: " + ex.Message); }

                // Системный прокси машины с учётными данными текущего пользователя
                try
                {
                    // Installs the system proxy, with the current user's default credentials, as
                    // the process-wide WebRequest.DefaultWebProxy. A failure is logged and does
                    // not stop client creation.
                    var proxy = System.Net.WebRequest.GetSystemWebProxy();
                    if (proxy != null)
                    {
                        proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        System.Net.WebRequest.DefaultWebProxy = proxy;
                    }
                }
                catch (Exception ex)
                {
                    log("System proxy: " + ex.Message);
                }

                // Recording the fingerprint lets later calls with the same key reuse this client.
                _serviceKeyFingerprint = fingerprint;
                // A new client clears the header marker, so the next FindOrCreateByRnmAsync checks
                // the main worksheet again.
                _headersEnsuredKey = null;
                return _service;
            }
            catch (Exception ex)
            {
                log("Google Sheets клиент ошибка: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Ensures the worksheet exists and that row 1 holds Header in A-O. While
        /// _headersEnsuredKey matches sid::ws, the whole check is skipped.
        /// </summary>
        private async Task EnsureSheetAndHeaderAsync(SheetsService service, string sid, string ws, Action<string> log)
        {
            var key = sid + "::" + ws;
            if (string.Equals(_headersEnsuredKey, key, StringComparison.Ordinal))
                return;

            var spreadsheet = await service.Spreadsheets.Get(sid).ExecuteAsync().ConfigureAwait(false);
            // Titles are compared ignoring case, so an existing sheet that differs only in case is
            // reused, not added again.
            var exists = spreadsheet.Sheets?.Any(s => string.Equals(s.Properties?.Title, ws, StringComparison.OrdinalIgnoreCase)) == true;

            if (!exists)
            {
                await service.Spreadsheets.BatchUpdate(new BatchUpdateSpreadsheetRequest
                {
                    Requests = new List<Request> { new Request { AddSheet = new AddSheetRequest { Properties = new SheetProperties { Title = ws } } } }
                }, sid).ExecuteAsync().ConfigureAwait(false);
                log("Google Sheets: создан лист '" + ws + "'.");
            }

            var headerGet = service.Spreadsheets.Values.Get(sid, Esc(ws) + "!A1:O1");
            var headerResp = await headerGet.ExecuteAsync().ConfigureAwait(false);
            bool needsFix = true;
            if (headerResp.Values?.Count > 0)
            {
                var arr = headerResp.Values[0].Select(x => x?.ToString() ?? "").ToArray();
                // Fewer than 15 returned cells, as when trailing header cells are blank, counts as
                // a mismatch.
                if (arr.Length >= Header.Length)
                {
                    var normalized = arr.Take(Header.Length).ToArray();
                    // Column L's expected title is empty, so a non-empty L1 also triggers a
                    // rewrite that clears it. L2 below it is the key cell read by the L2 readers.
                    needsFix = !normalized.SequenceEqual(Header, StringComparer.OrdinalIgnoreCase);
                }
            }

            if (needsFix)
            {
                // RAW input keeps the titles as literal text.
                var hdrVr = new ValueRange { Values = new List<IList<object>> { Header.Cast<object>().ToList<object>() } };
                var updHdrReq = service.Spreadsheets.Values.Update(hdrVr, sid, Esc(ws) + "!A1:O1");
                updHdrReq.ValueInputOption = SpreadsheetsResource.ValuesResource.UpdateRequest.ValueInputOptionEnum.RAW;
                await updHdrReq.ExecuteAsync().ConfigureAwait(false);
                log("Google Sheets: заголовки A-O записаны.");
            }

            // Set after all requests succeed. An exception leaves it unset, so the check repeats
            // on the next call.
            _headersEnsuredKey = key;
        }

        // Отдельный http-клиент для быстрой проверки смещения часов.
        private static readonly HttpClient TimeProbeHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Шифрование/расшифровка значения ключом L2; без ключа значение остаётся как есть.
        private static string Enc(string v, ref byte[] k) => k == null ? v : AesGcmCipher.Encrypt(v, k);
        /// <summary>
        /// A null key means plain-text mode, so the value passes through unchanged in both Enc and
        /// Dec.
        /// </summary>
        private static string Dec(string v, byte[] k) => k == null ? v : AesGcmCipher.DecryptOrOriginal(v, k);

        /// <summary>
        /// Sends every non-null range in one values.batchUpdate request with RAW input. Text such
        /// as ciphertext or "0012" is stored exactly as given, not parsed as a number, date or
        /// formula. An empty or null list sends nothing.
        /// </summary>
        private static async Task BatchUpdateValuesAsync(SheetsService service, string sid, IEnumerable<ValueRange> ranges)
        {
            var valid = ranges?.Where(v => v != null)?.ToList() ?? new List<ValueRange>();
            if (valid.Count == 0)
                return;

            await service.Spreadsheets.Values.BatchUpdate(new BatchUpdateValuesRequest
            {
                ValueInputOption = "RAW",
                Data = valid
            }, sid).ExecuteAsync().ConfigureAwait(false);
        }

        private static string Esc(string s)
        {
            // Only spaces, exclamation marks and quotes trigger quoting. Examples: KKT_INFO is
            // returned as is, "My Log" becomes 'My Log', and "Log's" becomes 'Log''s'.
            if (!s.Contains(' ') && !s.Contains('!') && !s.Contains('\'')) return s;
            return "'" + s.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Compares the five fields written to B-G plus the shift flag. A Shift24hText change that
        /// keeps the presence of "Превышено" the same is not a change. Both snapshots must be
        /// non-null.
        /// </summary>
        public static bool HasDeviceDataChanged(KktSnapshot current, KktSnapshot previous)
        {
            if (current.OrgName != previous.OrgName) return true;
            if (current.Inn != previous.Inn) return true;
            if (current.KktRegNumber != previous.KktRegNumber) return true;
            if (current.FnDaysLeft != previous.FnDaysLeft) return true;
            if (current.ComPort != previous.ComPort) return true;

            var currentShift24hExceeded = !string.IsNullOrWhiteSpace(current.Shift24hText) &&
                                          current.Shift24hText.Contains("Превышено");
            var prevShift24hExceeded = !string.IsNullOrWhiteSpace(previous.Shift24hText) &&
                                       previous.Shift24hText.Contains("Превышено");
            if (currentShift24hExceeded != prevShift24hExceeded) return true;

            return false;
        }

        /// <summary>
        /// Tries each pattern in DateFormats, in order, with the invariant culture, then falls back
        /// to a free parse with the current culture. The value must not be null, since it is
        /// trimmed first.
        /// </summary>
        public static DateTime? TryParseDate(string value)
        {
            foreach (var fmt in DateFormats)
            {
                // Exact patterns run first, so a dd.MM.yyyy value is read day-first rather than
                // left to the culture-dependent parse below.
                if (DateTime.TryParseExact(value.Trim(), fmt, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dt))
                    return dt;
            }
            if (DateTime.TryParse(value.Trim(), out var dt2))
                return dt2;
            return null;
        }

        /// <summary>
        /// Hashes the characters with a multiplier of 31, wrapping on overflow inside unchecked;
        /// the result only serves to notice that the stored key JSON changed. Example: "A" (65)
        /// gives 17 * 31 + 65 = 592, and "AB" gives 592 * 31 + 66 = 18418.
        /// </summary>
        private static string CreateFingerprint(string input)
        {
            unchecked
            {
                int hash = 17;
                foreach (char c in input)
                    hash = (hash * 31) + c;
                return hash.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Accepts a bare ID of at least 20 allowed characters, or takes the segment after
        /// /spreadsheets/d/ from a URL. Blank input, or anything else, gives null. Example:
        /// .../spreadsheets/d/abc123/edit yields abc123.
        /// </summary>
        private static string ExtractSpreadsheetId(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return null;
            var s = val.Trim();
            if (Regex.IsMatch(s, @"^[a-zA-Z0-9-_]{20,}$")) return s;
            var m = Regex.Match(s, @"/spreadsheets/d/([a-zA-Z0-9-_]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }
    }
}
