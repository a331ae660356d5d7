/*
 * Maps an item's JSON measurement unit to an integer code, and reads a fiscal document's brief
 * data from the fiscal storage through the dynamic driver object exposed by AtolFptr10Service. The
 * unit mapper passes a numeric code through unchanged and translates known string names; a missing
 * or unrecognised value gives 0. The reader sets the data type and document number, runs
 * fnQueryData, then reads each field in its own try so one failing getter keeps the others. It
 * falls back to TryReadDocDateTime when no date was obtained.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace EvvoDex.Services
{
    public static partial class FnCheckJsonExportService
    {
        private static int MapMeasurementUnit(JsonElement item)
        {
            if (!item.TryGetProperty("measurementUnit", out var el))
                return 0; // Штука
            // An integer is returned as is, with no check against the codes below, so 41 stays 41
            // and 999 stays 999; a fractional number fails TryGetInt32 and ends in the switch with
            // u null, giving 0.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out var n))
                return n;
            var u = el.ValueKind == System.Text.Json.JsonValueKind.String ? el.GetString() : null;
            // Null from a non-string value and any unknown name both take the default arm, so they
            // read the same as a missing property.
            return u switch
            {
                "piece" => 0,
                // weight
                "gram" => 10,
                "kilogram" => 11,
                "ton" => 12,
                // distance
                "centimeter" => 20,
                "decimeter" => 21,
                "meter" => 22,
                // area
                "squareCentimeter" => 30,
                "squareDecimeter" => 31,
                "squareMeter" => 32,
                // volume
                "milliliter" => 40,
                "liter" => 41,
                "cubicMeter" => 42,
                // energy
                "kilowattHour" => 50,
                "gkal" => 51,
                // time
                "day" => 70,
                "hour" => 71,
                "minute" => 72,
                "second" => 73,
                // info volume
                "kilobyte" => 80,
                "megabyte" => 81,
                "gigabyte" => 82,
                "terabyte" => 83,
                "otherUnits" => 255,
                _ => 0
            };
        }

        // Reads the receipt's date/time, sum, fiscal sign and type from the FN
        // by document number via LIBFPTR_FNDT_DOCUMENT_BY_NUMBER.
        private static (DateTime? DateTime, decimal? Sum, string Fp, int? Operation) TryReadDocBrief(AtolFptr10Service svc, int docNumber)
        {
            DateTime? dt = null; decimal? sum = null; string fp = ""; int? operation = null;
            try
            {
                dynamic f = svc.Fptr;
                // A fixed numeric id is used when this constant cannot be resolved.
                int fnDataTypeParam = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE") ?? 65622;
                var ftDoc = svc.TryGetConstInt("LIBFPTR_FNDT_DOCUMENT_BY_NUMBER");
                // Without the document-by-number data type there is nothing to query.
                if (ftDoc == null) return (null, null, "", null);
                // If these lookups throw, the outer catch absorbs it and the datetime fallback
                // below still runs.
                int pNum = svc.GetConstInt("LIBFPTR_PARAM_DOCUMENT_NUMBER");
                int pDt  = svc.GetConstInt("LIBFPTR_PARAM_DATE_TIME");
                int? pSum = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_SUM");
                int? pFp  = svc.TryGetConstInt("LIBFPTR_PARAM_FISCAL_SIGN");
                int? pRt  = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                // Both parameters must be set before fnQueryData; a nonzero result returns at
                // once, which also skips the datetime fallback.
                f.setParam(fnDataTypeParam, ftDoc.Value);
                f.setParam(pNum, docNumber);
                if (f.fnQueryData() != 0) return (null, null, "", null);
                // A year of 2000 or earlier counts as unset, leaving dt null for the fallback.
                try { DateTime v = f.getParamDateTime(pDt); if (v.Year > 2000) dt = v; } catch { }
                if (pSum != null)
                {
                    // The value is rounded to two places, so 123.456 becomes 123.46; zero or
                    // negative leaves sum null.
                    try { double v = Convert.ToDouble(f.getParamDouble(pSum.Value), CultureInfo.InvariantCulture);
                          if (v > 0) sum = Math.Round((decimal)v, 2); } catch { }
                }
                // A null string becomes empty, and surrounding whitespace is trimmed.
                if (pFp != null) { try { fp = ((string)f.getParamString(pFp.Value) ?? "").Trim(); } catch { } }
                // Receipt type: 1 приход, 2 возврат прихода, 3 расход, 4 возврат расхода → kind (1..4)
                if (pRt != null) { try { int t = (int)f.getParamInt(pRt.Value);
                    // An unresolved constant is null and never equals t, so unknown receipt types
                    // leave operation null.
                    if (t == svc.TryGetConstInt("LIBFPTR_RT_SELL")) operation = 1;
                    else if (t == svc.TryGetConstInt("LIBFPTR_RT_SELL_RETURN")) operation = 2;
                    else if (t == svc.TryGetConstInt("LIBFPTR_RT_BUY")) operation = 3;
                    else if (t == svc.TryGetConstInt("LIBFPTR_RT_BUY_RETURN")) operation = 4;
                } catch { } }
            }
            catch { }
            // Datetime fallback.
            if (dt == null) { try { dt = TryReadDocDateTime(svc, docNumber); } catch { } }
            // Any field that could not be read stays null, or empty for the fiscal sign.
            return (dt, sum, fp, operation);
        }
    }
}
