using System;
using System.Collections.Generic;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>Читатель аппаратного статуса ККТ и закреплённого ФН (несколько служебных запросов драйвера).</summary>
public static class KktStatusReader
{
    /// <summary>
    /// Three states: null means isParamAvailable has not been tried yet, true means the driver has
    /// it, and false means it is missing, so BoolIfSent stops trying it.
    /// </summary>
    private static bool? _hasIsParamAvailable;

    /// <summary>ФН, на которых маркировка/ИСМ-запросы соврали «не поддерживается» (LIBFPTR_ERROR_WRONG_FN_FORMAT=116) —
    /// чтобы не дёргать фискальник каждый цикл и не спамить лог (достаточно одного факта на ФН).</summary>
    private static readonly HashSet<string> _fnUnsupported = new(StringComparer.Ordinal);

    /// <summary>
    /// Static, so each parameter name that the register did not send is logged only once per
    /// process, for all registers.
    /// </summary>
    private static readonly HashSet<string> _notSentLogged = new(StringComparer.Ordinal);

    /// <summary>
    /// Each query replaces the driver's result buffer, so every reader reads its parameters right
    /// after its own query. A failed query only skips its own fields; the other readers still run.
    /// </summary>
    public static void Fill(AtolFptr10Service svc, KktSnapshot snap, Action<string> log)
    {
        ReadDeviceStatus(svc, snap, log);
        ReadFatalStatus(svc, snap, log);
        ReadPower(svc, snap, log);
        ReadSoftlock(svc, snap, log);
        ReadFnFreeMemory(svc, snap, log);
        ReadMarking(svc, snap, log);
        ReadIsm(svc, snap, log);
    }

    private static void ReadDeviceStatus(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        // When the query fails or a constant cannot be resolved, the method returns before
        // StatusReadOk is set, and the status fields keep their previous values.
        if (!Query(svc, "LIBFPTR_DT_STATUS", log)) return;
        s.StatusReadOk = true;

        // ФФД: прошивки ККТ по 1.05 фискальнику фискальный признак вообще не шлют → null, а не «нет».
        s.KktFiscal = BoolIfSent(svc, "LIBFPTR_PARAM_FISCAL", log);
        s.FnFiscal = BoolIfSent(svc, "LIBFPTR_PARAM_FN_FISCAL", log);
        s.FnPresent = BoolIfSent(svc, "LIBFPTR_PARAM_FN_PRESENT", log);
        s.FnInvalid = Bool(svc, "LIBFPTR_PARAM_INVALID_FN");
        s.PaperPresent = BoolIfSent(svc, "LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT", log);
        s.PaperNearEnd = Bool(svc, "LIBFPTR_PARAM_PAPER_NEAR_END");
        s.CoverOpened = Bool(svc, "LIBFPTR_PARAM_COVER_OPENED");
        s.PrinterConnectionLost = Bool(svc, "LIBFPTR_PARAM_PRINTER_CONNECTION_LOST");
        s.PrinterError = Bool(svc, "LIBFPTR_PARAM_PRINTER_ERROR");
        s.CutError = Bool(svc, "LIBFPTR_PARAM_CUT_ERROR");
        s.PrinterOverheat = Bool(svc, "LIBFPTR_PARAM_PRINTER_OVERHEAT");
        s.KktDateTime = Date(svc, "LIBFPTR_PARAM_DATE_TIME");
        // Host time of the read, kept next to the register clock so the two can be compared later.
        s.KktDateTimeReadAt = DateTime.Now;

        int? docType = Int(svc, "LIBFPTR_PARAM_DOCUMENT_TYPE");
        int? closed = svc.TryGetConstInt("LIBFPTR_DT_CLOSED");
        // Stays null unless both the document type and the DT_CLOSED constant are known. Any type
        // other than "closed" counts as an open document.
        s.HasOpenDocument = (docType is not null && closed is not null) ? docType != closed : null;
    }

    private static void ReadFatalStatus(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        if (!Query(svc, "LIBFPTR_DT_FATAL_STATUS", log)) return;
        s.FatalReadOk = true;

        var list = new List<string>();
        // Adds the text only on an explicit true. A null (unknown constant or unreadable flag) is
        // treated as no fault.
        void F(string param, string text)
        {
            if (Bool(svc, param) == true) list.Add(text);
        }

        F("LIBFPTR_PARAM_NO_SERIAL_NUMBER", "не введён заводской номер ККТ");
        F("LIBFPTR_PARAM_RTC_FAULT", "ошибка часов реального времени (часто — села батарейка часов)");
        F("LIBFPTR_PARAM_SETTINGS_FAULT", "ошибка настроек");
        F("LIBFPTR_PARAM_COUNTERS_FAULT", "ошибка счётчиков");
        F("LIBFPTR_PARAM_USER_MEMORY_FAULT", "ошибка пользовательской памяти");
        F("LIBFPTR_PARAM_SERVICE_COUNTERS_FAULT", "ошибка сервисных регистров");
        F("LIBFPTR_PARAM_ATTRIBUTES_FAULT", "ошибка реквизитов");
        F("LIBFPTR_PARAM_FN_FAULT", "фатальная ошибка ФН");
        F("LIBFPTR_PARAM_INVALID_FN", "установлен ФН из другой ККТ");
        F("LIBFPTR_PARAM_HARD_FAULT", "фатальная аппаратная ошибка");
        F("LIBFPTR_PARAM_MEMORY_MANAGER_FAULT", "ошибка диспетчера памяти");
        F("LIBFPTR_PARAM_SCRIPTS_FAULT", "шаблоны повреждены или отсутствуют");
        F("LIBFPTR_PARAM_WAIT_FOR_REBOOT", "требуется перезагрузка ККТ");
        F("LIBFPTR_PARAM_UNIVERSAL_COUNTERS_FAULT", "ошибка универсальных счётчиков");
        F("LIBFPTR_PARAM_COMMODITIES_TABLE_FAULT", "ошибка таблицы товаров");

        s.FatalErrors = list;
        // RtcFault оставляем для совместимости, источник — тот же состав флагов.
        s.RtcFault = Bool(svc, "LIBFPTR_PARAM_RTC_FAULT");

        // Logs only when a flag is set. A clean status writes nothing.
        if (list.Count > 0) log("❌ DT_FATAL_STATUS: " + string.Join("; ", list));
    }

    private static void ReadPower(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        // 1) Основная батарея ККТ — единственное, что непосредственно про смерть из-за низкого заряда.
        //    Если батарея просто отключена (PARAM_USE_BATTERY=false, ККТ на сети) — значения
        //    заряда/напряжения = 0, а не «севшая батарея», поэтому не показываем их вводящими в заблуждение нулями.
        if (QueryPower(svc, "LIBFPTR_PST_BATTERY", log))
        {
            // BATTERY_CHARGE and VOLTAGE are read right after the battery query. Later power
            // queries reuse the VOLTAGE parameter for other sources.
            s.BatteryCharge = Int(svc, "LIBFPTR_PARAM_BATTERY_CHARGE");
            s.BatteryVoltage = Double(svc, "LIBFPTR_PARAM_VOLTAGE");
            s.UseBattery = Bool(svc, "LIBFPTR_PARAM_USE_BATTERY");
            s.BatteryCharging = Bool(svc, "LIBFPTR_PARAM_BATTERY_CHARGING");
            s.CanPrintOnBattery = Bool(svc, "LIBFPTR_PARAM_CAN_PRINT_WHILE_ON_BATTERY");

            // Example: charge 0, voltage 0.0 and UseBattery false clear all five fields. Voltage
            // 3.9, or UseBattery true, keeps them.
            if ((s.BatteryCharge ?? 0) == 0 && (s.BatteryVoltage ?? 0) < 0.1 && s.UseBattery != true)
            {
                s.BatteryCharge = null;
                s.BatteryVoltage = null;
                s.UseBattery = null;
                s.BatteryCharging = null;
                s.CanPrintOnBattery = null;
            }
        }

        // 2) Резервное питание внутренних часов реального времени (CR2032).
        if (QueryPower(svc, "LIBFPTR_PST_RTC_BATTERY", log))
            s.RtcBatteryVoltage = Double(svc, "LIBFPTR_PARAM_VOLTAGE");

        // 3) Внешнее питание ККТ (адаптер) — сам факт отключения бывает важнее напряжения.
        if (QueryPower(svc, "LIBFPTR_PST_POWER_SUPPLY", log))
            s.PowerSupplyVoltage = Double(svc, "LIBFPTR_PARAM_VOLTAGE");
    }

    private static bool QueryPower(AtolFptr10Service svc, string sourceConst, Action<string> log)
    {
        try
        {
            int? type = svc.TryGetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int? source = svc.TryGetConstInt("LIBFPTR_DT_POWER_SOURCE_STATE");
            int? typeParam = svc.TryGetConstInt("LIBFPTR_PARAM_POWER_SOURCE_TYPE");
            int? sourceVal = svc.TryGetConstInt(sourceConst);
            // A constant that cannot be resolved skips this source without logging.
            if (type is null || source is null || typeParam is null || sourceVal is null) return false;

            dynamic d = svc.Fptr;
            d.setParam(type.Value, source.Value);
            d.setParam(typeParam.Value, sourceVal.Value);
            // A non-zero result means failure. Error code and text are read from the same driver
            // object before the next call.
            if ((int)d.queryData() != 0)
            {
                log($"POWER({sourceConst}) queryData: {d.errorCode()} {d.errorDescription()}");
                return false;
            }
            return true;
        }
        catch (System.Exception ex)
        {
            log("POWER(" + sourceConst + ") EX: " + ex.Message);
            return false;
        }
    }

    private static void ReadSoftlock(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        if (!Query(svc, "LIBFPTR_DT_SOFTLOCK_STATUS", log)) return;
        s.SoftBound = Bool(svc, "LIBFPTR_PARAM_BOUND");
        // Lock details are read only when bound is exactly true. Otherwise they keep their
        // previous values.
        if (s.SoftBound != true) return;
        s.SoftLocked = Bool(svc, "LIBFPTR_PARAM_LOCKED");
        s.SoftLockDaysToCheck = Int(svc, "LIBFPTR_PARAM_COUNT");
        s.SoftLockName = Str(svc, "LIBFPTR_PARAM_SOFT_NAME");
    }

    private static void ReadFnFreeMemory(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        if (!FnQuery(svc, "LIBFPTR_FNDT_FREE_MEMORY", log)) return;
        s.FnDocumentsResource = Int(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT");
        s.FnFreeMemoryKb = Int(svc, "LIBFPTR_PARAM_FREE_MEMORY");
    }

    private static void ReadMarking(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        if (!FnQueryOptional(svc, s, "LIBFPTR_FNDT_MARKING_MODE_STATUS", log)) return;

        int? checkStatus = Int(svc, "LIBFPTR_PARAM_MARKING_MODE_CHECKING_STATUS");
        int? blockConst = svc.TryGetConstInt("LIBFPTR_MCS_BLOCK");
        // Null when either the status or the LIBFPTR_MCS_BLOCK constant is missing, so "unknown"
        // is never shown as "not blocked".
        s.MarkingBlocked = checkStatus is not null && blockConst is not null ? checkStatus == blockConst : null;

        s.MarkingNoticeCount = Int(svc, "LIBFPTR_PARAM_NOTICE_COUNT");

        int? notice = Int(svc, "LIBFPTR_PARAM_NOTICE_FREE_MEMORY");
        if (notice is not null)
        {
            // Each level maps to the lower bound of its range, for example "from 80 to 90 percent"
            // gives 80. An unknown code leaves the field unchanged.
            if (notice == svc.TryGetConstInt("LIBFPTR_NFM_OUT_OF_MEMORY")) s.MarkingNoticeMemoryPercent = 100;
            else if (notice == svc.TryGetConstInt("LIBFPTR_NFM_MORE_90_PERCENT")) s.MarkingNoticeMemoryPercent = 90;
            else if (notice == svc.TryGetConstInt("LIBFPTR_NFM_FROM_80_TO_90_PERCENT")) s.MarkingNoticeMemoryPercent = 80;
            else if (notice == svc.TryGetConstInt("LIBFPTR_NFM_FROM_50_TO_80_PERCENT")) s.MarkingNoticeMemoryPercent = 50;
            else if (notice == svc.TryGetConstInt("LIBFPTR_NFM_LESS_50_PERCENT")) s.MarkingNoticeMemoryPercent = 0;
        }
    }

    private static void ReadIsm(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        // Неподдерживаемость маркировки/ИСМ для конкретного ФН (РФН-ФФД 1.05 — это вопрос не о ККТ, а о ФНе
        // с поддержкой ФФД 1.2) — не фатал: запрос просто пропускается, данные остаются пустыми.
        if (FnQueryOptional(svc, s, "LIBFPTR_FNDT_ISM_EXCHANGE_STATUS", log))
        {
            // DOCUMENTS_COUNT is also read by ReadFnFreeMemory. Here it holds the result of the
            // ISM exchange query.
            s.IsmUnsentCount = Int(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT");
            s.IsmFirstUnsentDateTime = Date(svc, "LIBFPTR_PARAM_DATE_TIME");
        }
        if (FnQueryOptional(svc, s, "LIBFPTR_FNDT_ISM_ERRORS", log))
        {
            s.IsmNetworkErrorCode = Int(svc, "LIBFPTR_PARAM_NETWORK_ERROR");
            s.IsmNetworkErrorText = Str(svc, "LIBFPTR_PARAM_NETWORK_ERROR_TEXT");
            s.IsmErrorCode = Int(svc, "LIBFPTR_PARAM_ISM_ERROR");
            s.IsmErrorText = Str(svc, "LIBFPTR_PARAM_ISM_ERROR_TEXT");
        }
    }

    // --- низкоуровневые обёртки ---

    private static bool Query(AtolFptr10Service svc, string dataTypeConst, Action<string> log)
    {
        try
        {
            int? type = svc.TryGetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int? dt = svc.TryGetConstInt(dataTypeConst);
            if (type is null || dt is null) return false;
            dynamic d = svc.Fptr;
            d.setParam(type.Value, dt.Value);
            if ((int)d.queryData() != 0)
            {
                log($"{dataTypeConst} queryData: {d.errorCode()} {d.errorDescription()}");
                return false;
            }
            return true;
        }
        catch (System.Exception ex)
        {
            log(dataTypeConst + " EX: " + ex.Message);
            return false;
        }
    }

    /// <summary>Опциональный ФН-запрос для пары (ФН, тип запроса): если ККТ отдаёт «формат ФН не поддерживается»
    /// (116 — РФН-ФФД 1.05, где маркировка/ИСМ не определены) — в отличие, например, от обычной аппаратной ошибки,
    /// на повтор никаких шансов нет, поэтому дальше для этого ФН запрос не делается. Возвращает
    /// <c>true</c> при успешном запросе, <c>false</c> — при любой ошибке (включая эту или аппаратную).</summary>
    private static bool FnQueryOptional(AtolFptr10Service svc, KktSnapshot s, string fnDataTypeConst, Action<string> log)
    {
        // The key pairs the FN with the query type, so a 116 on one query does not block the other
        // queries for that FN. With no FN number, every reading shares the "-" key.
        string key = (s.FnNumber ?? "-") + "|" + fnDataTypeConst;
        lock (_fnUnsupported)
            if (_fnUnsupported.Contains(key)) return false;

        // Uses an empty logger, so errors other than 116 are not written to the log on any cycle.
        if (FnQuery(svc, fnDataTypeConst, _ => { }, out int err, out string errText))
            return true;

        // 116 = LIBFPTR_ERROR_WRONG_FN_FORMAT — ФН не соответствует поддерживаемому ККТ формату; это окончательно для
        // этого ФН (РФН-ФФД 1.05 не определяет ISM_EXCHANGE_STATUS/MARKING_MODE_STATUS/ISM_ERRORS). Другие кодовые
        // ошибки (например, временные проблемы обмена с ККТ) — не запоминаем, повторим в следующем цикле.
        if (err == 116)
        {
            // Only code 116 is remembered. Any other error leaves the key out, so the query is
            // retried on the next cycle.
            lock (_fnUnsupported) _fnUnsupported.Add(key);
            log($"{fnDataTypeConst}: ФН {s.FnNumber} не поддерживает ({err} {errText}) — больше не запрашиваю (маркировка/ИСМ нужны только для ФФД 1.2).");
        }
        return false;
    }

    private static bool FnQuery(AtolFptr10Service svc, string fnDataTypeConst, Action<string> log)
        => FnQuery(svc, fnDataTypeConst, log, out _, out _);

    /// <summary>Запрос по образцу фискального накопителя — LIBFPTR_PARAM_FN_DATA_TYPE (constants.h).
    /// При ошибке отдаёт код и текст в <c>err</c> / <c>errText</c> (для вызывающего кода, которому важно увидеть
    /// именно «формат ФН не поддерживается» = 116 и не обязательно сразу спамить тем же фаталом в общий лог).</summary>
    private static bool FnQuery(AtolFptr10Service svc, string fnDataTypeConst, Action<string> log, out int err, out string errText)
    {
        // On success err stays 0 and errText stays empty. Callers look at them only when the
        // result is false.
        err = 0;
        errText = "";
        try
        {
            int? type = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
            int? dt = svc.TryGetConstInt(fnDataTypeConst);
            if (type is null || dt is null) return false;
            dynamic d = svc.Fptr;
            d.setParam(type.Value, dt.Value);
            // FN data uses fnQueryData with LIBFPTR_PARAM_FN_DATA_TYPE, not queryData.
            if ((int)d.fnQueryData() != 0)
            {
                err = (int)d.errorCode();
                errText = (string)d.errorDescription();
                log($"{fnDataTypeConst} fnQueryData: {err} {errText}");
                return false;
            }
            return true;
        }
        catch (System.Exception ex)
        {
            log(fnDataTypeConst + " EX: " + ex.Message);
            return false;
        }
    }

    private static int? Pid(AtolFptr10Service svc, string name) => svc.TryGetConstInt(name);

    private static bool? Bool(AtolFptr10Service svc, string name)
    {
        int? p = Pid(svc, name);
        if (p is null) return null;
        // Tries the bool getter first, then an int, where non-zero means true. Null when both
        // throw.
        try { return (bool)svc.Fptr.getParamBool(p.Value); } catch { }
        try { return (int)svc.Fptr.getParamInt(p.Value) != 0; } catch { }
        return null;
    }

    // Флаги, в которых версия драйвера, как показала практика, отдаёт пустое значение, если касса не прислала признак
    // (в первую очередь на ККТ с ФФД 1.05 — LIBFPTR_PARAM_FISCAL, который в ФФД 1.05 не передаётся вообще):
    // getParamBool() при пустом значении возвращает «false» — а это «не фискальная ККТ», что было бы недостоверно.
    // Перед чтением просим драйвер проверить наличие признака (isParamAvailable) и, если
    // его нет, не читаем вообще (null, «не смогли определить», причина блокировки без этого признака не строится).
    private static bool? BoolIfSent(AtolFptr10Service svc, string name, Action<string> log)
    {
        int? p = Pid(svc, name);
        if (p is null) return null;
        // Once the probe has thrown on the first try, it is never called again, and flags are read
        // directly.
        if (_hasIsParamAvailable != false)
        {
            try
            {
                bool ok = (bool)svc.Fptr.isParamAvailable(p.Value);
                // Set on every successful call. A later exception then does not turn the probe
                // off. The flag is read directly for that call.
                _hasIsParamAvailable = true;
                if (!ok)
                {
                    bool first;
                    lock (_notSentLogged) first = _notSentLogged.Add(name);
                    if (first)
                        log("DT_STATUS: касса не прислала " + name + " — этот признак в причинах блокировки не учитываю.");
                    // Null, not false, so a flag that was not sent is never read as "not fiscal".
                    return null;
                }
            }
            catch
            {
                // Версия драйвера без isParamAvailable (или какой-то другой сбой) — дальше ведём себя, как раньше.
                if (_hasIsParamAvailable is null)
                {
                    _hasIsParamAvailable = false;
                    log("DT_STATUS: в этой версии драйвера нет isParamAvailable — признаки читаю как раньше.");
                }
            }
        }
        return Bool(svc, name);
    }

    private static int? Int(AtolFptr10Service svc, string name)
    {
        int? p = Pid(svc, name);
        if (p is null) return null;
        try { return (int)svc.Fptr.getParamInt(p.Value); } catch { }
        // Fallback for parameters that the driver only offers as long. The value is cast down to
        // int.
        try { return (int)(long)svc.Fptr.getParamLong(p.Value); } catch { }
        return null;
    }

    private static double? Double(AtolFptr10Service svc, string name)
    {
        int? p = Pid(svc, name);
        if (p is null) return null;
        try { return (double)svc.Fptr.getParamDouble(p.Value); } catch { }
        return null;
    }

    private static string? Str(AtolFptr10Service svc, string name)
    {
        int? p = Pid(svc, name);
        if (p is null) return null;
        try { return (string)svc.Fptr.getParamString(p.Value); } catch { }
        return null;
    }

    private static DateTime? Date(AtolFptr10Service svc, string name)
    {
        int? p = Pid(svc, name);
        if (p is null) return null;
        try
        {
            DateTime dt = (DateTime)svc.Fptr.getParamDateTime(p.Value);
            // Rejects years up to 2000, which drops empty or default dates the driver may return.
            if (dt.Year > 2000) return dt;
        }
        catch { }
        try
        {
            string? sdt = (string)svc.Fptr.getParamString(p.Value);
            if (!string.IsNullOrWhiteSpace(sdt))
            {
                // String fallback, parsed in the current culture and taken as local time, with the
                // same year check.
                if (DateTime.TryParse(sdt, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime dt2) && dt2.Year > 2000)
                    return dt2;
            }
        }
        catch { }
        return null;
    }
}
