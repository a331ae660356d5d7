using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace EvvoDex.Services;

/// <summary>
/// Выгрузка документов ФН одним JSON-файлом (корень { "Ofd", "Checks": [...] }) —
/// чеки за период, по номерам ФД или последние N чеков.
/// </summary>
public static partial class FnCheckJsonExportService
{
    // Служебные ключи-маркеры в словаре TLV документа (отрицательные, чтобы не пересекаться с тегами).
    private const int BriefMarkerTag = -1;
    private const int NonCheckMarkerTag = -2;
    private const int UnreadMarkerTag = -3;
    private const int DeadMarkerTag = -4;
    private const int BriefOpTag = -5;
    private const int FnNoDataTag = -6;
    private const int ShiftBoundaryMarkerTag = -7;
    /// <summary>
    /// Код ставки НДС 6 = «без НДС».
    /// </summary>
    private const int VatCodeNone = 6;

    // Подряд шедшие сбои обработки JSON; сбрасывается в начале каждой выгрузки.
    [ThreadStatic] private static int processJsonFailsInRow;

    static FnCheckJsonExportService()
    {
        // регистрирует провайдер кодировок — иначе Encoding.GetEncoding(866) может не найти кодировку
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { /* уже зарегистрирован */ }
    }

    /// <summary>
    /// Название типа операции чека («Приход», «Расход» и т.д.) по коду;
    /// null для неизвестных кодов.
    /// </summary>
    public static string? OperationTypeText(int? code) => code switch
    {
        1 => "Приход",
        2 => "Возврат прихода",
        3 => "Расход",
        4 => "Возврат расхода",
        _ => null,
    };

    /// <summary>
    /// Название ставки НДС по коду; пустая строка для неизвестных кодов.
    /// </summary>
    public static string VatRateName(int code) => code switch
    {
        1 => "20%",
        2 => "10%",
        3 => "20/120",
        4 => "10/110",
        5 => "0%",
        6 => "без НДС",
        7 => "5%",
        8 => "7%",
        9 => "5/105",
        10 => "7/107",
        11 => "22%",
        12 => "22/122",
        _ => "",
    };

    /// <summary>
    /// Приводит имена типа операции и ставок НДС обратно к числовым кодам. Неизвестный
    /// тип операции удаляется, неизвестная ставка становится кодом 0.
    /// </summary>
    public static void NormalizeCheckForService(JsonObject check)
    {
        if (check["operationType"] is JsonValue vOp && vOp.TryGetValue<string>(out var opName))
        {
            int? code = null;
            for (int i = 1; i <= 4; i++)
                if (string.Equals(OperationTypeText(i), opName?.Trim(), StringComparison.OrdinalIgnoreCase))
                    code = i;
            if (code.HasValue) check["operationType"] = code.Value;
            else check.Remove("operationType");
        }
        if (check["items"] is not JsonArray items) return;
        foreach (var itemNode in items)
        {
            if (itemNode is not JsonObject item) continue;
            if (item["nds"] is JsonValue v && v.TryGetValue<string>(out var rateName))
            {
                int code = 0;
                for (int i = 1; i <= 12; i++)
                    if (string.Equals(VatRateName(i), rateName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        code = i;
                item["nds"] = code;
            }
        }
    }

    // Выгрузка чеков в JSON под блокировкой устройства, с приостановленным опросом
    public static ExportResult ExportChecksJson(
        AtolFptr10Service svc,
        Action<string> log,
        Action<int, int>? progress = null,
        string? fallbackFn = null,
        string? fallbackRnm = null,
        string? fallbackInn = null,
        string? fallbackAddress = null,
        DateTime? dateFrom = null,
        DateTime? dateTo = null,
        int? lastChecks = null,
        string? ofdName = null,
        CancellationToken ct = default,
        Action<JsonArray, int>? onChecksBatch = null,
        int batchSize = 10,
        Action<int, DateTime?, JsonObject>? onUnreadable = null,
        int? docFrom = null,
        int? docTo = null)
    {
        // The device lock is taken first and polling is suspended inside it; the suspension is
        // scoped to the lambda, so it ends when the export returns or throws.
        return svc.WithDeviceLock(() =>
        {
            using var _ = svc.SuspendPolling();
            // batchSize is clamped to at least 1, and "-" is used as the OFD name whenever Clean
            // yields null.
            return ExportChecksJsonCore(svc, log, progress, fallbackFn, fallbackRnm, fallbackInn, fallbackAddress, dateFrom, dateTo, lastChecks, Clean(ofdName) ?? "-", ct, onChecksBatch, Math.Max(1, batchSize), onUnreadable, docFrom, docTo);
        });
    }

    /// <summary>
    /// Дата первого фискального документа ФН (ФД №1). null — не удалось прочитать.
    /// </summary>
    public static DateTime? TryGetFnFirstDocumentDate(
        AtolFptr10Service svc)
    {
        return svc.WithDeviceLock(() =>
        {
            using var _ = svc.SuspendPolling();
            return TryReadDocDateTime(svc, 1);
        });
    }

    // Ядро выгрузки (под блокировкой устройства, опрос приостановлен)
    private static ExportResult ExportChecksJsonCore(AtolFptr10Service svc, Action<string> log, Action<int, int>? progress, string? fallbackFn, string? fallbackRnm, string? fallbackInn, string? fallbackAddress, DateTime? dateFrom, DateTime? dateTo, int? lastChecks, string? ofdName, CancellationToken ct, Action<JsonArray, int>? onChecksBatch, int batchSize, Action<int, DateTime?, JsonObject>? onUnreadable, int? docFrom, int? docTo)
    {
        var sw = Stopwatch.StartNew();
        // «последние N чеков» — фильтр по датам не применяется
        if (lastChecks.HasValue) { dateFrom = dateTo = null; }

        var f = svc.Fptr;
        // The counter is ThreadStatic, so each thread keeps its own streak; resetting it here
        // stops failures from an earlier export on this thread carrying over.
        processJsonFailsInRow = 0; // сбрасываем серию от прошлой выгрузки

        int lastDoc = ReadLastDocumentNumber(svc, log);
        // A non-positive last document number aborts the whole export rather than producing an
        // empty file.
        if (lastDoc <= 0) throw new InvalidOperationException("Не удалось прочитать номер последнего документа ФН.");

        var from = dateFrom?.Date;
        // A dateTo at any time of day becomes 23:59:59 of that day, so every receipt of the last
        // day falls inside the period.
        var toEnd = dateTo?.Date.AddDays(1).AddSeconds(-1);   // конец дня, чтобы не отрезать чеки последнего дня

        // Состояние выгрузки: счётчики, общие для ядра и помощников (ReadDocuments.cs), живут только в нём.
        var state = new ExportState
        {
            svc = svc, log = log, ct = ct, f = f, lastDoc = lastDoc, from = from, toEnd = toEnd,
            // Without a date filter the core spans everything; the later extension logic only moves
            // coreHi when it is not int.MaxValue.
            coreLo = 1, coreHi = int.MaxValue, reportLo = 1, reportHi = int.MaxValue,  // диапазон прогресса
            onChecksBatch = onChecksBatch, onUnreadable = onUnreadable, batchSize = batchSize,
            docTypes = new(), checks = new(), shortJson = new(), scannedDocs = new(), exportedDocs = new(),
            pendingDead = new(), swJsonDoc = new Stopwatch(), jsonOptions = BuildJsonOptions(),
            // Реквизиты ККТ; начальные — переданные извне.
            lastFn = Clean(fallbackFn), lastRnm = Clean(fallbackRnm), lastInn = Clean(fallbackInn),
            lastAddress = Clean(fallbackAddress),
        };
        bool BeforePeriod(int n) => IsBeforeRange(n, ref state);
        bool AfterPeriod(int n) => IsAfterRange(n, ref state);
        bool InPeriod(int n) => IsInRange(n, ref state);
        void MarkDocScanned(int doc) => MarkScanned(doc, ref state);
        Dictionary<int, List<byte[]>>? ReadFnDocTlvs(int doc) => ReadDocTags(doc, ref state);
        void Enqueue(int doc, Dictionary<int, List<byte[]>> tlvs, bool export) => QueueDoc(doc, tlvs, export, ref state);
        void FlushDeadUndecided() => FlushPendingDead(ref state);
        void FlushPending() { FlushPendingDead(ref state); FlushChecks(ref state); }

        int chunkStart = 1, chunkEnd = lastDoc;
        DateTime? firstDate = null;
        bool probablyEmpty = false, maybeUndated = false;
        if (from.HasValue || toEnd.HasValue)
        {
            // документы в ФН монотонны по дате ⇒ документ №1 и документ №N сразу
            // дают нижнюю и верхнюю границу — широкие периоды не перебираются сплошняком
            firstDate = TryReadDocDateTime(svc, 1);
            var lastDocDate = TryReadDocDateTime(svc, lastDoc);
            log($"FN EXPORT: даты ФН: ФД №1 = {firstDate?.ToString("yyyy-MM-dd HH:mm") ?? "нет"}, ФД №{lastDoc} = {lastDocDate?.ToString("yyyy-MM-dd HH:mm") ?? "нет"}.");

            if (from.HasValue)
            {
                // The out flag feeds maybeUndated, which later forces the control scan outside the
                // range even when receipts were found.
                var lo = FindFirstDocOnOrAfter(svc, log, lastDoc, from.Value, out var loProbablyEmpty);
                maybeUndated |= loProbablyEmpty;
                if (lo.HasValue) { chunkStart = lo.Value; log($"FN EXPORT: первый ФД с датой ≥ {from:yyyy-MM-dd} → №{lo.Value}."); }
                else log("FN EXPORT: бинарный поиск начала периода не удался — читаю с ФД №1 с фильтром по дате.");
            }
            if (toEnd.HasValue)
            {
                var hi = FindLastDocOnOrBefore(svc, log, lastDoc, toEnd.Value, out var hiProbablyEmpty);
                maybeUndated |= hiProbablyEmpty;
                if (hi.HasValue) { chunkEnd = hi.Value; log($"FN EXPORT: последний ФД с датой ≤ {toEnd:yyyy-MM-dd HH:mm} → №{hi.Value}."); }
                else log("FN EXPORT: бинарный поиск конца периода не удался — читаю до последнего ФД с фильтром по дате.");
            }

            // ядро [lo, hi] найдено по датам: проверяются соседи ядра и его края.
            // Окно расширяется на ±30 ФД (±5, если границы подтвердились).
            if (from != null && toEnd != null && chunkStart >= 1 && chunkEnd <= lastDoc && chunkEnd >= chunkStart - 1)
            {
                probablyEmpty = BeforePeriod(chunkStart - 1)
                              && AfterPeriod(chunkEnd + 1)
                              && (chunkEnd < chunkStart || (InPeriod(chunkStart) && InPeriod(chunkEnd)));
            }
            state.coreLo = chunkStart; state.coreHi = chunkEnd;
            if (chunkStart <= chunkEnd)
            {
                // For example, a core of 100..120 becomes 70..150 when unconfirmed and 95..125
                // when confirmed, always clamped to 1..lastDoc.
                int widen = probablyEmpty ? 5 : 30;
                chunkStart = Math.Max(1, chunkStart - widen);
                chunkEnd = Math.Min(lastDoc, chunkEnd + widen);
            }
            log($"FN EXPORT: период {from:yyyy-MM-dd}..{dateTo:yyyy-MM-dd} → документы {chunkStart}..{chunkEnd}.");
            // Widening is skipped for an empty core, so this branch is reached only when the date
            // search found no documents between the bounds.
            if (chunkStart > chunkEnd)
            {
                // Период вне дат ФН или границы подтвердились — документов в периоде нет;
                // иначе полный перебор ФН с фильтром по дате.
                if ((firstDate.HasValue && lastDocDate.HasValue && ((toEnd.HasValue && toEnd.Value < firstDate.Value) || (from.HasValue && from.Value > lastDocDate.Value))) || probablyEmpty)
                {
                    log("FN EXPORT: за указанный период документов в ФН нет.");
                    return new ExportResult { Json = JsonSerializer.Serialize(new ChecksRoot { Ofd = ofdName }, BuildJsonOptions()), ChecksCount = 0, DocumentsScanned = 0, FnFirstDocumentDate = firstDate };
                }
                log("FN EXPORT: границы периода не определились достоверно — полный перебор ФН с фильтром по дате.");
                chunkStart = 1; chunkEnd = lastDoc;
                state.coreLo = 1; state.coreHi = lastDoc;
            }
        }
        // Выгрузка по номерам ФД (без дат): границы фиксированы.
        bool byDocNumbers = docFrom.HasValue && !lastChecks.HasValue && from == null && toEnd == null;
        if (byDocNumbers)
        {
            chunkStart = Math.Max(1, docFrom!.Value);
            chunkEnd = Math.Min(lastDoc, docTo ?? docFrom!.Value);
        }

        if (lastChecks.HasValue)
            log($"FN EXPORT: последний ФД № {lastDoc}. Ищу последние {lastChecks.Value} чеков (с конца)...");
        else
            log($"FN EXPORT: последний ФД № {lastDoc}. Читаю документы {chunkStart}..{chunkEnd}...");

        // Константы libfptr читаются динамически по имени; для TAG_VALUE есть значение по умолчанию.
        state.pRecordsType = svc.GetConstInt("LIBFPTR_PARAM_RECORDS_TYPE");
        state.rtFnDocTlvs = svc.GetConstInt("LIBFPTR_RT_FN_DOCUMENT_TLVS");
        state.pDocNumber = svc.GetConstInt("LIBFPTR_PARAM_DOCUMENT_NUMBER");
        state.pRecordsId = svc.GetConstInt("LIBFPTR_PARAM_RECORDS_ID");
        // This numeric value is the fallback when the driver does not expose the constant by name.
        state.pTagValue = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_VALUE") ?? 65624;
        state.pTagNumber = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_NUMBER");
        state.pFnDocType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DOCUMENT_TYPE");

        // «последние N чеков»: идём с конца ФН до N-го чека (документа с тегом 1054).
        if (lastChecks is > 0)
        {
            int last = lastChecks.Value;
            int found = 0, firstFoundDoc = int.MaxValue;
            var candidates = new List<(int Doc, Dictionary<int, List<byte[]>> Tlvs)>();
            int cand = lastDoc;
            state.deadInRow = 0;
            // The loop leaves cand on the document just below the N-th receipt, and the
            // shift-boundary search continues from there.
            for (; cand >= 1 && found < last; cand--)
            {
                MarkDocScanned(cand);
                var tlvs = ReadFnDocTlvs(cand);
                if (tlvs == null) continue;
                candidates.Add((cand, tlvs));
                if (tlvs.ContainsKey(1054))
                {
                    found++;
                    firstFoundDoc = cand;
                    if (found == 1 || found == last || found % 5 == 0)
                        progress?.Invoke(found, last);
                }
            }

            // Если у найденных чеков нет номера смены или чека (1038/1042) — дочитываем назад
            // до границы смены, не дальше 400 ФД.
            bool hasMissingShiftInfo = candidates.Any(c => c.Tlvs.ContainsKey(1054)
                && (!c.Tlvs.ContainsKey(1038) || !c.Tlvs.ContainsKey(1042)));
            if (!hasMissingShiftInfo)
                log("FN EXPORT: в чеках есть номер смены и чека (1038/1042) — поиск границы смены пропущен.");
            bool foundBoundary = !hasMissingShiftInfo;
            state.deadInRow = 0;
            // Non-receipt documents are kept as candidates as well, so the shift boundary document
            // is also passed to Enqueue.
            for (int i = 0; hasMissingShiftInfo && cand >= 1 && i < 400; cand--, i++)
            {
                MarkDocScanned(cand);
                var tlvs = ReadFnDocTlvs(cand);
                if (tlvs == null) continue;
                candidates.Add((cand, tlvs));
                if (IsShiftBoundaryDoc(tlvs)) { foundBoundary = true; break; }
            }
            if (!foundBoundary && cand >= 1)
                log($"FN EXPORT: граница смены не найдена в пределах 400 ФД — номер смены/чека в смене может остаться пустым.");

            // По возрастанию номера ФД.
            candidates.Reverse();
            foreach (var (cDoc, cTlvs) in candidates)
                Enqueue(cDoc, cTlvs, export: cDoc >= firstFoundDoc);
            FlushDeadUndecided();
            progress?.Invoke(found, last);
        }
        else
        {
            // Первые до 200 ФД диапазона читаются заранее: если у первого чека нет 1038/1042,
            // нужен прогрев — чтение назад до границы смены.
            var prefetched = new Dictionary<int, Dictionary<int, List<byte[]>>?>();
            // Warm-up never runs when the range starts at document 1 or in document-number mode.
            bool warmUp = chunkStart > 1 && !byDocNumbers;

            if (warmUp)
            {
                state.deadInRow = 0;
                // Prefetched documents are reused by the main pass, so each one in the first 200
                // is read from the FN only once.
                for (int doc = chunkStart; doc <= chunkEnd && doc < chunkStart + 200; doc++)
                {
                    var tlvs = ReadFnDocTlvs(doc);
                    prefetched[doc] = tlvs;
                    // Keys -1 and -3 are BriefMarkerTag and UnreadMarkerTag. Only a fully read
                    // receipt decides whether warm-up is needed.
                    if (tlvs is not null && tlvs.ContainsKey(1054) && !tlvs.ContainsKey(BriefMarkerTag) && !tlvs.ContainsKey(UnreadMarkerTag))
                    {
                        // If the first full receipt lacks 1038 or 1042, warmUp stays true and the
                        // backward warm-up runs.
                        if (!tlvs.ContainsKey(1038) || !tlvs.ContainsKey(1042)) break;
                        warmUp = false;
                        log("FN EXPORT: в чеках есть номер смены и чека (1038/1042) — прогрев смены пропущен.");
                        break;
                    }
                }
            }
            if (warmUp)
            {
                var windowDocs = new List<(int Doc, Dictionary<int, List<byte[]>> Tlvs)>();
                bool warmUpBoundaryFound = false;
                int doc = chunkStart - 1;

                // Не дальше 400 ФД; после 30 коротких ФД подряд прогрев прекращается.
                int deadSkipRun = 0;
                state.deadInRow = 0;
                for (int i = 0; doc >= 1 && i < 400; doc--, i++)
                {
                    MarkDocScanned(doc);
                    var tlvs = ReadFnDocTlvs(doc);
                    if (tlvs is null) continue;
                    // Brief or unread documents count toward the limit of 30 in a row. Any full
                    // document resets the run, while null reads neither count nor reset it.
                    if (tlvs.ContainsKey(BriefMarkerTag) || tlvs.ContainsKey(UnreadMarkerTag))
                    {
                        if (++deadSkipRun >= 30)
                        {
                            log("FN EXPORT: до начала периода ФН отдаёт документы только коротко — прогрев смены прекращён.");
                            break;
                        }
                        continue;
                    }
                    deadSkipRun = 0;
                    windowDocs.Add((doc, tlvs));
                    if (IsShiftBoundaryDoc(tlvs)) { warmUpBoundaryFound = true; break; }
                }
                if (!warmUpBoundaryFound && doc >= 1)
                    log($"FN EXPORT: граница смены до начала периода не найдена в пределах 400 ФД.");

                // По возрастанию номера ФД
                windowDocs.Reverse();
                foreach (var (wDoc, wTlvs) in windowDocs)
                    Enqueue(wDoc, wTlvs, export: false);
            }

            // Основной проход; если следующий ФД ещё в периоде — диапазон продлевается.
            int total = chunkEnd - chunkStart + 1, done = 0;
            state.reportLo = chunkStart; state.reportHi = chunkEnd;
            bool extendedToNext = false;
            state.deadInRow = 0;
            // The loop variable holds a document number. chunkEnd can grow inside the loop, and
            // the condition is re-evaluated on each pass.
            for (int doc = chunkStart; doc <= chunkEnd; doc++)
            {
                MarkDocScanned(doc);
                done++;
                if (done == 1 || doc == chunkEnd || done % 10 == 0)
                    progress?.Invoke(done, total);

                // Remove both fetches the prefetched entry and drops it, so a document is never
                // taken from the cache twice.
                var tlvs = prefetched.Remove(doc, out var prefetch) ? prefetch : ReadFnDocTlvs(doc);
                if (tlvs != null)
                    Enqueue(doc, tlvs, export: true);

                // Only the last document of the range is probed, and only for a date filter
                // outside document-number mode. Each hit adds one document, so the loop walks
                // forward until a date passes toEnd or lastDoc is reached.
                if (doc == chunkEnd && !byDocNumbers && toEnd.HasValue && doc < lastDoc)
                {
                    var nextDate = TryReadDocDateTime(svc, doc + 1);
                    if (nextDate.HasValue && nextDate.Value <= toEnd.Value)
                    {
                        if (!extendedToNext)
                            log($"FN EXPORT: ФД №{doc + 1} ({nextDate.Value:yyyy-MM-dd HH:mm}) ещё в периоде — читаю дальше границы.");
                        extendedToNext = true;
                        chunkEnd++;
                        state.reportHi = chunkEnd;
                        if (state.coreHi != int.MaxValue) state.coreHi = Math.Max(state.coreHi, chunkEnd);
                        total++;
                    }
                }
            }
            FlushDeadUndecided();
            progress?.Invoke(total, total);

            // Контрольный перебор вне прочитанного диапазона, если чеков не нашлось или поиск
            // натыкался на ФД без дат: ±500 ФД вокруг диапазона, если чеки есть, иначе весь ФН.
            bool narrowed = chunkStart > 1 || chunkEnd < lastDoc;
            var emptyAfterScan = state.totalChecks == 0 || maybeUndated;
            if ((from.HasValue || toEnd.HasValue) && emptyAfterScan && narrowed && !probablyEmpty)
            {
                log(state.totalChecks == 0
                    ? "FN EXPORT: в границах бинарного поиска чеков не нашлось — контрольный перебор остального ФН с фильтром по дате."
                    : "FN EXPORT: бинарный поиск натыкался на ФД без дат — контрольный перебор остального ФН с фильтром по дате.");
                state.reportLo = 1; state.reportHi = lastDoc; state.reportNeedsDate = true;
                bool aroundCore = state.totalChecks > 0;
                // For example, with a range of 1000..1100 and receipts found, the control scan
                // covers 500..999 and 1101..1600, capped at lastDoc.
                int checkLo = aroundCore ? Math.Max(1, chunkStart - 500) : 1;
                int checkHi = aroundCore ? Math.Min(lastDoc, chunkEnd + 500) : lastDoc;
                // The total counts only the documents outside the range that was already read.
                int checkDone = 0, checkTotal = (chunkStart - checkLo) + (checkHi - chunkEnd);
                state.deadInRow = 0;
                // The part after the range is scanned first, continuing the shift state left by
                // the main pass.
                for (int doc = chunkEnd + 1; doc <= checkHi; doc++)
                {
                    MarkDocScanned(doc);
                    if (++checkDone % 10 == 0) progress?.Invoke(checkDone, checkTotal);
                    var tlvs = ReadFnDocTlvs(doc);
                    if (tlvs != null) Enqueue(doc, tlvs, export: true);
                }
                FlushDeadUndecided();

                // Перед проходом по документам до диапазона состояние смены сбрасывается.
                state.lastShiftNumber = null; state.checksInShift = 0; state.shiftBoundarySeen = false;
                state.shiftCountBroken = false; state.lastGoodDocDate = null;
                state.deadInRow = 0;
                for (int doc = checkLo; doc < chunkStart; doc++)
                {
                    MarkDocScanned(doc);
                    if (++checkDone % 10 == 0) progress?.Invoke(checkDone, checkTotal);
                    var tlvs = ReadFnDocTlvs(doc);
                    if (tlvs != null) Enqueue(doc, tlvs, export: true);
                }
                FlushDeadUndecided();
                if (progress != null) progress(checkTotal, checkTotal);
            }
        }
        FlushPending();

        var elapsed = sw.Elapsed;
        // The 1 ms floor keeps the rate division from dividing by zero.
        double secs = Math.Max(elapsed.TotalSeconds, 0.001);
        log($"FN EXPORT: просмотрено документов: {state.scanned}, найдено чеков: {state.totalChecks}, не прочиталось: {state.unreadable} (из них чеки без товаров, только короткий вид в ФН: {state.shortChecks}); прочиталось со второй попытки: {state.retriedOk}.");
        log($"FN EXPORT: скорость — {state.scanned / secs:0.0} ФД/с ({state.scanned} ФД за {secs:0} с); дозапросов getFnDocument: {state.jsonDocCalls}, на них ушло {state.swJsonDoc.Elapsed.TotalSeconds:0} с.");

        var root = new ChecksRoot { Ofd = ofdName, Checks = state.checks };
        var json = JsonSerializer.Serialize(root, state.jsonOptions);
        return new ExportResult { Json = json, ChecksCount = state.totalChecks, DocumentsScanned = state.scanned, DocumentsUnreadable = state.unreadable, DocumentsShort = state.shortChecks, FnFirstDocumentDate = firstDate };
    }

    /// <summary>
    /// Сведения о непрочитанном ФД: номер, дата, фискальный признак, тип документа,
    /// при наличии — сумма и тип операции, а также причина.
    /// </summary>
    private static JsonObject UnreadInfo(int doc, DateTime? dt, string fp, string type, decimal? total, int? operationType, string reason)
    {
        var info = new JsonObject
        {
            ["documentNumber"] = doc.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["dateTime"] = FormatDateTime(dt),
            ["fp"] = fp,
            ["documentType"] = type,
        };
        if (total.HasValue) info["total"] = total.Value;
        if (operationType.HasValue) info["operationType"] = operationType.Value;
        info["reason"] = reason;
        return info;
    }

    /// <summary>
    /// Числовой код ошибки драйвера из начала строки ("123 Текст" -> 123); null, если
    /// кода нет или это исключение (префикс "EX ").
    /// </summary>
    private static int? DriverErrorCode(string? err)
    {
        // NumberStyles.None rejects signs and whitespace, so "-5 text" gives null, while "42" with
        // no space gives 42.
        if (string.IsNullOrEmpty(err) || err.StartsWith("EX ", StringComparison.Ordinal)) return null;
        int space = err.IndexOf(' ');
        return int.TryParse((space < 0 ? err : err[..space]), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int code) ? code : null;
    }

    /// <summary>
    /// Only the low 32 bits are kept, big-endian. For example, 16909060 (0x01020304) becomes 01 02
    /// 03 04.
    /// </summary>
    private static byte[] FpBytes(ulong fp) =>
        [(byte)(fp >> 24), (byte)(fp >> 16), (byte)(fp >> 8), (byte)fp];

    // Фискальный признак из текста: десятичное число или hex-строка; null — если не разобрать
    private static byte[]? ParseFpText(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // A string with no a–f letters is always read as decimal, so "1234" becomes 00 00 04 D2.
        // Hex text of odd length makes FromHexString throw, which yields null.
        if (!s.Any(c => c is >= 'a' and <= 'f' or >= 'A' and <= 'F'))
            return ulong.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var dec)
                ? FpBytes(dec) : null;
        try { return Convert.FromHexString(s); }
        catch { return null; }
    }

    /// <summary>
    /// Короткий документ: в теле документа или в корне JSON стоит "short": true.
    /// </summary>
    private static bool IsShortJson(JsonElement root)
    {
        try
        {
            var body = ExtractDocBody(root);
            foreach (var node in new[] { body, root })
            {
                // Only a JSON true counts; the string "true" does not mark a document as short.
                if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("short", out var p) && p.ValueKind == JsonValueKind.True)
                    return true;
            }
        }
        catch { /* не разобрать — считаем обычным документом */ }
        return false;
    }

    private static byte[] StringBytes(string s)
    {
        // Code page 866 depends on the provider registered in the static constructor; if the
        // lookup throws, UTF-8 bytes are returned instead.
        try { return Encoding.GetEncoding(866).GetBytes(s); }
        catch { return Encoding.UTF8.GetBytes(s); }
    }

    /// <summary>
    /// The wall-clock value is relabelled as UTC, so no local offset is applied. The seconds are
    /// cast to uint and written in the machine's byte order.
    /// </summary>
    private static byte[] WallClockBytes(DateTime wallClock) =>
        BitConverter.GetBytes((uint)new DateTimeOffset(DateTime.SpecifyKind(wallClock, DateTimeKind.Utc)).ToUnixTimeSeconds());

    /// <summary>
    /// Документ — чек, БСО или их коррекция? Коды типов берутся из констант драйвера,
    /// при их отсутствии — значения по умолчанию.
    /// </summary>
    private static bool IsCheckType(AtolFptr10Service svc, int type)
    {
        // The driver constants are looked up again on every call.
        int receipt = svc.TryGetConstInt("LIBFPTR_FN_DOC_RECEIPT") ?? 3,
            bso = svc.TryGetConstInt("LIBFPTR_FN_DOC_BSO") ?? 4,
            correction = svc.TryGetConstInt("LIBFPTR_FN_DOC_CORRECTION") ?? svc.TryGetConstInt("LIBFPTR_FN_DOC_RECEIPT_CORRECTION") ?? 31,
            bsoCorrection = svc.TryGetConstInt("LIBFPTR_FN_DOC_BSO_CORRECTION") ?? 41;
        return type == receipt || type == bso || type == correction || type == bsoCorrection;
    }

}
