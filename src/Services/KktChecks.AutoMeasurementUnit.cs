/*
 * Enables the driver's auto measurement-unit setting by trying several setting keys in turn, and
 * prints a copy of the last document under the device lock. Each key is set to "1" and applied; on
 * success the code tries to save it, then reads the key back to confirm. A key that fails to
 * apply, throws, or reads back as not enabled sends the loop on to the next key.
 */
using System;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    /// <summary>
    /// Set once no save method returned 0; nothing shown clears it, so later calls skip saving and
    /// go from apply straight to read-back.
    /// </summary>
    private static volatile bool s_autoMeasSaveUnsupported;

    private static bool TryEnableAutoMeasurementUnitInDriverCore(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        var keyCands = new[]
        {
            svc.TryGetConstString("LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT"),
            svc.TryGetConstString("LIBFPTR_SETTING_AUTO_QUANTITY_MEASURE"),
            "AutoMeasurementUnit", "autoMeasurementUnit", "auto_measurement_unit"
        };
        foreach (var k in keyCands)
        {
            // A constant lookup can yield a blank string, and such a candidate is skipped without
            // calling the driver.
            if (string.IsNullOrWhiteSpace(k)) continue;
            try
            {
                fptr.setSingleSetting(k, "1");
                // Null means the method could not be invoked at all, which is distinct from a
                // non-zero rc; the branches below log each case.
                int? applyRc = InvokeFptrMethod(fptr, "applySingleSettings", log);
                if (applyRc == 0)
                {
                    var persisted = false;
                    var saveMethods = s_autoMeasSaveUnsupported
                        ? Array.Empty<string>()
                        : new[] { "applyAndSaveSingleSettings", "saveSingleSettings", "saveSettings" };
                    foreach (var saveName in saveMethods)
                    {
                        // The loop stops at the first save returning 0; a null rc is not logged,
                        // and the next name is tried.
                        int? saveRc = InvokeFptrMethod(fptr, saveName, log);
                        if (saveRc == 0)
                        {
                            log($"✅ AutoMeasurementUnit сохранён в профиле драйвера (метод '{saveName}').");
                            persisted = true;
                            break;
                        }
                        if (saveRc.HasValue)
                            log($"{saveName}: rc={saveRc} {fptr.errorCode()} {fptr.errorDescription()}");
                    }
                    if (!persisted && !s_autoMeasSaveUnsupported)
                    {
                        s_autoMeasSaveUnsupported = true;
                        log("Сохранить AutoMeasurementUnit в профиле драйвера не удалось — настройка живёт только в этой сессии. Поставьте галочку вручную в свойствах драйвера, если нужна постоянная.");
                    }

                    // Read-back: подтверждаем, что драйвер реально поменял значение
                    // (или принял его в активный профиль).
                    try
                    {
                        var backObj = fptr.getSingleSetting(k);
                        var back = (backObj?.ToString() ?? "").Trim();
                        // Only "1" or case-insensitive "true" count as enabled; for example, a
                        // read-back of "0" on the first key moves on to the second.
                        var enabled = back == "1" || back.Equals("true", StringComparison.OrdinalIgnoreCase);
                        log($"✅ AutoMeasurementUnit в драйвере (ключ='{k}') = '{back}' → {(enabled ? "ВКЛЮЧЁН" : "не подтвердился")}.");
                        if (enabled) return true;
                    }
                    catch (Exception vex)
                    {
                        // Если getSingleSetting упал — проверить нельзя,
                        // но сам apply вернул 0. Не считаем это фатальным.
                        log($"AutoMeasurementUnit ('{k}') apply rc=0, read-back недоступен ({vex.Message}) — считаем ВКЛЮЧЁННЫМ.");
                        // Apply already returned 0, so a failed read-back still counts as success.
                        return true;
                    }
                }
                else if (applyRc.HasValue)
                {
                    log($"applySingleSettings('{k}'='1'): rc={applyRc} {fptr.errorCode()} {fptr.errorDescription()}");
                }
                else
                {
                    log("applySingleSettings: метод не найден ни через reflection, ни через late-binding.");
                }
            }
            catch (Exception ex) { log($"setSingleSetting('{k}', '1'): {ex.Message}"); }
        }
        log("Не удалось включить AutoMeasurementUnit в драйвере — тег 2108 будет передаваться только если настройка включена в ККМ.");
        return false;
    }

    public static bool PrintLastDocumentCopy(AtolFptr10Service svc, Action<string> log)
    {
        return svc.WithDeviceLock(() =>
        {
            // The scope is disposed when the lambda returns, so polling resumes before the lock is
            // released.
            using var suspendScope = svc.SuspendPolling();
            return PrintLastDocumentCopyCore(svc, log);
        });
    }
}
