/*
 * Reads the fiscal storage number and the registration number of the cash register through
 * `queryData`, and opens or closes a shift. Each reader tries known parameter keys, then a scan
 * for a 16-digit value, then a TLV tag, and logs failures instead of throwing. Shift operations
 * take the device lock and pause polling before calling the core routines, so nothing else talks
 * to the device in between.
 */
using System;

namespace EvvoDex.Services
{
    /// <summary>
    /// Операции-фискализации смены и чтение информации о ККТ.
    /// Все методы работают через AtolFptr.
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>
        /// Пробует прочитать заводской номер ФН через queryData.
        /// Возвращает null, если не найдено.
        /// </summary>
        public static string? TryReadFnNumber(AtolFptr10Service svc, Action<string> log)
        {
            // `fptr` is dynamic, so calls on it are bound at run time. A missing member throws,
            // and the catch below handles it.
            dynamic fptr = svc.Fptr;

            try
            {
                // Both data types are tried in order, and the first value that passes a check is
                // returned.
                foreach (var statusDt in new[] { "LIBFPTR_DT_STATUS", "LIBFPTR_DT_FN_INFO" })
                {
                    var dt = svc.TryGetConstInt(statusDt);
                    // If the service cannot resolve this constant, the data type is skipped
                    // instead of failing the whole read.
                    if (dt is null) continue;

                    fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), dt.Value);

                    // A nonzero code means the query failed. It is logged and the next data type
                    // is tried.
                    int qrc = fptr.queryData();
                    if (qrc != 0)
                    {
                        log($"FN_NUMBER {statusDt} queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                        continue;
                    }

                    // пробуем типовые имена параметров
                    foreach (var key in new[]
                    {
                        "LIBFPTR_PARAM_FN_SERIAL",
                        "LIBFPTR_PARAM_SERIAL_NUMBER_FN",
                        "LIBFPTR_PARAM_FN_NUMBER"
                    })
                    {
                        // Keys are tried in the listed order, and the first value accepted by
                        // `LooksLikeFnNumber` wins.
                        var val = TryGetParamString(svc, key);
                        if (LooksLikeFnNumber(val))
                            return val;
                    }

                    // если не нашли по ключам, делаем скан
                    var scanned = ScanStringParamsForPattern(svc, maxId: 900, timeoutMs: 2500, regex: @"\b\d{16}\b");
                    // The scan covers parameter ids up to 900 within 2500 ms, looking for exactly
                    // 16 digits standing alone. Any non-blank hit is returned as is, without the
                    // `LooksLikeFnNumber` check used on the key path.
                    if (!string.IsNullOrWhiteSpace(scanned))
                        return scanned;
                }

                /* как последний вариант: пробуем тег FN (1041) */
                var tag = TryReadFnTagAsString(svc, log, 1041);
                // Tag 1041 is reached only when neither data type produced a value.
                if (LooksLikeFnNumber(tag))
                    return tag;
            }
            catch (Exception ex)
            {
                // An exception anywhere, including in the tag read, ends the whole search, and the
                // method returns null.
                log("TryReadFnNumber EX: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Пробует считать РН ККТ из блока регистрации через queryData.
        /// </summary>
        public static string? TryReadRegistrationNumber(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            try
            {
                // These two use `GetConstInt`, not `TryGetConstInt`. If either lookup throws, the
                // catch below sends control on to the tag 1037 fallback.
                var dtReg = svc.GetConstInt("LIBFPTR_DT_REGISTRATION");
                var dataTypeKey = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                fptr.setParam(dataTypeKey, dtReg);

                var receiptTypeKey = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                var receiptTypeSell = svc.TryGetConstInt("LIBFPTR_RT_SELL");
                // The sell receipt type is added only when both its key and value constants
                // resolve. Otherwise the query goes out without it.
                if (receiptTypeKey.HasValue && receiptTypeSell.HasValue)
                    fptr.setParam(receiptTypeKey.Value, receiptTypeSell.Value);

                int qrc = fptr.queryData();
                if (qrc != 0)
                {
                    log($"REG_NUMBER DT_REGISTRATION queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                }
                else
                {
                    foreach (var key in new[]
                    {
                        "LIBFPTR_PARAM_REGISTRATION_NUMBER",
                        "LIBFPTR_PARAM_KKT_REG_NUMBER",
                        "LIBFPTR_PARAM_KKM_REG_NUMBER"
                    })
                    {
                        var val = TryGetParamString(svc, key);
                        if (LooksLikeRegistrationNumber(val))
                            return val;
                    }

                    // This is the same 16-digit scan, but here the result must also pass
                    // `LooksLikeRegistrationNumber`.
                    var scanned = ScanStringParamsForPattern(
                        svc,
                        maxId: 900,
                        timeoutMs: 2500,
                        regex: @"\b\d{16}\b");

                    if (LooksLikeRegistrationNumber(scanned))
                        return scanned;
                }
            }
            catch (Exception ex)
            {
                log("TryReadRegistrationNumber EX: " + ex.Message);
            }

            // Reached after a failed query, no match or an exception. The tag 1037 value is
            // returned without validation.
            return TryReadFnTagAsString(svc, log, 1037);
        }

        /// <summary>
        /// Открывает смену, если она закрыта. Регистрирует оператора-администратора и ИНН кассира.
        /// </summary>
        public static bool OpenShiftIfClosed(AtolFptr10Service svc, Action<string> log)
        {
            // The polling pause is disposed when the lambda ends, so polling resumes before the
            // device lock is released.
            return svc.WithDeviceLock(() =>
            {
                using var pause = svc.SuspendPolling();
                return OpenShiftIfClosedCore(svc, log);
            });
        }

        private static bool OpenShiftIfClosedCore(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            // Only the Closed state leads on to opening a shift. Opened counts as success, while
            // Expired and any other state fail.
            var state = CheckShift(svc, log);

            if (state == ShiftState.Opened)
                return true;

            if (state == ShiftState.Expired)
            {
                log("Смена просрочена 24ч — сначала нужно закрыть.");
                return false;
            }

            if (state != ShiftState.Closed)
            {
                log("Состояние смены неизвестно.");
                return false;
            }

            log("Смена закрыта. Открываю смену...");

            // TAG 1021 — кассир; TAG 1203 — ИНН кассира (опционально)
            var cashierInn = TryReadInn(svc, log);

            // Кассир: "системный администратор"
            fptr.setParam(1021, "системный администратор");
            // Tag 1203 is set only when the INN read returned a non-blank string.
            if (!string.IsNullOrWhiteSpace(cashierInn))
                fptr.setParam(1203, cashierInn);

            // `operatorLogin` sends the cashier tags set above and must succeed before `openShift`
            // is called.
            if ((int)fptr.operatorLogin() != 0)
            {
                // Both failure paths record the error under the same "openShift" label.
                svc.CaptureLastError("openShift");
                log($"operatorLogin: {fptr.errorCode()} {fptr.errorDescription()}");
                return false;
            }

            if ((int)fptr.openShift() != 0)
            {
                svc.CaptureLastError("openShift");
                log($"openShift: {fptr.errorCode()} {fptr.errorDescription()}");
                return false;
            }

            log("✅ Смена открыта.");
            return true;
        }
        
        /// <summary>
        /// Закрывает смену.
        /// </summary>
        public static bool CloseShift(AtolFptr10Service svc, Action<string> log, bool electronically = false)
        {
            // Closing uses the same lock-then-pause order. `electronically` is passed through and
            // defaults to false.
            return svc.WithDeviceLock(() =>
            {
                using var pause = svc.SuspendPolling();
                return CloseShiftCore(svc, log, electronically);
            });
        }
    }
}
