/*
 * Reads fiscal-drive and OFD exchange state from an ATOL driver through AtolFptr10Service, looking
 * up driver constants by name so that a missing constant gives a null result instead of a failure.
 * Each reader follows the same order on the shared svc.Fptr handle: set a data-type parameter, run
 * queryData or fnQueryData, then read output parameters, which reflect only the most recent query.
 * TryReadOfdState first tries TryReadOfdExchangeStatus. If that yields nothing usable, it probes
 * several data types, then scans integer parameters, and finally parses status text. Errors go to
 * the log callback, and a null value means "unknown" rather than false.
 */
using System;
using System.Linq;
using EvvoDex.Services;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>
        /// Best-effort чтение OFD-статуса через queryData. Разные версии DLL/параметров могут отличаться,
        /// поэтому делаем несколько кандидатов и возвращаем то, что получилось.
        /// </summary>
        public static (bool? hasUnsent, bool? isOnline) TryReadOfdState(AtolFptr10Service svc, Action<string> log)
        {
            // Сначала пробуем полноценный chunked-разбор (LIBFPTR_FNDT_OFD_EXCHANGE_STATUS)
            var exchange = TryReadOfdExchangeStatus(svc, log);
            if (exchange != null)
            {
                bool? hasUnsent = null;
                // The explicit unsent count takes priority over HasDataToSend. A count of 0 gives
                // false even if HasDataToSend is true, and HasDataToSend is used only when the
                // count is missing.
                if (exchange.UnsentDocumentsCount.HasValue) hasUnsent = exchange.UnsentDocumentsCount.Value > 0;
                else if (exchange.HasDataToSend.HasValue) hasUnsent = exchange.HasDataToSend.Value;

                bool? online = exchange.TransportConnected;
                // Returns as soon as either value is known, so the other may still be null. The
                // slower probing below runs only when the exchange read failed or gave neither
                // value.
                if (hasUnsent.HasValue || online.HasValue) return (hasUnsent, online);
            }

            // These hold the fallback results, and null means no candidate produced a value. The
            // catch below returns whatever was filled in before an exception.
            bool? hasUnsentAtol = null;
            bool? isOnlineAtol = null;

            var fptr = svc.Fptr;

            // Any exception from here on, including one from the constant lookups or driver calls,
            // is logged by the catch, and the partly filled results are still returned.
            try
            {
                // 1) Пробуем через LIBFPTR_PARAM_DATA_TYPE + queryData()
                int dtParam = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");

                // Candidates are tried in order. A name the loaded driver does not define is
                // skipped, because TryGetConstInt returns null for it.
                string[] dtCandidates =
                {
                    "LIBFPTR_DT_OFD_EXCHANGE_STATUS",
                    "LIBFPTR_DT_OFD_STATUS",
                    "LIBFPTR_DT_STATUS"
                };

                string[] unsentParamCandidates =
                {
                    "LIBFPTR_PARAM_DOCUMENTS_COUNT",
                    "LIBFPTR_PARAM_UNSENT_DOCUMENTS_COUNT",
                    "LIBFPTR_PARAM_OFD_UNSENT_DOCUMENTS_COUNT",
                    "LIBFPTR_PARAM_DOCUMENTS_COUNT_IN_WAITING_QUEUE",
                    "LIBFPTR_PARAM_NOT_SENT_DOCUMENTS_COUNT",
                    "LIBFPTR_PARAM_UNCONFIRMED_DOCUMENTS_COUNT"
                };

                string[] onlineParamCandidates =
                {
                    "LIBFPTR_PARAM_OFD_EXCHANGE_STATUS",
                    "LIBFPTR_PARAM_OFD_CONNECTION_STATE",
                    "LIBFPTR_PARAM_OFD_CONNECTED",
                    "LIBFPTR_PARAM_IS_OFD_EXCHANGE_SUCCESS",
                    "LIBFPTR_PARAM_IS_OFD_CONNECTED"
                };

                foreach (var dtName in dtCandidates)
                {
                    var dt = svc.TryGetConstInt(dtName);
                    if (dt == null) continue;

                    // The data type must be set before each queryData call, because the output
                    // parameters read below come from that query.
                    fptr.setParam(dtParam, dt.Value);

                    if (fptr.queryData() != 0)
                    {
                        // A failed query is logged with the driver's error code and description,
                        // and the next data type is tried.
                        log($"{dtName} queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                        continue;
                    }

                    // пробуем выдрать параметры
                    foreach (var pName in unsentParamCandidates)
                    {
                        // The first unsent-count parameter that resolves wins. For example, a
                        // value of 3 gives true and a value of 0 gives false.
                        var pInt = TryGetParamInt(svc, pName);
                        if (pInt == null) continue;

                        // Если счётчик неотправленных/несинхронизированных > 0 — считаем что есть несинхронизированные
                        hasUnsentAtol = pInt.Value > 0;
                        break;
                    }

                    foreach (var pName in onlineParamCandidates)
                    {
                        var pInt = TryGetParamInt(svc, pName);
                        if (pInt == null) continue;

                        // Для статуса/обмена: ненулевое значение считаем признаком связи
                        isOnlineAtol = pInt.Value != 0;
                        break;
                    }

                    // The data-type loop stops early only when both values are known. Otherwise
                    // the next data type runs both inner loops again and can replace a value found
                    // earlier.
                    if (hasUnsentAtol != null && isOnlineAtol != null)
                        break;
                }

                // 2) Если не взлетело — сканируем int-параметры в диапазоне
                if (hasUnsentAtol == null)
                {
                    // Calls ScanIntParams with the bounds 900 and 3000 and a filter that keeps
                    // values from 0 to 5000, then picks the lowest paramId that has a positive
                    // value.
                    var candidates = ScanIntParams(svc, 900, 3000, v => v >= 0 && v <= 5000);
                    // берём первый с значением > 0, иначе считаем, что неотправленных нет.
                    var guess = candidates
                        .OrderBy(x => x.paramId)
                        .FirstOrDefault(x => x.value > 0);

                    // FirstOrDefault returns a tuple with paramId 0 when nothing matches, and that
                    // reads as no unsent documents. For candidates (950, 0) and (1200, 3), the
                    // guess is 1200 and the result is true.
                    hasUnsentAtol = guess.paramId != 0;
                    if (guess.paramId != 0)
                    {
                        log($"OFD fallback: предположительно неотправленные >0 (paramId={guess.paramId}, value={guess.value}).");
                    }
                }

                // 3) online fallback по строкам
                if (isOnlineAtol == null)
                {
                    // Reached only when no numeric online parameter resolved. The first non-blank
                    // string among the candidates is parsed for keywords.
                    string? statusStr = null;
                    string[] statusStringCandidates =
                    {
                        "LIBFPTR_PARAM_OFD_EXCHANGE_STATUS_DESCRIPTION",
                        "LIBFPTR_PARAM_OFD_STATUS_DESCRIPTION",
                        "LIBFPTR_PARAM_MESSAGE"
                    };

                    foreach (var sName in statusStringCandidates)
                    {
                        statusStr = TryGetParamString(svc, sName);
                        if (!string.IsNullOrWhiteSpace(statusStr)) break;
                    }

                    if (!string.IsNullOrWhiteSpace(statusStr))
                    {
                        string lower = statusStr.ToLowerInvariant();
                        // The negative words are checked first, so "нет соединения" counts as
                        // offline. A text that matches neither list leaves the state null.
                        if (lower.Contains("нет") || lower.Contains("ошиб") || lower.Contains("disconnect"))
                            isOnlineAtol = false;
                        else if (lower.Contains("подключ") || lower.Contains("соедин") || lower.Contains("ok"))
                            isOnlineAtol = true;
                    }
                }
            }
            catch (Exception ex)
            {
                log("OFD status EX: " + ex.Message);
            }

            return (hasUnsentAtol, isOnlineAtol);
        }

        /// <summary>
        /// Chunked-чтение состояния обмена с ОФД через LIBFPTR_FNDT_OFD_EXCHANGE_STATUS (best-effort).
        /// Возвращает null, если константы/параметры не найдены или fnQueryData завершился ошибкой.
        /// </summary>
        public static OfdExchangeStatusData? TryReadOfdExchangeStatus(AtolFptr10Service svc, Action<string> log)
        {
            // Shares the driver handle with the other readers, so the parameters set or read here
            // replace those from any earlier query.
            var fptr = svc.Fptr;

            try
            {
                var fnDt = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                var fndtOfd = svc.TryGetConstInt("LIBFPTR_FNDT_OFD_EXCHANGE_STATUS");

                // If either constant is missing, the method logs which pair it needed and returns
                // null without touching the device.
                if (fnDt == null || fndtOfd == null)
                {
                    log("OFD(fndt): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_OFD_EXCHANGE_STATUS не найдены.");
                    return null;
                }

                // Selecting the FN data type and calling fnQueryData must come before the
                // parameter reads. A nonzero return is logged and gives null.
                fptr.setParam(fnDt.Value, fndtOfd.Value);
                if (fptr.fnQueryData() != 0)
                {
                    log($"OFD(fndt) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                // Each field is read separately through the TryGetParam helpers, so a missing
                // parameter leaves only that field null and the object is still returned.
                return new OfdExchangeStatusData
                {
                    ExchangeStatusBits = TryGetParamInt(svc, "LIBFPTR_PARAM_OFD_EXCHANGE_STATUS"),
                    UnsentDocumentsCount = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT"),
                    FirstUnsentDocumentNumber = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENT_NUMBER"),
                    OfdMessageRead = TryGetParamBool(svc, "LIBFPTR_PARAM_OFD_MESSAGE_READ"),
                    FirstUnsentDocumentDateTime = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME"),
                    LastSuccessfulOkpDateTime = TryGetParamDateTime(svc, "LIBFPTR_PARAM_LAST_SUCCESSFUL_OKP")
                };
            }
            catch (Exception ex)
            {
                // An exception yields null, just like a missing constant or a failed query, so
                // callers can tell these cases apart only through the log.
                log("TryReadOfdExchangeStatus EX: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Chunked-чтение состояния ФН: срок окончания действия ФН через LIBFPTR_FNDT_VALIDITY (best‑effort).
        /// </summary>
        public static FnValidityData? TryReadFnValidity(AtolFptr10Service svc, Action<string> log)
        {
            var fptr = svc.Fptr;

            try
            {
                var fnDt = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                var fndtValidity = svc.TryGetConstInt("LIBFPTR_FNDT_VALIDITY");

                if (fnDt == null || fndtValidity == null)
                {
                    log("FN(validity): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_VALIDITY не найдены.");
                    return null;
                }

                fptr.setParam(fnDt.Value, fndtValidity.Value);
                if (fptr.fnQueryData() != 0)
                {
                    log($"FN(validity) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                // LIBFPTR_PARAM_DATE_TIME is read here as the FN expiry date, while the
                // exchange-status reader takes the same name as the first unsent document time.
                // Its meaning depends on which FN data type was queried last.
                return new FnValidityData
                {
                    ValidTo = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME"),
                    RegistrationsCount = TryGetParamInt(svc, "LIBFPTR_PARAM_REGISTRATIONS_COUNT"),
                    RegistrationsRemain = TryGetParamInt(svc, "LIBFPTR_PARAM_REGISTRATIONS_REMAIN")
                };
            }
            catch (Exception ex)
            {
                log("TryReadFnValidity EX: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Chunked-чтение ошибок обмена с OFD (последняя ошибка + дата последнего успешного соединения) через LIBFPTR_FNDT_ERRORS (best-effort).
        /// </summary>
        public static OfdExchangeErrorsData? TryReadOfdExchangeErrors(AtolFptr10Service svc, Action<string> log)
        {
            var fptr = svc.Fptr;

            try
            {
                var fnDt = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                var fndtErrors = svc.TryGetConstInt("LIBFPTR_FNDT_ERRORS");

                if (fnDt == null || fndtErrors == null)
                {
                    log("OFD(errors): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_ERRORS не найдены.");
                    return null;
                }

                fptr.setParam(fnDt.Value, fndtErrors.Value);
                if (fptr.fnQueryData() != 0)
                {
                    log($"OFD(errors) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                // Here the same date-time parameter holds the last successful connection time,
                // because the errors data type was the one just queried.
                var lastSuccDt = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME");
                var netErrCode = TryGetParamInt(svc, "LIBFPTR_PARAM_NETWORK_ERROR");
                var netErrText = TryGetParamString(svc, "LIBFPTR_PARAM_NETWORK_ERROR_TEXT");
                var ofdErrCode = TryGetParamInt(svc, "LIBFPTR_PARAM_OFD_ERROR");
                var ofdErrText = TryGetParamString(svc, "LIBFPTR_PARAM_OFD_ERROR_TEXT");
                var fnErrCode = TryGetParamInt(svc, "LIBFPTR_PARAM_FN_ERROR");
                var fnErrText = TryGetParamString(svc, "LIBFPTR_PARAM_FN_ERROR_TEXT");
                var docNum = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENT_NUMBER");
                var cmdCode = TryGetParamInt(svc, "LIBFPTR_PARAM_COMMAND_CODE");
                var dataEmpty = TryGetParamBool(svc, "LIBFPTR_PARAM_DATA_FOR_SEND_IS_EMPTY");

                // Each code and its text are read as separate parameters, so a code can be present
                // while its text is null, or the other way round.
                return new OfdExchangeErrorsData
                {
                    LastSuccessfulConnectionDateTime = lastSuccDt,
                    NetworkErrorCode = netErrCode,
                    NetworkErrorText = netErrText,
                    OfdErrorCode = ofdErrCode,
                    OfdErrorText = ofdErrText,
                    FnErrorCode = fnErrCode,
                    FnErrorText = fnErrText,
                    DocumentNumber = docNum,
                    CommandCode = cmdCode,
                    DataForSendIsEmpty = dataEmpty
                };
            }
            catch (Exception ex)
            {
                // Exceptions are logged under this method's name and give null, like the earlier
                // failure paths.
                log("TryReadOfdExchangeErrors EX: " + ex.Message);
                return null;
            }
        }
    }
}
