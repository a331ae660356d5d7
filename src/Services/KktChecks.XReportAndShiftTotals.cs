/*
 * Reads shift data from a fiscal driver wrapped by AtolFptr10Service, which supplies both the
 * driver object and lookups of its named constants. The print path sets the report type to X and
 * calls report(). The totals path reads revenue, receipt count and cash sum in turn inside
 * svc.WithDeviceLock; each read sets the data-type parameter, calls queryData, then reads a result
 * parameter. Each metric has two static flags: one stops further attempts once its data-type
 * constant is found missing, and the other lets LogOnce write only the first message for that
 * metric.
 */
using System;

namespace EvvoDex.Services
{
    /// <summary>
    /// Сервисные проверки ККТ/драйвера. Каждый метод получает
    /// нужные данные и Action&lt;string&gt; для журнала.
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>Печать X-отчёта (без гашения).</summary>
        private static bool PrintXReportCore(AtolFptr10Service svc, Action<string> log)
        {
            var fptr = svc.Fptr;
            // If the report-type parameter key cannot be resolved by name, a fixed fallback key is
            // used. The report kind itself has no numeric fallback.
            int rptType = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE") ?? 1237;
            // Three constant names are tried in order and the first that resolves is used; if none
            // resolves, nothing is sent to the device and false is returned.
            int? rtX = svc.TryGetConstInt("LIBFPTR_RT_X")
                        ?? svc.TryGetConstInt("LIBFPTR_RT_X_REPORT")
                        ?? svc.TryGetConstInt("LIBFPTR_REPORT_TYPE_X");
            if (rtX == null)
            {
                log("X-отчёт: константа LIBFPTR_RT_X недоступна в текущей версии драйвера.");
                return false;
            }
            try
            {
                // The parameter has to be set before report() is called, because report() takes it
                // from the driver's pending parameters.
                fptr.setParam(rptType, rtX.Value);
                int rcRep = fptr.report();
                if (rcRep == 0)
                {
                    log("✅ X-отчёт напечатан.");
                    return true;
                }
                // A non-zero return code means failure. The error is recorded through
                // CaptureLastError and also logged with the driver's own code and description.
                svc.CaptureLastError("X-отчёт");
                log($"report(RT_X): {fptr.errorCode()} {fptr.errorDescription()}");
                return false;
            }
            catch (Exception ex) { log("report(RT_X) EX: " + ex.Message); return false; }
        }

        /// <summary>
        /// Чтение итогов смены (выручка, число чеков, наличные). Возвращает null, если ни одна метрика не прочитана.
        /// </summary>
        public static ShiftTotals TryReadShiftTotals(AtolFptr10Service svc, Action<string> log)
        {
            // Чтение всех метрик под общей блокировкой драйвера.
            try { return svc.WithDeviceLock(() =>
            {
                // Each reader catches its own failures and returns null, so one unsupported metric
                // does not stop the others from being read. All three queries run in this order
                // inside a single WithDeviceLock call.
                var t = new ShiftTotals
                {
                    Revenue = TryReadRevenue(svc, log),
                    ReceiptCount = TryReadReceiptCount(svc, log),
                    CashSum = TryReadCashSum(svc, log)
                };
                // A result with no metric read comes back as null rather than as an empty object,
                // so callers only need a null check.
                if (!t.HasAnything) return null;
                return t;
            }); }
            catch (Exception ex) { log("TryReadShiftTotals EX: " + ex.Message); return null; }
        }

        /// <summary>
        /// Выручка смены: queryData с типом данных LIBFPTR_DT_REVENUE, сумма берётся из LIBFPTR_PARAM_SUM.
        /// </summary>
        private static double? TryReadRevenue(AtolFptr10Service svc, Action<string> log)
        {
            // Once the data-type constant has been found missing, later calls return null straight
            // away without touching the driver.
            if (_revenueConstMissing) return null;
            var t = svc.TryGetConstInt("LIBFPTR_DT_REVENUE");
            if (t == null) { _revenueConstMissing = true; LogOnce(ref _loggedRevenueUnsupported, log, "Метрика «выручка»: LIBFPTR_DT_REVENUE не поддержан драйвером."); return null; }

            var fptr = svc.Fptr;
            try
            {
                // The key is used directly. Any exception raised here or by the driver calls below
                // goes to the catch, which returns null.
                int dataTypeKey = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                fptr.setParam(dataTypeKey, t.Value);
                // Явно ставим тип чека «Продажа», если драйвер поддерживает эти константы.
                int? receiptTypeKey = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                int? rtSell = svc.TryGetConstInt("LIBFPTR_RT_SELL");
                if (receiptTypeKey != null && rtSell != null)
                    fptr.setParam(receiptTypeKey.Value, rtSell.Value);
                int rc = fptr.queryData();
                if (rc != 0)
                {
                    // This shares its flag with the missing-constant message, so after any one
                    // revenue message has been logged, every later revenue failure goes unlogged.
                    LogOnce(ref _loggedRevenueUnsupported, log, $"Метрика «выручка»: queryData rc={rc} {SafeErrorText(fptr)}");
                    return null;
                }
                // The value from the SUM parameter is returned as is, and it may itself be null.
                return TryGetParamDouble(svc, "LIBFPTR_PARAM_SUM");
            }
            catch (Exception ex) { LogOnce(ref _loggedRevenueUnsupported, log, "Метрика «выручка» EX: " + ex.Message); return null; }
        }

        private static int? TryReadReceiptCount(AtolFptr10Service svc, Action<string> log)
        {
            if (_receiptCountConstMissing) return null;
            // Either of two data-type names is accepted, and the first one takes priority.
            var kind = svc.TryGetConstInt("LIBFPTR_DT_RECEIPT_COUNT") ?? svc.TryGetConstInt("LIBFPTR_DT_DOCUMENTS_COUNT");
            if (kind == null) { _receiptCountConstMissing = true; LogOnce(ref _loggedReceiptCountUnsupported, log, "Метрика «чеков за смену»: тип данных не поддержан драйвером."); return null; }
            var fptr = svc.Fptr;
            try
            {
                int dataTypeKey = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                fptr.setParam(dataTypeKey, kind.Value);
                // Тип чека «Продажа» задаём перед queryData, если константы доступны.
                int? receiptTypeKey = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                int? rtSell = svc.TryGetConstInt("LIBFPTR_RT_SELL");
                if (receiptTypeKey != null && rtSell != null)
                    fptr.setParam(receiptTypeKey.Value, rtSell.Value);
                int rc = fptr.queryData();
                if (rc != 0)
                {
                    LogOnce(ref _loggedReceiptCountUnsupported, log, $"Метрика «чеков за смену»: queryData rc={rc} {SafeErrorText(fptr)}");
                    return null;
                }
                // The count is looked up under three parameter names in order, and the first
                // non-null value is used.
                int? v = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT")
                         ?? TryGetParamInt(svc, "LIBFPTR_PARAM_RECEIPT_COUNT")
                         ?? TryGetParamInt(svc, "LIBFPTR_PARAM_COUNT");
                // Negative and missing values both become null. For v = -1 or v = null the
                // comparison is false, so null is returned; v = 12 returns 12.
                return (v >= 0) ? v : null;
            }
            catch (Exception ex) { LogOnce(ref _loggedReceiptCountUnsupported, log, "Метрика «чеков за смену» EX: " + ex.Message); return null; }
        }

        private static double? TryReadCashSum(AtolFptr10Service svc, Action<string> log)
        {
            if (_cashConstMissing) return null;
            var t = svc.TryGetConstInt("LIBFPTR_DT_CASH_SUM");
            if (t == null) { _cashConstMissing = true; LogOnce(ref _loggedCashUnsupported, log, "Метрика «наличные»: LIBFPTR_DT_CASH_SUM не поддержан драйвером."); return null; }
            var fptr = svc.Fptr;
            try
            {
                int dataTypeKey = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                // Unlike the revenue and receipt-count reads, this one sets no receipt type before
                // the query.
                fptr.setParam(dataTypeKey, t.Value);
                int rc = fptr.queryData();
                if (rc != 0)
                {
                    LogOnce(ref _loggedCashUnsupported, log, $"Метрика «наличные»: queryData rc={rc} {SafeErrorText(fptr)}");
                    return null;
                }
                return TryGetParamDouble(svc, "LIBFPTR_PARAM_SUM");
            }
            catch (Exception ex) { LogOnce(ref _loggedCashUnsupported, log, "Метрика «наличные» EX: " + ex.Message); return null; }
        }

        /// <summary>
        /// The flag is set before logging, so each flag allows at most one message; two failing
        /// revenue reads produce one log line. The flag is passed by ref, so the caller's static
        /// field is the one that changes.
        /// </summary>
        private static void LogOnce(ref bool flag, Action<string> log, string message)
        {
            if (flag) return;
            flag = true;
            log(message);
        }

        /// <summary>errorCode + errorDescription ошибки драйвера; пустая строка, если их не удалось получить.</summary>
        private static string SafeErrorText(dynamic f)
        {
            // Calls on a dynamic object fail at run time if a method is missing or the driver
            // faults. Either way the catch returns an empty string, so building a log message
            // never throws.
            try { return $"{f.errorCode()} {f.errorDescription()}"; } catch { return ""; }
        }
    }
}
