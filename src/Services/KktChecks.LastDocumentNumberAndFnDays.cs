/*
 * Reads fiscal-register data through the service's dynamic driver object: the last document number
 * from the status query and the days left on the fiscal storage. It also sets the close-shift
 * report type and tests whether the shift is closed. Driver constants are resolved by name at
 * runtime, often trying several alternative names, so an unresolved name leads to null or false
 * instead of an exception. The methods share the driver's parameter state: parameters are set
 * first, then queryData or fnQueryData runs, then results are read. Failures are logged through
 * the supplied callback and returned as null or false.
 */
using System;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        // =========================
        // LastDocID / LastDocNumber
        // =========================
        private static int? TryReadLastDocumentNumber(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                dynamic f = svc.Fptr;

                int pDataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");

                // Status data-type names are tried in order, and 0 means none resolved, so the
                // method returns null without querying the device.
                int dataType = svc.TryGetConstInt("LIBFPTR_DT_STATUS")
                               ?? svc.TryGetConstInt("LIBFPTR_FNDT_STATUS")
                               ?? 0;
                if (dataType == 0) return null;

                f.setParam(pDataType, dataType);
                // A nonzero return from queryData counts as failure, and the driver's error code
                // and description are logged.
                if (f.queryData() != 0)
                {
                    log($"TryReadLastDocumentNumber queryData: {f.errorCode} {f.errorDescription}");
                    return null;
                }

                // These are alternative parameter names for the same number. The first that yields
                // a positive value wins, so a 0 or unreadable value falls through to the next name
                // and finally to null.
                string[] numConsts =
                {
                    "LIBFPTR_PARAM_DOCUMENT_NUMBER",
                    "LIBFPTR_PARAM_LAST_DOCUMENT_NUMBER",
                    "LIBFPTR_PARAM_LAST_DOCUMENT_NUM"
                };

                foreach (var cName in numConsts)
                {
                    int? num = TryGetParamInt(svc, cName);
                    if (num != null && num.Value > 0)
                    {
                        log($"LastDocumentNumber: {num.Value} ({cName})");
                        return num.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                log("TryReadLastDocumentNumber EX: " + ex.Message);
            }

            return null;
        }

        // =========================
        // CloseShift helpers
        // =========================
        private static bool TrySetCloseShiftReportType(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                dynamic f = svc.Fptr;

                int? pReportType = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE");
                if (pReportType == null) return false;

                // Report-type values in order of preference; a name that does not resolve stays
                // null and is skipped.
                int?[] candidates =
                {
                    svc.TryGetConstInt("LIBFPTR_RT_CLOSE_SHIFT"),
                    svc.TryGetConstInt("LIBFPTR_RT_Z_REPORT"),
                    svc.TryGetConstInt("LIBFPTR_REPORT_TYPE_Z_REPORT")
                };

                foreach (var val in candidates)
                {
                    if (val == null) continue;

                    try
                    {
                        // Returns true on the first value setParam accepts without throwing. If it
                        // throws, the error is logged and the next candidate is tried.
                        f.setParam(pReportType.Value, val.Value);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        log("TrySetCloseShiftReportType setParam EX: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                log("TrySetCloseShiftReportType EX: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// True only for ShiftState.Closed; any other state from CheckShift counts as not closed.
        /// </summary>
        private static bool IsShiftClosed(AtolFptr10Service svc, Action<string> log)
            => CheckShift(svc, log) == ShiftState.Closed;

        // Сколько дней осталось до окончания действия ФН (по данным ККТ)
        // Возвращает null, если не получилось корректно посчитать количество дней.
        public static int? TryReadFnDaysLeft(AtolFptr10Service svc, Action<string> log)
        {
            dynamic f = svc.Fptr;

            try
            {
                int? pDataType = svc.TryGetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                int? dtDateTime = svc.TryGetConstInt("LIBFPTR_DT_DATE_TIME");
                int? pDateTime = svc.TryGetConstInt("LIBFPTR_PARAM_DATE_TIME");

                int? pFnDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                int? fndtValidityDays = svc.TryGetConstInt("LIBFPTR_FNDT_VALIDITY_DAYS");
                int? pFnDaysRemain = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DAYS_REMAIN");

                // The device date-time data-type constants are optional, but the FN query
                // constants and the date-time parameter are required for the request below.
                if (pFnDataType == null || fndtValidityDays == null || pFnDaysRemain == null || pDateTime == null)
                {
                    log("FN(days): не найдены обязательные константы FNDT_VALIDITY_DAYS / FN_DAYS_REMAIN.");
                    return null;
                }

                // Starts from the computer's clock. If the DT_DATE_TIME query succeeds and the
                // value reads back, the device's own time replaces it, so remaining days are
                // measured against the register's clock.
                DateTime now = DateTime.Now;
                if (pDataType != null && dtDateTime != null)
                {
                    f.setParam(pDataType.Value, dtDateTime.Value);
                    if (f.queryData() == 0)
                    {
                        var dt = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME");
                        if (dt != null) now = dt.Value;
                    }
                    else
                    {
                        log($"FN(days): DT_DATE_TIME queryData: {f.errorCode} {f.errorDescription}");
                    }
                }

                // Запрашиваем срок действия ФН константой FNDT_VALIDITY_DAYS
                f.setParam(pFnDataType.Value, fndtValidityDays.Value);
                // This is the reference date sent with the validity-days request, taken from the
                // device when it was readable and otherwise from the computer.
                f.setParam(pDateTime.Value, now);

                if (f.fnQueryData() != 0)
                {
                    log($"FN(days) fnQueryData(FNDT_VALIDITY_DAYS): {f.errorCode} {f.errorDescription}");
                    return null;
                }

                int remainDays = (int)f.getParamInt(pFnDaysRemain.Value);
                // Negative counts are clamped, so -3 becomes 0, and an expired storage reports
                // zero days.
                return remainDays < 0 ? 0 : remainDays;
            }
            catch (Exception ex)
            {
                // Any exception thrown after the driver object was taken, including from dynamic
                // calls, is logged and gives null.
                log("FN(days) EX: " + ex.Message);
                return null;
            }
        }
    }
}
