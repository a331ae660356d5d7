// Stand-in for the cash-register driver (COM ProgID AddIn.Fptr10), continued: reading the fiscal
// documents back out of the in-memory FN — the last document number and a document's type, date, sum,
// fiscal sign and receipt type by number (fnQueryData), the document's TLV records
// (beginReadRecords / readNextRecord / endReadRecords) and its JSON view (processJson getFnDocument).
// Documents listed in ShortOnlyDocuments are kept by the FN in short form only.
// ReSharper disable InconsistentNaming
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AddIn;

public sealed partial class Fptr10
{
    public int LIBFPTR_PARAM_FN_DOCUMENT_TYPE = 65627;
    public int LIBFPTR_PARAM_RECEIPT_SUM = 65628;
    public int LIBFPTR_PARAM_FISCAL_SIGN = 65629;
    public int LIBFPTR_PARAM_RECORDS_TYPE = 65630;
    public int LIBFPTR_PARAM_RECORDS_ID = 65631;
    public int LIBFPTR_PARAM_JSON_DATA = 65632;
    public int LIBFPTR_FNDT_LAST_DOCUMENT = 5;
    public int LIBFPTR_FNDT_DOCUMENT_BY_NUMBER = 6;
    public int LIBFPTR_RT_FN_DOCUMENT_TLVS = 20;

    /// <summary>Numbers of the documents whose full form (TLV, JSON) the FN cannot give: only date, sum, sign and type.</summary>
    public HashSet<int> ShortOnlyDocuments { get; } = new();

    private static readonly int[] ShortTags = [1040, 1012, 1020, 1054, 1077];
    private readonly Dictionary<string, Queue<FnTag>> _records = new();
    private int _recordsSeq;

    private FnDocument? DocumentByNumber(int? number) => Documents.FirstOrDefault(d => d.Number == number);

    /// <summary>fnQueryData for the FN's documents; other data types fail as not supported.</summary>
    private int QueryFnDocument(int? dt)
    {
        if (dt == LIBFPTR_FNDT_LAST_DOCUMENT)
        {
            if (Documents.Count == 0) return Fail(123, "В ФН нет запрошенных данных");
            _out[LIBFPTR_PARAM_DOCUMENT_NUMBER] = Documents[^1].Number;
            return Ok();
        }
        if (dt != LIBFPTR_FNDT_DOCUMENT_BY_NUMBER) return dt is null ? Missing() : Fail(11, "Не поддерживается в данной версии");
        if (InInt(LIBFPTR_PARAM_DOCUMENT_NUMBER) is not { } number) return Missing();
        if (DocumentByNumber(number) is not { } doc) return Fail(123, "В ФН нет запрошенных данных");
        _out[LIBFPTR_PARAM_DOCUMENT_NUMBER] = doc.Number;
        _out[LIBFPTR_PARAM_FN_DOCUMENT_TYPE] = (int)doc.Type;
        _out[LIBFPTR_PARAM_DATE_TIME] = doc.DateTime;
        if (doc.Tag(1020) is { } sum) _out[LIBFPTR_PARAM_RECEIPT_SUM] = Convert.ToDouble(sum, CultureInfo.InvariantCulture);
        if (doc.Tag(1077) is byte[] fp) _out[LIBFPTR_PARAM_FISCAL_SIGN] = FiscalSign(fp);
        if (doc.Tag(1054) is int sign)
            _out[LIBFPTR_PARAM_RECEIPT_TYPE] = sign switch { 1 => LIBFPTR_RT_SELL, 2 => LIBFPTR_RT_SELL_RETURN, 3 => LIBFPTR_RT_BUY, _ => LIBFPTR_RT_BUY_RETURN };
        return Ok();
    }

    // The fiscal sign: the last four bytes of tag 1077, big-endian.
    private static string FiscalSign(byte[] fp) =>
        fp.Length < 4 ? "" : ((uint)fp[^4] << 24 | (uint)fp[^3] << 16 | (uint)fp[^2] << 8 | fp[^1]).ToString(CultureInfo.InvariantCulture);

    public int beginReadRecords() => Run(() =>
    {
        if (InInt(LIBFPTR_PARAM_RECORDS_TYPE) != LIBFPTR_RT_FN_DOCUMENT_TLVS) return Fail(11, "Не поддерживается в данной версии");
        if (InInt(LIBFPTR_PARAM_DOCUMENT_NUMBER) is not { } number) return Missing();
        if (DocumentByNumber(number) is not { } doc) return Fail(123, "В ФН нет запрошенных данных");
        if (ShortOnlyDocuments.Contains(number)) return Fail(114, "Ошибка обмена с ФН");
        string id = (++_recordsSeq).ToString(CultureInfo.InvariantCulture);
        _records[id] = new Queue<FnTag>(doc.Tags);
        _out[LIBFPTR_PARAM_RECORDS_ID] = id;
        _out[LIBFPTR_PARAM_FN_DOCUMENT_TYPE] = (int)doc.Type;
        return Ok();
    });

    /// <summary>The next tag of the document: PARAM_TAG_NUMBER and its value (PARAM_TAG_VALUE, FFD bytes).</summary>
    public int readNextRecord() => Run(() =>
    {
        if (!_records.TryGetValue(In(LIBFPTR_PARAM_RECORDS_ID) as string ?? "", out var queue)) return Missing();
        if (!queue.TryDequeue(out var tag)) return Fail(27, "Больше нет записей");
        _out[LIBFPTR_PARAM_TAG_NUMBER] = tag.Number;
        _out[LIBFPTR_PARAM_TAG_VALUE] = TagBytes(tag);
        return Ok();
    });

    public int endReadRecords() => Run(() =>
        _records.Remove(In(LIBFPTR_PARAM_RECORDS_ID) as string ?? "") ? Ok() : Missing());

    // FFD value bytes: integers and money (kopecks) little-endian, quantity 1023 as FVLN,
    // strings in CP866, dates as unixtime, STLV as nested TLV.
    private static byte[] TagBytes(FnTag tag) => tag.Value switch
    {
        byte[] b => b,
        string s => Cp866.GetBytes(s),
        int i => BitConverter.GetBytes(i),
        bool f => [(byte)(f ? 1 : 0)],
        DateTime d => BitConverter.GetBytes((uint)(d - DateTime.UnixEpoch).TotalSeconds),
        decimal q when tag.Number == 1023 => [q.Scale, .. BitConverter.GetBytes((ulong)(q * (decimal)Math.Pow(10, q.Scale)))],
        decimal m => BitConverter.GetBytes((ulong)Math.Round(m * 100m)),
        List<FnTag> nested => nested.SelectMany(t => TagBytes(t) is var v
            ? BitConverter.GetBytes((ushort)t.Number).Concat(BitConverter.GetBytes((ushort)v.Length)).Concat(v) : []).ToArray(),
        var v => throw new InvalidOperationException($"Тег {tag.Number}: значение {v} не кодируется."),
    };

    /// <summary>processJson: getFnDocument gives the document's tags as JSON ("documentTLV"), short form marked "short".</summary>
    public int processJson() => Run(() =>
    {
        if (In(LIBFPTR_PARAM_JSON_DATA) is not string request) return Missing();
        var req = JsonNode.Parse(request);
        if ((string?)req?["type"] != "getFnDocument") return Fail(11, "Не поддерживается в данной версии");
        if (DocumentByNumber((int?)req["fiscalDocumentNumber"]) is not { } doc) return Fail(123, "В ФН нет запрошенных данных");
        bool isShort = ShortOnlyDocuments.Contains(doc.Number);
        var body = TagsJson(isShort ? doc.Tags.Where(t => ShortTags.Contains(t.Number)) : doc.Tags);
        var answer = new JsonObject { ["documentTLV"] = body };
        if (isShort) answer["short"] = true;
        _out[LIBFPTR_PARAM_JSON_DATA] = answer.ToJsonString();
        return Ok();
    });

    private static JsonObject TagsJson(IEnumerable<FnTag> tags)
    {
        var o = new JsonObject();
        foreach (var t in tags)
        {
            string key = t.Number.ToString(CultureInfo.InvariantCulture);
            JsonNode? v = t.Value switch
            {
                List<FnTag> nested => TagsJson(nested),
                DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                byte[] fp when t.Number == 1077 => FiscalSign(fp),
                byte[] b => Convert.ToHexString(b),
                int i => i,
                decimal m => m,
                var x => Convert.ToString(x, CultureInfo.InvariantCulture),
            };
            // STLV (items, correction basis) are arrays of objects.
            if (t.Value is List<FnTag>) ((o[key] ??= new JsonArray()) as JsonArray)!.Add(v);
            else o[key] = v;
        }
        return o;
    }
}
