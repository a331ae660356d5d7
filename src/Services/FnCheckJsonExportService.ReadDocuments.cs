/*
 * Decodes the tag values of fiscal documents and reads each document's tags, with fallbacks when
 * the full read fails. Raw values are little-endian byte arrays turned into integers, cent
 * amounts, scaled decimals, Unix times or code page 866 text. ReadDocTags calls ReadTlvs, then
 * falls back to a short JSON form, a brief query or a brief read, and finally builds a marker
 * stub; five empty documents in a row abort the export unless the device still answers. QueueDoc
 * holds documents marked dead until a readable one arrives, and HandleDoc keeps the per-document
 * ExportState fields in step around ProcessDoc.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace EvvoDex.Services;

public static partial class FnCheckJsonExportService
{
    /// <summary>
    /// Returns null when the index-th value of the tag is absent; otherwise reads it as whole
    /// cents, so {0x10, 0x27} becomes 10000 and then 100.00.
    /// </summary>
    private static decimal? NthMoney(Dictionary<int, List<byte[]>> tags, int tag, int index)
    {
        var value = Nth(tags, tag, index);
        return value == null ? null : ToMoney(value);
    }

    /// <summary>
    /// Same lookup as NthMoney, but the value is parsed by ParseFvln, whose first byte sets the
    /// scale.
    /// </summary>
    private static decimal? NthFvln(Dictionary<int, List<byte[]>> tags, int tag, int index)
    {
        var value = Nth(tags, tag, index);
        return value == null ? null : ParseFvln(value);
    }

    /// <summary>
    /// Text that is empty or only whitespace after decoding counts as missing, so callers can fall
    /// back with ?? on null alone.
    /// </summary>
    private static string? FirstString(Dictionary<int, List<byte[]>> tags, int tag)
    {
        var value = First(tags, tag);
        if (value == null)
            return null;
        var text = DecodeString(value);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// An empty value gives null; the cast keeps only the low 32 bits of up to 8 bytes.
    /// </summary>
    private static uint? FirstUInt(Dictionary<int, List<byte[]>> tags, int tag)
    {
        var value = First(tags, tag);
        return value is { Length: > 0 } ? (uint)ToUIntLe(value) : null;
    }

    private static decimal? FirstMoney(Dictionary<int, List<byte[]>> tags, int tag)
    {
        var value = First(tags, tag);
        return value == null ? null : ToMoney(value);
    }

    /// <summary>
    /// Zero gives null. So does a value past long.MaxValue, which turns negative in the cast, so an
    /// unset time never shows as 1970.
    /// </summary>
    private static DateTime? FirstUnixTime(Dictionary<int, List<byte[]>> tags, int tag)
    {
        var value = First(tags, tag);
        if (value is not { Length: > 0 })
            return null;
        var seconds = (long)ToUIntLe(value);
        if (seconds <= 0)
            return null;
        return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }

    /// <summary>
    /// Little-endian: bytes are read from the last one back to the first, and anything after the
    /// eighth byte is ignored, so {0x39, 0x30} gives 0x3039 = 12345 and an empty array gives 0.
    /// </summary>
    private static ulong ToUIntLe(byte[] v)
    {
        ulong result = 0;
        for (var i = Math.Min(v.Length, 8) - 1; i >= 0; i--)
            result = result << 8 | v[i];
        return result;
    }

    private static decimal ToMoney(byte[] v) => ToUIntLe(v) / 100m;

    /// <summary>
    /// The first byte is the number of decimal places and the rest is a little-endian integer: {2,
    /// 0x39, 0x30} gives 12345, divided by 10 twice, which is 123.45.
    /// </summary>
    private static decimal ParseFvln(byte[] v)
    {
        if (v.Length == 0)
            return 0;
        var decs = v[0];
        var inner = new byte[v.Length - 1];
        Array.Copy(v, 1, inner, 0, inner.Length);
        decimal value = ToUIntLe(inner);
        for (var i = 0; i < decs; i++)
            value /= 10;
        return value;
    }

    /// <summary>
    /// Only the last four bytes are used, read big-endian, unlike ToUIntLe: {…, 0, 0, 1, 0} gives
    /// "256". Shorter input gives an empty string.
    /// </summary>
    private static string FormatFp(byte[]? v)
    {
        if (v == null || v.Length < 4)
            return "";
        uint low = 0;
        for (var i = v.Length - 4; i < v.Length; i++)
            low = low << 8 | v[i];
        return low.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null time gives an empty string rather than null.
    /// </summary>
    private static string FormatDateTime(DateTime? dt) =>
        dt == null ? "" : dt.Value.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Tries code page 866 first. If getting or using that encoding throws, the same bytes are
    /// decoded as UTF-8. Either way, padding NULs and whitespace are trimmed from both ends.
    /// </summary>
    private static string DecodeString(byte[] v)
    {
        if (v.Length == 0)
            return "";
        try
        {
            return Encoding.GetEncoding(866).GetString(v).Trim('\0', ' ', '\r', '\n', '\t');
        }
        catch
        {
            return Encoding.UTF8.GetString(v).Trim('\0', ' ', '\r', '\n', '\t');
        }
    }

    /// <summary>
    /// A lone "-" is treated as blank, like whitespace.
    /// </summary>
    private static string Clean(string? s)
    {
        var value = s?.Trim();
        return string.IsNullOrWhiteSpace(value) || value == "-" ? null : value;
    }
    /// <summary>
    /// These range checks dereference state.from and state.toEnd, so both must be set before they
    /// are called. A document whose date can't be read is never before or after the range on date
    /// grounds, only by number.
    /// </summary>
    private static bool IsBeforeRange(int n, ref ExportState state)
    {
        return n < 1 || (TryReadDocDateTime(state.svc, n) is { } dt && dt < state.from!.Value);
    }

    private static bool IsAfterRange(int n, ref ExportState state)
    {
        return n > state.lastDoc || (TryReadDocDateTime(state.svc, n) is { } dt && dt > state.toEnd!.Value);
    }

    /// <summary>
    /// An unreadable date makes the document not in range.
    /// </summary>
    private static bool IsInRange(int n, ref ExportState state)
    {
        return TryReadDocDateTime(state.svc, n) is { } dt && dt >= state.from!.Value && dt <= state.toEnd!.Value;
    }

    /// <summary>
    /// Does nothing when there is no callback or nothing is buffered. Otherwise it hands the
    /// serialized batch and the running unreadable count to the callback, and the buffer starts
    /// empty for the next batch.
    /// </summary>
    private static void FlushChecks(ref ExportState state)
    {
        if (state.onChecksBatch == null || state.checks.Count == 0)
            return;
        var text = JsonSerializer.SerializeToNode(state.checks, state.jsonOptions) as JsonArray
                   ?? new JsonArray();
        state.checks.Clear();
        state.onChecksBatch(text, state.unreadable);
    }

    /// <summary>
    /// Counts as alive only if a last document number above zero comes back. An exception means not
    /// alive, and the probe writes no log lines.
    /// </summary>
    private static bool DeviceResponds(ref ExportState state)
    {
        try
        {
            return ReadLastDocumentNumber(state.svc, _ => { }) > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The set makes each document count once, however often it is scanned.
    /// </summary>
    private static void MarkScanned(int doc, ref ExportState state)
    {
        if (!state.scannedDocs.Add(doc))
            return;
        state.scanned++;
    }

    /// <summary>Whether the document goes into the export: in range, in the period, and not reported yet.</summary>
    private static bool TakeForReport(int doc, DateTime? ownDt, bool export, ref ExportState state)
    {
        if (!export)
            return false;
        if (doc < state.reportLo || doc > state.reportHi)
            return false;
        // Dated documents must fall within whichever bounds are set. Undated ones pass only if
        // dates aren't required and they lie in the core number range.
        if (ownDt != null)
        {
            if (state.from != null && ownDt.Value < state.from.Value)
                return false;
            if (state.toEnd != null && ownDt.Value > state.toEnd.Value)
                return false;
        }
        else
        {
            if (state.reportNeedsDate)
                return false;
            if (doc < state.coreLo || doc > state.coreHi)
                return false;
        }
        // HashSet.Add returns false for a repeat, so each document is reported at most once.
        return state.exportedDocs.Add(doc);
    }

    /// <summary>
    /// Counts and emits a line only for documents TakeForReport accepts. The shown number, when
    /// given, replaces the internal index in that line.
    /// </summary>
    private static void ReportUnreadable(int doc, DateTime? ownDt, bool export, string? type, string? fp,
        decimal? sum, int? op, string reason, int? docNumberShown, bool fnNoData, ref ExportState state)
    {
        if (!TakeForReport(doc, ownDt, export, ref state))
            return;
        state.unreadable++;
        state.unreadableLogged++;
        var line = UnreadInfo(docNumberShown ?? doc, ownDt, fp, type, sum, op, reason);
        if (fnNoData || state.curFnNoData)
            line["fnNoData"] = true;
        state.onUnreadable?.Invoke(doc, ownDt, line);
    }

    /// <summary>
    /// Exceptions are turned into err = "EX " + message with threw set, so callers deal only with a
    /// null result. A document type that was read is kept in docTypes even when the tag list comes
    /// back empty.
    /// </summary>
    private static List<(int Tag, byte[] Value)>? ReadTlvs(int doc, out string? err, out bool threw, ref ExportState state)
    {
        err = null;
        threw = false;
        int? docType = null;
        try
        {
            var blob = ReadDocumentTlvs(state.f, doc, state.pRecordsType, state.rtFnDocTlvs, state.pDocNumber,
                state.pRecordsId, state.pTagValue, state.pTagNumber, state.pFnDocType, out docType, out err);
            if (docType.HasValue)
                state.docTypes[doc] = docType.Value;
            return blob;
        }
        catch (Exception ex)
        {
            threw = true;
            err = "EX " + ex.Message;
            return null;
        }
    }
    /// <summary>
    /// Checks for cancellation before each device read, so the caller can stop the export between
    /// documents.
    /// </summary>
    private static Dictionary<int, List<byte[]>>? ReadDocTags(int doc, ref ExportState state)
    {
        state.ct.ThrowIfCancellationRequested();
        var blob = ReadTlvs(doc, out var err, out var threw, ref state);
        if (blob == null || blob.Count == 0)
        {
            // Only the first 20 failures are logged, since the counter is compared before it is
            // incremented.
            var logThis = state.failLogged++ < 20;
            Action<string> sayFail = logThis ? state.log : _ => { };
            JsonElement? shortDoc = null;
            // The first time the JSON read reports itself unsupported, it is skipped for every
            // later document.
            if (!state.jsonDocUnsupported)
            {
                state.jsonDocCalls++;
                state.swJsonDoc.Start();
                var (json, unsupported) = TryReadFnDocumentJson(state.svc, doc, sayFail);
                state.swJsonDoc.Stop();
                if (unsupported)
                    state.jsonDocUnsupported = true;
                else
                    shortDoc = json;
            }
            // Retries once after 150 ms, except when a short JSON form was obtained or the driver
            // error code is 123; in those cases a repeat read is not attempted.
            if (!(shortDoc.HasValue && IsShortJson(shortDoc.Value)) && DriverErrorCode(err) != 123)
            {
                Thread.Sleep(150);
                blob = ReadTlvs(doc, out err, out var threw2, ref state);
                threw |= threw2;
                if (blob != null && blob.Count > 0)
                    state.retriedOk++;
            }
            if (blob == null || blob.Count == 0)
            {
                // fnNoData is set only for a clean code-123 failure, not when either attempt
                // threw.
                var fnNoData = !threw && DriverErrorCode(err) == 123;
                var stub = shortDoc != null
                    ? TagsFromJson(state.svc, doc, shortDoc.Value, state.docTypes) : null;
                if (stub == null)
                    stub = TagsFromBriefQuery(state.svc, doc, state.docTypes);
                // Last fallback: a brief read. If it yields no date, sum, fiscal text or op, the
                // document is treated as dead.
                if (stub == null)
                {
                    var (brDt, brSum, brFpText, brOp) = TryReadDocBrief(state.svc, doc);
                    var deadEmpty = brDt == null && brSum == null
                                    && brFpText.Length == 0 && brOp == null;
                    if (deadEmpty)
                    {
                        state.deadInRow++;
                        if (state.deadInRow == 1)
                            state.deadFirst = doc;
                        // After five dead documents in a row, a device that still answers resets
                        // the streak and the export goes on. If it doesn't answer, the check below
                        // throws and the export stops.
                        if (state.deadInRow >= 5 && DeviceResponds(ref state))
                        {
                            state.log(
                                $"FN EXPORT: {state.deadInRow} ФД подряд (с №{state.deadFirst}) без ответа ФН, но касса на связи — считаю их непрочитанными.");
                            state.deadInRow = 0;
                        }
                        if (state.deadInRow >= 5)
                        {
                            state.log(
                                $"FN EXPORT: {state.deadInRow} ФД подряд (с №{state.deadFirst}) не отвечают ({err ?? "0 тегов"}{(threw ? ", исключение драйвера" : "")}) — связь с ККМ потеряна.");
                            throw new InvalidOperationException(
                                $"Связь с ККМ потеряна на ФД №{state.deadFirst}.");
                        }
                    }
                    else
                        state.deadInRow = 0;
                    if (logThis)
                        state.log($"FN EXPORT: ФД №{doc} не прочитался ({err ?? "0 тегов"}), короткого вида тоже нет.");
                    // The stub always carries UnreadMarkerTag, plus whatever the brief read gave,
                    // encoded so the readers above can decode it: date as clock bytes, sum as
                    // 8-byte cents, op as a 4-byte uint.
                    var stub2 = new Dictionary<int, List<byte[]>>();
                    PutStub(UnreadMarkerTag, new byte[] { 1 }, ref stub2);
                    if (deadEmpty)
                        PutStub(DeadMarkerTag, new byte[] { 1 }, ref stub2);
                    if (fnNoData)
                        PutStub(FnNoDataTag, new byte[] { 1 }, ref stub2);
                    if (brDt != null)
                        PutStub(1012, WallClockBytes(brDt.Value), ref stub2);
                    if (brSum != null)
                        PutStub(1020, BitConverter.GetBytes((ulong)Math.Round(brSum.Value * 100m)), ref stub2);
                    var brFp = ParseFpText(brFpText);
                    if (brFp != null)
                        PutStub(1077, brFp, ref stub2);
                    if (brOp != null)
                        PutStub(BriefOpTag, BitConverter.GetBytes((uint)brOp.Value), ref stub2);
                    return stub2;
                }
                {
                    // A stub from JSON or the brief query means the device answered, so the dead
                    // streak ends, and the short JSON is cached for this document until HandleDoc
                    // removes it.
                    state.deadInRow = 0;
                    if (logThis)
                        state.log($"FN EXPORT: ФД №{doc} — полный состав не читается ({err ?? "0 тегов"}), ФН отдаёт только короткий вид.");
                    if (shortDoc != null)
                        state.shortJson[doc] = shortDoc.Value;
                    if (fnNoData)
                        stub[FnNoDataTag] = new List<byte[]> { new byte[] { 1 } };
                    return stub;
                }
            }
        }
        // Normal path: values of repeated tags are grouped into lists in the order read, which the
        // Nth readers index into.
        state.deadInRow = 0;
        var tags = new Dictionary<int, List<byte[]>>();
        foreach (var (tag, value) in blob)
        {
            if (!tags.TryGetValue(tag, out var group))
                tags[tag] = group = new List<byte[]>();
            group.Add(value);
        }
        MarkDocType(state.svc, state.docTypes.TryGetValue(doc, out var type) ? type : null, tags);
        return tags;
    }

    /// <summary>
    /// Replaces any values already stored for the tag with this single one.
    /// </summary>
    private static void PutStub(int tag, byte[] v, ref Dictionary<int, List<byte[]>> stub)
        => stub[tag] = new List<byte[]> { v };

    private static void QueueDoc(int doc, Dictionary<int, List<byte[]>> tags, bool export, ref ExportState state)
    {
        // Dead documents wait in pendingDead. When a live document arrives, all waiting dead ones
        // are handled first, in order, so the order of documents is kept.
        if (tags.ContainsKey(DeadMarkerTag))
            state.pendingDead.Add((doc, tags, export));
        else
        {
            FlushPendingDead(ref state);
            HandleDoc(doc, tags, export, ref state);
        }
    }

    private static void FlushPendingDead(ref ExportState state)
    {
        
        if (state.pendingDead.Count == 0)
            return;
        // Looping over a copy keeps the foreach valid even if handling adds to pendingDead.
        var batch = state.pendingDead.ToList();
        state.pendingDead.Clear();
        foreach (var (d, tg, exp) in batch)
        {
            HandleDoc(d, tg, exp, ref state);
        }
    }

    private static void HandleDoc(int doc, Dictionary<int, List<byte[]>> tags, bool export, ref ExportState state)
    {
        // These values carry over from earlier documents and change only when this document has a
        // non-blank value for the tag.
        state.lastFn = FirstString(tags, 1041) ?? state.lastFn;
        state.lastRnm = FirstString(tags, 1037) ?? state.lastRnm;
        state.lastInn = FirstString(tags, 1018) ?? state.lastInn;
        state.lastAddress = FirstString(tags, 1009) ?? state.lastAddress;
        var docDt = FirstUnixTime(tags, 1012);
        // Set only for the ProcessDoc call so that ReportUnreadable can see it; the finally block
        // clears it.
        state.curFnNoData = tags.ContainsKey(FnNoDataTag);
        try
        {
            ProcessDoc(doc, tags, export, docDt, ref state);
        }
        finally
        {
            // Runs even if ProcessDoc throws, so lastGoodDocDate still advances and the cached
            // short JSON is dropped.
            if (docDt != null)
                state.lastGoodDocDate = docDt;
            
            state.curFnNoData = false;
            state.shortJson.Remove(doc);
        }
    }

}
#nullable restore
