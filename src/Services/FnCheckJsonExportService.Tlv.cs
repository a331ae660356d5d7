/*
 * Reads the TLV records of one document through the dynamic object f and turns their byte streams
 * into tag/value pairs. ReadDocumentTlvs sets the record type and document number, opens a record
 * read, and walks the records with readNextRecord. Each value is converted by ToByteArray and
 * split by ParseTlvStream. Where a value does not split into the expected tags, its raw bytes are
 * kept under the record's tag number. ParseItem builds an FnCheckItem from a nested stream, and
 * First, Nth and NthUInt pick values out of a tag-to-list map.
 */
using System;
using System.Collections;
using System.Linq;

namespace EvvoDex.Services;

public static partial class FnCheckJsonExportService
{
    /// <summary>
    /// Returns pairs in read order; docType is set only for a positive value. When beginReadRecords
    /// fails, the list is empty and error holds the driver's code and description.
    /// </summary>
    private static System.Collections.Generic.List<(int tag, byte[] bytes)> ReadDocumentTlvs(
        dynamic f, int docNumber,
        int pRecordsType, int rtFnDocTlvs,
        int pDocNumber, int pRecordsId, int pTagValue,
        int? pTagNumber, int? pFnDocType,
        out int? docType, out string error)
    {
        var result = new System.Collections.Generic.List<(int, byte[])>();
        docType = null;
        error = null;

        f.setParam(pRecordsType, rtFnDocTlvs);
        f.setParam(pDocNumber, docNumber);
        int rc = f.beginReadRecords();
        if (rc != 0)
        {
            // If the error accessors themselves throw, error falls back to the raw return code.
            try { error = string.Format("{0} {1}", f.errorCode(), f.errorDescription()); } catch { error = "rc=" + rc; }
            return result;
        }

        if (pFnDocType.HasValue)
        {
            try
            {
                int dt = (int)f.getParamInt(pFnDocType.Value);
                if (dt > 0) docType = dt;
            }
            catch { }
        }

        // When a records id was read, it is written back before each readNextRecord and before
        // endReadRecords.
        string recordsId = "";
        try { recordsId = (string)f.getParamString(pRecordsId) ?? ""; } catch { }

        try
        {
            while (true)
            {
                if (recordsId.Length > 0)
                    f.setParam(pRecordsId, recordsId);
                if (f.readNextRecord() != 0) break;

                byte[] stlv;
                try
                {
                    stlv = ToByteArray(f.getParamByteArray(pTagValue));
                }
                catch
                {
                    stlv = Array.Empty<byte>();
                }

                // Records with no value bytes add nothing.
                if (stlv.Length == 0) continue;

                int pn = 0;
                if (pTagNumber.HasValue)
                {
                    try { pn = (int)f.getParamInt(pTagNumber.Value); } catch { }
                }

                var parsed = ParseTlvStream(stlv).ToList();
                if (pn > 0)
                {
                    // A value whose first parsed tag differs from the record's tag number is kept
                    // whole as one plain value. Example: pn=1020 with bytes 10 27 00 00 parses as
                    // tag 0x2710=10000 with length 0, which is not 1020, so (1020, those four
                    // bytes) is added.
                    if (parsed.Count == 0 || parsed[0].tag != pn)
                    {
                        result.Add((pn, stlv));
                        continue;
                    }
                }

                // With no tag number, a split is accepted only when the headers and values use up
                // every byte; otherwise the record is dropped.
                if (parsed.Count > 0 && (pn > 0 || TlvConsumesAll(stlv)))
                {
                    result.AddRange(parsed);
                    continue;
                }

                if (pn > 0)
                    result.Add((pn, stlv));
            }
        }
        finally
        {
            // Runs even if the loop throws, so endReadRecords is always attempted; failures here
            // are swallowed.
            try
            {
                if (recordsId.Length > 0)
                    f.setParam(pRecordsId, recordsId);
                f.endReadRecords();
            }
            catch { }
        }

        return result;
    }

    /// <summary>
    /// A byte[] is returned as is, and other arrays are converted element by element. A non-array,
    /// or any element that cannot become a byte, gives an empty array.
    /// </summary>
    private static byte[] ToByteArray(object comByteArray)
    {
        if (comByteArray is byte[] ba)
        {
            return ba;
        }

        if (comByteArray is Array arr)
        {
            try
            {
                return arr.Cast<object>().Select(x => Convert.ToByte(x)).ToArray();
            }
            catch
            {
                return Array.Empty<byte>();
            }
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// Each entry has a 4-byte header: a little-endian tag, then a little-endian length. For
    /// example, 06 04 02 00 41 42 yields tag 1030 with value 41 42. Parsing stops silently at tag 0
    /// or at a value running past the end, and ignores 1–3 trailing bytes.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(int tag, byte[] val)> ParseTlvStream(byte[] buf)
    {
        int offset = 0;
        while (offset + 4 <= buf.Length)
        {
            int tag = buf[offset] | (buf[offset + 1] << 8);
            int len = buf[offset + 2] | (buf[offset + 3] << 8);
            offset += 4;
            if (tag <= 0 || len < 0 || offset + len > buf.Length) yield break;

            byte[] val = new byte[len];
            Array.Copy(buf, offset, val, 0, len);
            offset += len;
            yield return (tag, val);
        }
    }

    /// <summary>
    /// Uses the same header walk, but is false for an empty buffer, tag 0, a truncated value, or
    /// leftover trailing bytes.
    /// </summary>
    private static bool TlvConsumesAll(byte[] buf)
    {
        int offset = 0;
        while (offset + 4 <= buf.Length)
        {
            int tag = buf[offset] | (buf[offset + 1] << 8);
            int len = buf[offset + 2] | (buf[offset + 3] << 8);
            offset += 4;
            if (tag <= 0 || offset + len > buf.Length) return false;
            offset += len;
        }

        return offset == buf.Length && buf.Length > 0;
    }

    /// <summary>
    /// For a repeated tag, the first value wins. Returns null when nothing parses, and absent tags
    /// leave their field at "" or 0.
    /// </summary>
    private static FnCheckItem? ParseItem(byte[] stlv)
    {
        var map = new System.Collections.Generic.Dictionary<int, byte[]>();
        foreach (var (tag, val) in ParseTlvStream(stlv))
        {
            if (!map.ContainsKey(tag)) map[tag] = val;
        }

        if (map.Count == 0) return null;

        return new FnCheckItem
        {
            Name = map.TryGetValue(1030, out var n) ? DecodeString(n) : "",
            CountType = map.TryGetValue(2108, out var ct) ? (int)ToUIntLe(ct) : 0,
            Count = map.TryGetValue(1023, out var q) ? ParseFvln(q) : 0m,
            PriceByUnit = map.TryGetValue(1079, out var p) ? ToMoney(p) : 0m,
            Price = map.TryGetValue(1043, out var pr) ? ToMoney(pr) : 0m,
            NdsCode = map.TryGetValue(1199, out var ns) ? (int)ToUIntLe(ns) : 0
        };
    }

    private static byte[]? First(System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<byte[]>> tags, int tag)
    {
        return tags.TryGetValue(tag, out var list) && list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// Returns null when the tag is absent or the index is past the end of its list.
    /// </summary>
    private static byte[]? Nth(System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<byte[]>> tags, int tag, int index)
    {
        return tags.TryGetValue(tag, out var list) && index < list.Count ? list[index] : null;
    }

    /// <summary>
    /// Returns null for an absent or empty value.
    /// </summary>
    private static ulong? NthUInt(System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<byte[]>> tags, int tag, int index)
    {
        var b = Nth(tags, tag, index);
        return b != null && b.Length > 0 ? ToUIntLe(b) : null;
    }
}
