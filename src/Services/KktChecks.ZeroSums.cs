using System;
using System.Threading;

namespace EvvoDex.Services;

/// <summary>
/// Проверки и настройки ККТ.
/// </summary>
public static partial class KktChecks
{
    /// <summary>
    /// Per-report флаг — выставляется в параметрах отчёта.
    /// Возможные константы (зависят от модели и драйвера):
    /// • LIBFPTR_PARAM_PRINT_ZERO_REPORT_LINES
    /// • LIBFPTR_PARAM_REPORT_PRINT_ZERO_LINES
    /// • LIBFPTR_PARAM_PRINT_ZEROS_IN_REPORT
    /// Пробуем TryGetConstInt по списку имён; если ни одна не найдена — fallback на 1180, затем 1242.
    /// </summary>
    internal static void TrySetPerReportSuppressZeros(AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            dynamic f = svc.Fptr;

            // Сначала пытаемся через TryGetConstInt по разным именам.
            int? pid = svc.TryGetConstInt("LIBFPTR_PARAM_PRINT_ZERO_REPORT_LINES");
            // ??= looks up the next name only while none is found, so list order sets priority.
            pid ??= svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_PRINT_ZERO_LINES");
            pid ??= svc.TryGetConstInt("LIBFPTR_PARAM_PRINT_ZEROS_IN_REPORT");

            if (pid != null)
            {
                f.setParam(pid.Value, false);
                log($"Per-report: setParam({pid.Value}, false) — не печатать нулевые строки.");
                return;
            }

            // Fallback на известные значения — некоторые драйверы не дают константу, а параметр работает.
            foreach (int candidate in new int[] { 1180, 1242 })
            {
                try
                {
                    // The first candidate whose setParam does not throw is kept; 1242 is tried
                    // only if 1180 throws.
                    f.setParam(candidate, false);
                    log($"Per-report: setParam({candidate}, false) — не печатать нулевые строки.");
                    return;
                }
                catch { /* пробуем следующее значение */ }
            }
            log("Per-report флаг скрытия нулей недоступен: setParam(1180/1242) не принят.");
        }
        catch (Exception ex)
        {
            log("Per-report флаг скрытия нулей недоступен: " + ex.Message);
        }
    }

    /// <summary>
    /// Отключает печать нулевых сумм на устройстве (под блокировкой устройства и с приостановленным опросом)
    /// и проверяет результат чтением настройки.
    /// </summary>
    public static ZeroSumsDisableResult TryDisableZeroSumsPrinting(AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            return svc.WithDeviceLock(() =>
            {
                // The using scope ends inside the lambda, so polling resumes before the device
                // lock is released.
                using var suspendPoll = svc.SuspendPolling();
                return DisableZeroSumsWithReadBack(svc, log);
            });
        }
        catch (Exception ex)
        {
            // Lock or polling errors give Failed, separate from NotSupported.
            log("TryDisableZeroSumsPrinting EX: " + ex.Message);
            return ZeroSumsDisableResult.Failed;
        }
    }

    /// <summary>
    /// Read-back текущего значения настройки PrintZeroSums.
    /// Возвращает true если 1 (нулевые суммы печатаются), false если 0 (нулевые суммы скрыты),
    /// null — если прочитать не удалось (модель не поддерживает настройку).
    /// </summary>
    private static bool? TryReadZeroSumsSetting(AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            dynamic f = svc.Fptr;
            int? idPid = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
            int? valPid = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
            if (idPid == null || valPid == null)
            {
                log("Read-back: LIBFPTR_PARAM_SETTING_ID/VALUE не найдены в COM.");
                return null;
            }

            // The setting id must be set before readDeviceSetting, which reads the setting chosen
            // here.
            f.setParam(idPid.Value, SettingIdPrintZeroSums);
            int? rc = InvokeFptrMethod(f, "readDeviceSetting", log);
            if (rc == null)
            {
                log("Read-back: метод readDeviceSetting не найден ни через reflection, ни через late-binding.");
                return null;
            }
            // A non-zero return code is treated like an unreadable setting, so the caller reports
            // NotSupported.
            if (rc.Value != 0)
            {
                log($"readDeviceSetting #{SettingIdPrintZeroSums}: rc={rc.Value} {f.errorCode()} {f.errorDescription()}");
                return null;
            }

            try
            {
                // The string form is tried first. The int getter is used only if the string getter
                // throws, and then any non-zero value means "printed".
                string? s = (string?)f.getParamString(valPid.Value);
                string raw = (s ?? "").Trim();
                if (raw == "1") return true;
                if (raw == "0") return false;
                log($"Read-back: неожиданное значение настройки: '{raw}'");
            }
            catch
            {
                try
                {
                    int iv = (int)f.getParamInt(valPid.Value);
                    return iv != 0;
                }
                catch { return null; }
            }

            // Reached after an unexpected string value; the int getter is not tried on this path.
            return null;
        }
        catch (Exception ex)
        {
            log("TryReadZeroSumsSetting EX: " + ex.Message);
            return null;
        }
    }

    private static ZeroSumsDisableResult DisableZeroSumsWithReadBack(AtolFptr10Service svc, Action<string> log)
    {
        bool? before = TryReadZeroSumsSetting(svc, log);
        // Only a confirmed 0 skips the write. A failed read (null) still goes on to write and then
        // re-checks.
        if (before == false)
        {
            log("Нулевые суммы уже отключены на устройстве.");
            return ZeroSumsDisableResult.AlreadyDisabled;
        }

        TryDisableZeroSumsPrintingCore(svc, log);
        // Short pause before reading back. Any exception from the sleep is swallowed so it cannot
        // affect the result.
        try { Thread.Sleep(200); } catch { }

        bool? after = TryReadZeroSumsSetting(svc, log);
        if (after == false)
        {
            log("Нулевые суммы отключены (read-back подтвердил).");
            return ZeroSumsDisableResult.Disabled;
        }

        // A write with no readable result is reported as NotSupported, not Failed. Only a
        // read-back of 1 counts as Failed.
        if (after == null)
        {
            log("Read-back не удался — настройка не поддерживается на этой модели.");
            return ZeroSumsDisableResult.NotSupported;
        }

        log("Read-back показал, что настройка не сохранилась.");
        return ZeroSumsDisableResult.Failed;
    }

    /// <summary>
    /// Вызывает метод драйвера без аргументов: сначала через <c>GetType().GetMethod()</c>,
    /// затем через <c>InvokeMember</c>. Если метод не найден ни одним способом
    /// (<see cref="MissingMethodException"/>) или вызов упал — возвращает null.
    /// </summary>
    private static int? InvokeFptrMethod(object f, string methodName, Action<string> log)
    {
        try
        {
            var reflection = f.GetType().GetMethod(methodName);
            if (reflection is not null)
                return Convert.ToInt32(reflection.Invoke(f, Array.Empty<object>()) ?? 0);
        }
        catch (Exception ex)
        {
            // A failure here includes an exception thrown by the method itself, so the late-bound
            // call below can run the method a second time.
            log(methodName + " reflection EX: " + ex.Message);
        }

        try
        {
            // For COM objects GetMethod usually finds nothing, and InvokeMember dispatches by
            // name. A null result becomes 0.
            return Convert.ToInt32(
                f.GetType().InvokeMember(
                    methodName,
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.InvokeMethod,
                    null, f, Array.Empty<object>()) ?? 0);
        }
        catch (MissingMethodException)
        {
            // Метод не найден — оба пути не сработали.
            return null;
        }
        catch (Exception ex)
        {
            log(methodName + " late-bind EX: " + ex.Message);
            return null;
        }
    }
}
