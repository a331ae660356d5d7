/*
 * Reads the time the current register shift was opened, working through the dynamic driver object
 * exposed by svc.Fptr. TryReadShiftOpenedAt first queries the shift state and returns null for a
 * closed shift. It then reads a date parameter as a string and, failing that, as a DateTime.
 * String values go through ParseShiftDateTime, and accepted values go through AdjustShiftOpenedAt.
 * If neither read gives a usable value, it falls back to TryReadOpenedAtFromLastDoc, which runs a
 * separate query. Every read relies on setParam then queryData having just filled the driver's
 * result parameters, and a static flag shared across calls keeps the closed-shift message from
 * repeating.
 */
using System;
using System.Globalization;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>
        /// The outer catch turns any exception into null, including one from GetConstInt when a
        /// required constant name cannot be resolved.
        /// </summary>
        public static DateTime? TryReadShiftOpenedAt(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            try
            {
                int dt = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                int shiftState = svc.GetConstInt("LIBFPTR_DT_SHIFT_STATE");
                // The data type must be set before queryData, because the shift-state and date
                // reads below come from the parameters that this query fills.
                fptr.setParam(dt, shiftState);
                if ((int)fptr.queryData() != 0)
                {
                    log($"SHIFT_OPENED_AT queryData: {fptr.errorCode} {fptr.errorDescription}");
                    return null;
                }

                // Если смена закрыта (LIBFPTR_PARAM_SHIFT_STATE == LIBFPTR_SS_CLOSED),
                // время открытия не имеет смысла — возвращаем null сразу, без эха
                // raw-значений или фоллбэка на DT_LAST_DOCUMENT.
                var shiftStateConst = svc.TryGetConstInt("LIBFPTR_PARAM_SHIFT_STATE");
                var ssClosed = svc.TryGetConstInt("LIBFPTR_SS_CLOSED");
                // If either constant cannot be resolved, the closed-shift check is skipped and the
                // method goes on to read the date.
                if (shiftStateConst.HasValue && ssClosed.HasValue)
                {
                    try
                    {
                        // If getParamInt throws, the empty catch below swallows it and the method
                        // goes on to read the date.
                        int state = (int)fptr.getParamInt(shiftStateConst.Value);
                        if (state == ssClosed.Value)
                        {
                            // Сообщение о закрытой смене пишется только один раз подряд.
                            if (!_lastLoggedShiftClosedNoTime)
                            {
                                log("SHIFT_OPENED_AT: смена закрыта, времени открытия нет.");
                                _lastLoggedShiftClosedNoTime = true;
                            }
                            return null;
                        }
                        // Clearing the flag on an open shift re-arms the message. For the sequence
                        // closed, closed, open, closed, the message is logged on the first and
                        // fourth calls only.
                        _lastLoggedShiftClosedNoTime = false;
                    }
                    catch { /* продолжаем */ }
                }

                // Names are tried in order DATE_TIME, DATETIME, OPEN_DATE, and the first one that
                // resolves is used.
                int? paramCode = svc.TryGetConstInt("LIBFPTR_PARAM_DATE_TIME");
                if (!paramCode.HasValue)
                    paramCode = svc.TryGetConstInt("LIBFPTR_PARAM_DATETIME")
                             ?? svc.TryGetConstInt("LIBFPTR_PARAM_OPEN_DATE");

                if (!paramCode.HasValue)
                {
                    log("SHIFT_OPENED_AT: LIBFPTR_PARAM_DATE_TIME отсутствует в COM.");
                    return TryReadOpenedAtFromLastDoc(svc, log);
                }

                try
                {
                    // A null from the driver becomes an empty string, so empty or whitespace input
                    // skips parsing and goes on to the getParamDateTime attempt.
                    string raw = (string)(fptr.getParamString(paramCode.Value) ?? "");
                    raw = raw.Trim();
                    if (!string.IsNullOrEmpty(raw))
                    {
                        log($"SHIFT_OPENED_AT raw string='{raw}'");
                        var dtParsed = ParseShiftDateTime(raw);
                        // A value parsed to year 2000 or earlier is not returned, and the DateTime
                        // read below is tried instead.
                        if (dtParsed.HasValue && dtParsed.Value.Year > 2000)
                            return AdjustShiftOpenedAt(dtParsed.Value, log);
                    }
                }
                catch (Exception ex)
                {
                    log("SHIFT_OPENED_AT getParamString EX: " + ex.Message);
                }

                try
                {
                    // This reads the same parameter code a second time, now through the driver's
                    // typed DateTime getter.
                    DateTime dtRaw = (DateTime)fptr.getParamDateTime(paramCode.Value);
                    log($"SHIFT_OPENED_AT raw datetime={dtRaw:yyyy-MM-dd HH:mm:ss}");
                    if (dtRaw.Year > 2000)
                        return AdjustShiftOpenedAt(dtRaw, log);
                    else
                        log("SHIFT_OPENED_AT: устройство вернуло epoch zero — данные отсутствуют, пробую last-doc fallback.");
                }
                catch (Exception ex)
                {
                    log("SHIFT_OPENED_AT getParamDateTime EX: " + ex.Message);
                }

                // Reached when both reads threw or gave year 2000 or earlier.
                return TryReadOpenedAtFromLastDoc(svc, log);
            }
            catch (Exception ex)
            {
                log("TryReadShiftOpenedAt EX: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs a new queryData with a different data type, replacing the earlier query's results.
        /// Its value is returned without AdjustShiftOpenedAt, and failures in the inner reads are
        /// swallowed silently.
        /// </summary>
        private static DateTime? TryReadOpenedAtFromLastDoc(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;
            try
            {
                int dt = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                // The date-time query type is preferred, with the plain last-document type used if
                // it is unavailable.
                int? queryType = svc.TryGetConstInt("LIBFPTR_DT_LAST_DOCUMENT_DATE_TIME")
                              ?? svc.TryGetConstInt("LIBFPTR_DT_LAST_DOCUMENT");
                if (!queryType.HasValue)
                {
                    log("SHIFT_OPENED_AT fallback: LIBFPTR_DT_LAST_DOCUMENT_DATE_TIME отсутствует.");
                    return null;
                }

                fptr.setParam(dt, queryType.Value);
                int rc = (int)fptr.queryData();
                if (rc != 0)
                {
                    log($"SHIFT_OPENED_AT fallback queryData: rc={rc} '{fptr.errorDescription}'");
                    return null;
                }

                // Unlike the main path, OPEN_DATE is not tried here, and if no name resolves the
                // method returns null without logging.
                int? paramDt = svc.TryGetConstInt("LIBFPTR_PARAM_DATE_TIME")
                           ?? svc.TryGetConstInt("LIBFPTR_PARAM_DATETIME");
                if (!paramDt.HasValue) return null;

                try
                {
                    string raw = (string)(fptr.getParamString(paramDt.Value) ?? "");
                    raw = raw.Trim();
                    if (!string.IsNullOrEmpty(raw))
                    {
                        var dtParsed = ParseShiftDateTime(raw);
                        if (dtParsed.HasValue && dtParsed.Value.Year > 2000)
                        {
                            log($"SHIFT_OPENED_AT fallback (last-doc string): {dtParsed.Value:yyyy-MM-dd HH:mm:ss}");
                            return dtParsed.Value;
                        }
                    }
                }
                catch { }

                try
                {
                    DateTime dtRaw = (DateTime)fptr.getParamDateTime(paramDt.Value);
                    if (dtRaw.Year > 2000)
                    {
                        log($"SHIFT_OPENED_AT fallback (last-doc datetime): {dtRaw:yyyy-MM-dd HH:mm:ss}");
                        return dtRaw;
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                log("TryReadOpenedAtFromLastDoc EX: " + ex.Message);
            }
            return null;
        }

        private static DateTime? ParseShiftDateTime(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;

            DateTime result;

            // Exact formats are tried in the listed order and the first match wins. Dotted dates
            // are checked year-first, then day-first, and slashed dates are read month-first.
            string[] formats = new[]
            {
                "yyyy.MM.dd HH:mm:ss", "yyyy.MM.dd HH:mm", "yyyy.MM.dd",
                "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm",  "dd.MM.yyyy",
                "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
                "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy",
            };

            foreach (var fmt in formats)
                if (DateTime.TryParseExact(s, fmt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                    return result;

            // The current culture is tried before the invariant one, so an ambiguous string takes
            // the local interpretation when it parses both ways.
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out result)) return result;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result)) return result;

            return null;
        }

        /// <summary>
        /// Example: with raw at 23:50 and now at 08:00 the same day, raw is 15h50m ahead, which is
        /// over 30 minutes, so the result is 23:50 on the previous day. A lead of 30 minutes or
        /// less is returned unchanged.
        /// </summary>
        private static DateTime AdjustShiftOpenedAt(DateTime raw, Action<string> log)
        {
            var now = DateTime.Now;
            var diff = raw - now;
            if (diff.TotalMinutes > 30)
            {
                // Exactly one day is subtracted, however far ahead raw is.
                var adjusted = raw.AddHours(-24);
                log($"SHIFT_OPENED_AT: raw={raw:yyyy-MM-dd HH:mm:ss} в будущем, " +
                    $"вычитаю 24ч → {adjusted:yyyy-MM-dd HH:mm:ss} (это была expiry-time).");
                return adjusted;
            }
            return raw;
        }
    }
}
