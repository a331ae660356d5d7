/*
 * Reads registration data from a fiscal storage through a late-bound driver object and packs it
 * into a result object of display-ready strings. TryReadRegistrationExtended calls the per-tag
 * readers in a fixed sequence. Each reader selects a tag on the shared driver and queries it, then
 * tries several getter formats until one yields a value. Numeric tags are turned into text by the
 * code-to-version and bitmask decoders. Any failure is logged and yields null, so the result
 * always comes back, possibly with empty fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvvoDex.Services;

internal sealed class KktRegistrationReader
{
    /// <summary>
    /// Result container; a null property means the tag was absent, unreadable or blank, while "-"
    /// appears only inside the combined format-version text.
    /// </summary>
    internal sealed class RegExtended
    {
        public string? Inn { get; set; }              // 1018
        public string? OrgName { get; set; }          // 1048

        public string? OfdInn { get; set; }           // 1017
        public string? OfdName { get; set; }          // 1046

        public string? RetailAddress { get; set; }    // 1009
        public string? PlaceOfSettlement { get; set; }// 1187

        public string? TaxSystemsText { get; set; }   // 1062 расшифровка
        public string? KktRegNumber { get; set; }     // 1037 РНМ ККТ
        public string? FnNumber { get; set; }         // 1041
        public string? FfdNumberText { get; set; }    // 1209 (красивый текст)
        public string? FfdKktText { get; set; }       // 1189 (красивый текст)
        public string? FfdFnText { get; set; }        // 1190 (красивый текст)

        public string? MarkingEnabledText { get; set; }// 1290 флаги (если есть)
        public string? ExciseEnabledText { get; set; } // 1207
    }

    // FN tags
    private const int P_FN_DATA_TYPE = 65622;
    private const int P_TAG_NUMBER = 65623;
    private const int P_TAG_VALUE = 65624;

    // 0 = TLV tag value (byte[])
    private const int FNDT_TAG_VALUE = 0;

    /// <summary>
    /// Every call on this object is late-bound, and each tag read writes parameters into it before
    /// querying, so reads on one instance must not interleave.
    /// </summary>
    private readonly dynamic _fptr;
    private readonly Action<string> _log;

    public KktRegistrationReader(dynamic fptr, Action<string> log)
    {
        _fptr = fptr;
        _log = log;
    }

    public RegExtended TryReadRegistrationExtended()
    {
        var r = new RegExtended();

        // тексты
        r.Inn = Normalize(ReadFnTagAsString(1018));
        r.OrgName = Normalize(ReadFnTagAsString(1048));
        r.OfdInn = Normalize(ReadFnTagAsString(1017));
        r.OfdName = Normalize(ReadFnTagAsString(1046));

        r.RetailAddress = Normalize(ReadFnTagAsString(1009));
        r.PlaceOfSettlement = Normalize(ReadFnTagAsString(1187));

        r.KktRegNumber = Normalize(ReadFnTagAsString(1037));
        r.FnNumber = Normalize(ReadFnTagAsString(1041));

        // числовые
        long? ffd1209 = ReadFnTagAsLong(1209);
        // Example: a value of 3 becomes "1.1", while an unmapped value such as 7 is shown as "7".
        if (ffd1209.HasValue) r.FfdNumberText = FfdCodeToText(ffd1209.Value) ?? ffd1209.Value.ToString();
        else r.FfdNumberText = null; // НЕ ставим "-" если в ФН нет тега

        long? ffd1189 = ReadFnTagAsLong(1189);
        long? ffd1190 = ReadFnTagAsLong(1190);

        // Here a missing tag becomes "-" rather than null, because both versions go into one
        // combined string.
        string kktFfd = ffd1189.HasValue ? (FfdCodeToText(ffd1189.Value) ?? ffd1189.Value.ToString()) : "-";
        string fnFfd = ffd1190.HasValue ? (FfdCodeToText(ffd1190.Value) ?? ffd1190.Value.ToString()) : "-";

        long? tax1062 = ReadFnTagAsLong(1062);
        r.TaxSystemsText = tax1062.HasValue ? DecodeTaxSystems(tax1062.Value) : null;

        // Example: 1189=4 with 1190 absent gives "ККТ: 1.2 | ФН: -".
        r.FfdKktText = "ККТ: " + kktFfd + " | ФН: " + fnFfd;
        r.FfdFnText = "-";

        long? exc1207 = ReadFnTagAsLong(1207);
        // Any nonzero value counts as enabled.
        r.ExciseEnabledText = exc1207.HasValue ? (exc1207.Value != 0 ? "Да" : "Нет") : null;

        // 1290 — битовые флаги. Обычно бит 256 отвечает за МК.
        long? flags1290 = ReadFnTagAsLong(1290);
        if (flags1290.HasValue)
        {
            // Example: flags 272 gives 272 & 256 = 256, so marking is "Да"; flags 16 gives "Нет".
            bool mk = (flags1290.Value & 256) != 0;
            r.MarkingEnabledText = mk ? "Да" : "Нет";
        }

        return r;
    }

    private string? ReadFnTagAsString(int tagNumber)
    {
        try
        {
            // Both parameters must be set before fnQueryData, and the value is only readable after
            // the query returns 0.
            _fptr.setParam(P_FN_DATA_TYPE, FNDT_TAG_VALUE);
            _fptr.setParam(P_TAG_NUMBER, tagNumber);

            int rc = (int)_fptr.fnQueryData();
            if (rc != 0)
            {
                _log($"FN tag {tagNumber}: fnQueryData error={rc} | {_fptr.errorDescription()}");
                return null;
            }

            Exception? lastEx = null;

            // 1) пробуем СТРОКОЙ (драйвер сам мог распаковать в ASCII/или бинар в строку)
            try
            {
                // A whitespace-only string is not accepted; control falls through to the
                // byte-array attempt.
                string? s = (string)_fptr.getParamString(P_TAG_VALUE);
                if (!string.IsNullOrWhiteSpace(s))
                    return s;
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }

            // 2) пробуем как БАЙТЫ (это строковые теги у кассы, только в 866)
            try
            {
                object raw = _fptr.getParamByteArray(P_TAG_VALUE);
                byte[] b = ToByteArray(raw);
                // An empty or unconvertible byte array ends the read with null and writes no log
                // line.
                if (b.Length == 0) return null;

                // CP866
                string oem = Decode(b, 866);
                if (!string.IsNullOrWhiteSpace(oem))
                    return oem;

                // на всякий случай UTF8
                string utf = Encoding.UTF8.GetString(b).Trim('\0', ' ', '\r', '\n', '\t');
                if (!string.IsNullOrWhiteSpace(utf))
                    return utf;
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }

            // Only exceptions are logged; a tag whose value is simply blank returns null silently.
            if (lastEx != null)
                _log($"FN tag {tagNumber}: все форматы (string/bytes) упали. Last EX: {lastEx.Message}");

            return null;
        }
        catch (Exception ex)
        {
            _log($"FN tag {tagNumber}: EX {ex.Message}");
            return null;
        }
    }

    private long? ReadFnTagAsLong(int tagNumber)
    {
        try
        {
            _fptr.setParam(P_FN_DATA_TYPE, FNDT_TAG_VALUE);
            _fptr.setParam(P_TAG_NUMBER, tagNumber);

            int rc = (int)_fptr.fnQueryData();
            // Unlike the string reader, a nonzero query code is not logged here.
            if (rc != 0) return null;

            Exception? last = null;

            // Getters are tried in order and the first one that does not throw wins, so later
            // formats run only after earlier ones fail.
            try { return Convert.ToInt64(_fptr.getParamInt64(P_TAG_VALUE)); } catch (Exception ex) { last = ex; }
            try { return Convert.ToInt64(_fptr.getParamLong(P_TAG_VALUE)); } catch (Exception ex) { last = ex; }
            try { return Convert.ToInt64(_fptr.getParamInt(P_TAG_VALUE)); } catch (Exception ex) { last = ex; }

            try
            {
                string s = (string)_fptr.getParamString(P_TAG_VALUE);
                // A string that does not parse as a long, including null, leaves the result null
                // without setting last.
                if (long.TryParse(s, out long v)) return v;
            }
            catch (Exception ex) { last = ex; }

            if (last != null)
                _log($"FN tag {tagNumber}: все числовые форматы упали. Last EX: {last.Message}");

            return null;
        }
        catch (Exception ex)
        {
            _log($"FN tag {tagNumber}: EX {ex.Message}");
            return null;
        }
    }

    // 1209: 2=1.05, 3=1.1, 4=1.2
    private static string? FfdCodeToText(long n) => n switch
    {
        2 => "1.05",
        3 => "1.1",
        4 => "1.2",
        _ => null
    };

    private static string? DecodeTaxSystems(long flags)
    {
        // стандартные биты для 1062
        // 1 = ОСН
        // 2 = УСН (выбор)
        // 4 = УСН (после выбора)
        // 8 = ЕНВД
        // 16 = ЕСХН
        // 32 = Патент
        var list = new List<string>();
        // Each set bit adds one name in ascending bit order; for example flags 5 gives "ОСН, УСН
        // доход-расход".
        if ((flags & 1) != 0) list.Add("ОСН");
        if ((flags & 2) != 0) list.Add("УСН доход");
        if ((flags & 4) != 0) list.Add("УСН доход-расход");
        if ((flags & 8) != 0) list.Add("ЕНВД");
        if ((flags & 16) != 0) list.Add("ЕСХН");
        if ((flags & 32) != 0) list.Add("Патент");

        // Flags with none of the six bits set, including 0, give null rather than an empty string.
        return list.Count == 0 ? null : string.Join(", ", list);
    }

    private static byte[] ToByteArray(object? comByteArray)
    {
        if (comByteArray is byte[] b) return b;
        if (comByteArray is Array a)
        {
            // If any element cannot be converted to a byte, for example a value above 255, the
            // whole result becomes an empty array.
            try { return a.Cast<object>().Select(x => Convert.ToByte(x)).ToArray(); }
            catch { return Array.Empty<byte>(); }
        }
        return Array.Empty<byte>();
    }

    private static string Decode(byte[] bytes, int codePage)
    {
        try
        {
            // Trimming drops trailing NUL padding and whitespace; if the code page is unavailable,
            // the catch returns "" so the caller moves on to UTF-8.
            return Encoding.GetEncoding(codePage).GetString(bytes).Trim('\0', ' ', '\r', '\n', '\t');
        }
        catch { return ""; }
    }

    private static string? Normalize(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
