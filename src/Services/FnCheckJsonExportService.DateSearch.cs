/*
 * Maps a date to fiscal document numbers by reading each document's date/time through the driver
 * object exposed by AtolFptr10Service. TryReadDocDateTime queries one document by number and turns
 * every failure into null. ProbeForward skips past unreadable numbers. The two Find methods
 * binary-search a half-open range [lo, hi) over those probes and set unsure when a probe window
 * yields nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;

namespace EvvoDex.Services
{
    public static partial class FnCheckJsonExportService
    {
        private static DateTime? TryReadDocDateTime(AtolFptr10Service svc, int docNumber)
        {
            try
            {
                dynamic fptr = svc.Fptr;
                // When the constant name cannot be resolved, a fixed parameter id is used instead;
                // the other constants have no fallback.
                var dataTypeNo  = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE") ?? 65622;
                var docByNumber = svc.TryGetConstInt("LIBFPTR_FNDT_DOCUMENT_BY_NUMBER");
                var docNumParam = svc.GetConstInt("LIBFPTR_PARAM_DOCUMENT_NUMBER");
                var paramDt     = svc.GetConstInt("LIBFPTR_PARAM_DATE_TIME");
                if (docByNumber == null) return null;

                fptr.setParam(dataTypeNo, docByNumber.Value);
                fptr.setParam(docNumParam, docNumber);
                // A nonzero result means the query failed, so the document is reported as
                // unreadable.
                if (fptr.fnQueryData() != 0) return null;

                try
                {
                    DateTime dt = fptr.getParamDateTime(paramDt);
                    // A year of 2000 or earlier is not accepted, and the string form of the same
                    // parameter is tried next.
                    if (dt.Year > 2000) return dt;
                }
                catch { }

                // Fallback: string parse
                try
                {
                    var s = ((string)(fptr.getParamString(paramDt)) ?? "").Trim();
                    if (s.Length > 0 && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
                        && parsed.Year > 2000) return parsed;
                }
                catch { }
            }
            catch { }
            // Every exception is swallowed, so a missing document and a driver error look the same
            // to callers.
            return null;
        }

        // Probe a run of consecutive doc numbers forward until one reads; returns (pos, dateTime), or pos=0 if all 11 failed.
        private static (int Pos, DateTime? Dt) ProbeForward(AtolFptr10Service svc, int pos, int maxPos)
        {
            // The window holds at most 11 numbers, capped at maxPos. For example, pos 5 with
            // maxPos 8 checks only 5 through 8.
            int limit = Math.Min(maxPos, pos + 10);
            for (int p = pos; p <= limit; p++)
            {
                var dt = TryReadDocDateTime(svc, p);
                if (dt != null) return (p, dt);
            }
            return (0, null);
        }

        // Returns first doc number in [1, lastDoc] whose DocDateTime >= target.
        // Handles unreadable neighbors via ProbeForward without breaking the binary-search invariant.
        private static int? FindFirstDocOnOrAfter(AtolFptr10Service svc, Action<string> log, int lastDoc, DateTime target, out bool unsure)
        {
            unsure = false;

            // The search still runs if only one of the two ends is readable.
            if (TryReadDocDateTime(svc, lastDoc) == null)
            {
                if (TryReadDocDateTime(svc, 1) == null) return null;
            }

            int lo = 1;
            // hi is exclusive, so a result of lastDoc + 1 means no document is dated on or after
            // target.
            int hi = lastDoc + 1;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                // Capping the probe at hi - 1 keeps the found position inside [mid, hi), so the
                // range always shrinks.
                var (probedPos, probedDt) = ProbeForward(svc, mid, hi - 1);
                if (probedPos == 0 || probedDt == null)
                {
                    // The unreadable upper part is dropped, so the answer may be earlier than the
                    // true one.
                    hi = mid; unsure = true;
                    continue;
                }
                if (probedDt.Value < target) lo = probedPos + 1;
                else hi = probedPos;
            }
            return lo;
        }

        // Returns last doc number in [1, lastDoc] whose DocDateTime <= target.
        // Returns lastDoc as unsure when neither the last nor the first doc can be read.
        private static int? FindLastDocOnOrBefore(AtolFptr10Service svc, Action<string> log, int lastDoc, DateTime target, out bool unsure)
        {
            unsure = false;

            if (TryReadDocDateTime(svc, lastDoc) == null)
            {
                if (TryReadDocDateTime(svc, 1) == null) { unsure = true; return lastDoc; }
            }

            int lo = 1;
            int hi = lastDoc + 1;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                var (probedPos, probedDt) = ProbeForward(svc, mid, hi - 1);
                // An unreadable window ends the search with lo as it stands.
                if (probedPos == 0 || probedDt == null) { lo = hi; unsure = true; continue; }
                if (probedDt.Value <= target) lo = probedPos + 1;
                else hi = probedPos;
            }
            // This can return 0 when even the first document is dated after target.
            return lo - 1;
        }
    }
}
