/*
 * Closes the fiscal shift on an ATOL cash register through its driver object, trying several
 * closing methods in turn. CloseShiftCore returns early if the shift is already closed. Otherwise
 * it cancels any open receipt or document and logs the operator in, adding the organisation INN if
 * one was read. It may also request a paperless report. It then tries report with the close-shift
 * type, report with the Z-report type when the driver exposes that constant, and zReport. A report
 * counts as successful only when IsShiftClosed confirms it. Driver errors are logged and
 * swallowed. When every method fails, the first report attempt's error is the only one kept on the
 * service.
 */
using System;

namespace EvvoDex.Services
{
    /// <summary>
    /// Диагностика и закрытие фискального режима (смены) ККТ.
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>
        /// Returns true when the shift is confirmed closed, including when it was closed already.
        /// The log callback receives every progress and error message. The electronically flag asks
        /// the device for a report without a paper printout.
        /// </summary>
        private static bool CloseShiftCore(AtolFptr10Service svc, Action<string> log, bool electronically)
        {
            // Because the object is dynamic, each driver call is resolved at runtime, and an
            // unsupported call throws. That is why almost every call below sits inside a try.
            dynamic fptr = svc.Fptr;

            // ──────────────────────────────────────────────────────────
            // 0) Сначала — если смена уже закрыта, ничего не делаем.
            // ──────────────────────────────────────────────────────────
            var before = CheckShift(svc, log);
            // Only the Closed state short-circuits. Any other state returned by CheckShift goes on
            // to the full closing sequence.
            if (before == ShiftState.Closed)
            {
                log("Смена уже закрыта.");
                return true;
            }

            // ──────────────────────────────────────────────────────────
            // 1) ПРЕДВАРИТЕЛЬНАЯ ОЧИСТКА ЧЕКА — отменяем открытые чеки
            // и документы.
            // ──────────────────────────────────────────────────────────
            try { fptr.cancelReceipt(); }   catch { }
            // Each cancel call has its own try, so a throw from one of them does not skip the
            // others.
            try { fptr.cancelOpenedReceipt(); } catch { }
            try { fptr.cancelDocument(); }  catch { }

            // ──────────────────────────────────────────────────────────
            // 2) ИНН ОРГАНИЗАЦИИ.
            // ──────────────────────────────────────────────────────────
            string? inn = TryReadInn(svc, log);

            // ──────────────────────────────────────────────────────────
            // 3) LOGIN ОПЕРАТОРА.
            // ──────────────────────────────────────────────────────────
            try
            {
                // The operator name is always set. The INN parameter is added only when TryReadInn
                // returned a non-blank value.
                fptr.setParam(1021, "системный администратор");
                if (!string.IsNullOrWhiteSpace(inn))
                    fptr.setParam(1203, inn);
                // A non-zero result is logged with the driver's error, and the shift close
                // continues without a logged-in operator.
                if (fptr.operatorLogin() != 0)
                {
                    log($"operatorLogin: {fptr.errorCode()} {fptr.errorDescription()} — продолжаю без логина.");
                }
            }
            catch (Exception loginEx)
            {
                log($"operatorLogin EX: {loginEx.Message} — продолжаю без логина.");
            }

            // Настройку нулей прочитать нельзя — скрываем нули флагом этого отчёта. Чтение идёт
            // до параметров отчёта: readDeviceSetting сбрасывает уже выставленные параметры.
            if (TryReadZeroSumsSetting(svc, log) == null)
                TrySetPerReportSuppressZeros(svc, log);

            // ──────────────────────────────────────────────────────────
            // 4) ELECTRONIC_REPORT — отчёт без печати на бумаге.
            // ──────────────────────────────────────────────────────────
            if (electronically)
            {
                // When the driver does not expose the named constant, the numeric id here is used
                // instead.
                int repElecParamId = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_ELECTRONICALLY") ?? 1060;
                try
                {
                    fptr.setParam(repElecParamId, true);
                    log("Закрытие смены: электронный режим (без печати на бумаге).");
                }
                catch (Exception ex)
                {
                    // If setting the flag throws, the close still goes ahead and the report is
                    // printed on paper.
                    log($"LIBFPTR_PARAM_REPORT_ELECTRONICALLY не поддерживается: {ex.Message}. Отчёт будет напечатан.");
                }
            }

            // ──────────────────────────────────────────────────────────
            // 5) ОСНОВНАЯ ПРОЦЕДУРА: report + LIBFPTR_RT_CLOSE_SHIFT.
            // ──────────────────────────────────────────────────────────
            int reportTypeParamId = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE") ?? 1237;
            // These fallback ids apply only when the driver does not return the named constants.
            int rtCloseShift      = svc.TryGetConstInt("LIBFPTR_RT_CLOSE_SHIFT") ?? 3;

            // attemptCode stays 0 unless the first report returns non-zero and errorCode can be
            // read. At the end, a non-zero value is what causes the error to be stored on the
            // service.
            int attemptCode = 0;
            string? attemptDesc = "";

            log($"Закрытие смены: setParam({reportTypeParamId}, {rtCloseShift}) + report()");
            try
            {
                fptr.setParam(reportTypeParamId, rtCloseShift);
                int rc = fptr.report();
                if (rc == 0)
                {
                    // A zero rc is not trusted on its own: the shift state is queried again before
                    // reporting success.
                    if (IsShiftClosed(svc, log))
                    {
                        log("✅ Смена ККТ закрыта (report + LIBFPTR_RT_CLOSE_SHIFT).");
                        return true;
                    }
                    else
                    {
                        // report дал 0, но состояние не подтвердилось — может ещё не обновилось.
                        log("report(): rc=0, но смена ещё не CLOSED, продолжаю.");
                    }
                }
                else
                {
                    try
                    {
                        // The error details are read in their own try. If reading them fails, the
                        // rc is still logged, with a code of 0 and an empty description.
                        attemptCode = (int)fptr.errorCode();
                        attemptDesc = (string)fptr.errorDescription() ?? "";
                    }
                    catch { }
                    log($"report(): rc={rc} {attemptCode} {attemptDesc}");
                }
            }
            catch (Exception ex)
            {
                log($"report() EX: {ex.Message}");
            }

            // ──────────────────────────────────────────────────────────
            // 6) FALLBACK — Z_REPORT.
            // ──────────────────────────────────────────────────────────
            int? rtZReport = svc.TryGetConstInt("LIBFPTR_RT_Z_REPORT");
            // This fallback has no numeric default. It is skipped entirely when the driver lacks
            // the constant.
            if (rtZReport.HasValue)
            {
                log($"Fallback: setParam({reportTypeParamId}, {rtZReport.Value}) + report()");
                try
                {
                    if (electronically)
                    {
                        int repElecParamId = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_ELECTRONICALLY") ?? 1060;
                        // The electronic flag is set again for this attempt rather than relying on
                        // the earlier setting. A failure here is ignored silently.
                        try { fptr.setParam(repElecParamId, true); } catch { }
                    }
                    fptr.setParam(reportTypeParamId, rtZReport.Value);
                    int rc = fptr.report();
                    if (rc == 0 && IsShiftClosed(svc, log))
                    {
                        log("✅ Смена ККТ закрыта (report + LIBFPTR_RT_Z_REPORT).");
                        return true;
                    }
                    log($"report(Z_REPORT): rc={rc}");
                }
                catch (Exception ex)
                {
                    log($"report(Z_REPORT) EX: {ex.Message}");
                }
            }

            // ──────────────────────────────────────────────────────────
            // 7) FALLBACK — zReport().
            // ──────────────────────────────────────────────────────────
            try
            {
                // zReport is called without setting a report type or the electronic flag at this
                // step.
                int rc = fptr.zReport();
                if (rc == 0 && IsShiftClosed(svc, log))
                {
                    log("✅ Смена ККТ закрыта (zReport).");
                    return true;
                }
                log($"zReport(): rc={rc}");
            }
            catch (Exception ex)
            {
                log($"zReport() EX: {ex.Message}");
            }

            // ──────────────────────────────────────────────────────────
            // 8) Финальная проверка по факту закрытия.
            // ──────────────────────────────────────────────────────────
            if (IsShiftClosed(svc, log))
            {
                // This catches a close that took effect but was not yet visible when an earlier
                // IsShiftClosed check ran.
                log("✅ Смена ККТ уже закрыта (финальная проверка).");
                return true;
            }

            if (attemptCode != 0)
            {
                // Only the first report attempt's error is recorded. Failures from the fallback
                // methods are logged but not stored.
                svc.LastErrorCode = attemptCode;
                svc.LastErrorText = attemptDesc;
                svc.LastErrorStage = "closeShift";
            }
            log("❌ Все методы закрытия смены исчерпаны.");
            // False means the shift may still be open. Any error details from the first attempt
            // are left on svc for the caller.
            return false;
        }

    }
}
