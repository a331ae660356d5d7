/*
 * Turns off device setting 46 on a fiscal printer through a late-bound driver object. It switches
 * the driver into programming mode, writes the setting as "0" and commits it, and uses a direct
 * setParam when the write is not confirmed. Registration mode is restored in finally only if
 * programming mode was actually entered. Driver constants are resolved by name at run time, so
 * each step runs only when its constants are found. Failures inside each step are caught and
 * logged, and they do not stop the later steps.
 */
using System;

namespace EvvoDex.Services;

/// <summary>
/// Методы, не требующие state-класса: чек-арт, настройки ККТ, проверка нулевых сумм.
/// </summary>
public static partial class KktChecks
{
    private const int SettingIdPrintZeroSums = 46;

    // Отключение печати нулевых сумм: writeDeviceSetting, при неудаче — legacy setParam.
    private static void TryDisableZeroSumsPrintingCore(AtolFptr10Service svc, Action<string> log)
    {
        dynamic obj = svc.Fptr;
        // If the programming-mode name is not found, the configuration-mode name is tried; if
        // neither resolves, the code skips the mode switch and goes straight to writing the
        // setting.
        var modeProgr   = svc.TryGetConstInt("LIBFPTR_MODE_PROGRAMMING")
                          ?? svc.TryGetConstInt("LIBFPTR_MODE_CONFIGURATION");
        var modeRegistr = svc.TryGetConstInt("LIBFPTR_MODE_REGISTRATION");
        var modeParam   = svc.TryGetConstInt("LIBFPTR_PARAM_MODE");

        // Факт включённого режима программирования — фиксируем до try, чтобы finally его поймал.
        bool programmingEntered = false;
        try
        {
            // Входим в режим программирования
            try
            {
                if (modeParam.HasValue && modeProgr.HasValue)
                {
                    obj.setParam(modeParam.Value, modeProgr.Value);
                    // setMode НЕ хардкодим — драйвер может использовать другой код
                    int? setModeRc = InvokeFptrMethod(obj, "setMode", log);
                    if (setModeRc == 0)
                    {
                        programmingEntered = true;
                        log("Режим программирования включён.");
                    }
                    else if (setModeRc.HasValue)
                    {
                        log($"setMode(PROGRAMMING): rc={setModeRc} {obj.errorCode()} {obj.errorDescription()}");
                    }
                    else
                    {
                        log("setMode: метод не найден ни через reflection, ни через late-binding.");
                    }
                }
            }
            catch (Exception ex) { log("setMode(PROGRAMMING) EX: " + ex.Message); }

            // --- Основной путь: writeDeviceSetting через константы COM router'а ---
            bool settingSent = false;
            try
            {
                var paramSettingId    = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
                var paramSettingValue = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
                if (paramSettingId.HasValue && paramSettingValue.HasValue)
                {
                    obj.setParam(paramSettingId.Value,    SettingIdPrintZeroSums);
                    obj.setParam(paramSettingValue.Value, "0");
                    // The setting id and value must be set as parameters before this call, because
                    // the call itself takes no arguments.
                    int? rc = InvokeFptrMethod(obj, "writeDeviceSetting", log);
                    if (rc == 0)
                    {
                        log($"writeDeviceSetting #{SettingIdPrintZeroSums} = 0 (rc=0).");
                        settingSent = true;

                        // commitSettings сохраняет настройку в EEPROM ККТ
                        int? commitRc = InvokeFptrMethod(obj, "commitSettings", log);
                        if (commitRc == 0)
                            log("commitSettings rc=0 — сохранено в EEPROM.");
                        else if (commitRc.HasValue)
                            log($"commitSettings rc={commitRc} {obj.errorCode()} {obj.errorDescription()}");
                        else
                            log("commitSettings: метод отсутствует в AddIn.Fptr10 (драйвер может не поддерживать фиксацию).");
                    }
                    else if (rc.HasValue)
                    {
                        log($"writeDeviceSetting: rc={rc} {obj.errorCode()} {obj.errorDescription()}");
                    }
                    else
                    {
                        log("writeDeviceSetting: метод не найден ни через reflection, ни через late-binding.");
                    }
                }
                else
                {
                    log("LIBFPTR_PARAM_SETTING_ID/VALUE: константы не найдены в COM.");
                }
            }
            catch (Exception ex) { log("writeDeviceSetting EX: " + ex.Message); }

            // Фолбэк: старый путь через setParam(46, 0)
            if (!settingSent)
            {
                try
                {
                    // The setting number is used directly as the parameter id here, with an
                    // integer 0. Because no return code is checked, reaching the next line counts
                    // as applied.
                    obj.setParam(SettingIdPrintZeroSums, 0);
                    log($"setParam({SettingIdPrintZeroSums}, 0) — legacy путь применён.");
                }
                catch (Exception ex)
                {
                    log($"setParam({SettingIdPrintZeroSums}, 0) EX: {ex.Message}");
                    log("Не удалось автоматически отключить нулевые суммы — настройте вручную через ККТ Админ.");
                }
            }
        }
        finally
        {
            // All three conditions must hold, so if the registration-mode constant is missing, no
            // switch back is attempted.
            if (programmingEntered && modeParam.HasValue && modeRegistr.HasValue)
            {
                try
                {
                    obj.setParam(modeParam.Value, modeRegistr.Value);
                    // A null result here produces no log line, unlike the entry step.
                    int? restoreRc = InvokeFptrMethod(obj, "setMode", log);
                    if (restoreRc == 0)
                        log("Режим регистрации восстановлен.");
                    else if (restoreRc.HasValue)
                        log($"setMode(REGISTRATION): rc={restoreRc} {obj.errorCode()} {obj.errorDescription()}");
                }
                catch (Exception ex) { log("setMode(REGISTRATION) EX: " + ex.Message); }
            }
        }
    }
}
