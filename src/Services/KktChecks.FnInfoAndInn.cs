/*
 * Reads the fiscal storage status and the taxpayer INN from the cash register through a late-bound
 * driver object exposed by the service. Every driver parameter and data-type id is resolved by
 * constant name at run time, so a missing constant ends the read with a log line instead of a
 * compile-time failure. Both FN info and the registration scan follow one pattern: set the query
 * parameters, run the query, check for a zero result, then read the output parameters. The INN
 * path checks the JSON runtime store first and writes back any value found on the device.
 */
using System;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>
/// Проверка фискального уровня КПК (ФН/режим) и реквизитов ИНН через COM-службу драйвера v10.
/// </summary>
public static partial class KktChecks
{
    public static FnInfoData? TryReadFnInfo(AtolFptr10Service svc, Action<string> log)
    {
        // Calls through this dynamic object are bound at run time, so unknown members or driver
        // faults surface as exceptions handled by the catch below.
        dynamic fptr = svc.Fptr;
        try
        {
            int? pFn = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
            int? dtFnInfo = svc.TryGetConstInt("LIBFPTR_FNDT_FN_INFO");
            if (!pFn.HasValue || !dtFnInfo.HasValue)
            {
                log("FN(info): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_FN_INFO не найдены.");
                return null;
            }

            // The data type must be set before fnQueryData, and any nonzero return counts as
            // failure, with the driver's error code and description logged.
            fptr.setParam(pFn.Value, dtFnInfo.Value);
            if ((int)fptr.fnQueryData() != 0)
            {
                log($"FN(info) fnQueryData: {fptr.errorCode} {fptr.errorDescription}");
                return null;
            }

            var d = new FnInfoData
            {
                RawFlags = TryGetParamInt(svc, "LIBFPTR_PARAM_FN_FLAGS"),
                NeedReplacement = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_NEED_REPLACEMENT"),
                ResourceExhausted = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED"),
                MemoryOverflow = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_MEMORY_OVERFLOW"),
                OfdTimeout = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_OFD_TIMEOUT"),
                CriticalError = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_CRITICAL_ERROR"),
            };

            // The numeric state maps to a named stage only when it equals one of the resolved
            // constants; a missing constant gives null, which never matches, so State keeps its
            // default.
            var state = TryGetParamInt(svc, "LIBFPTR_PARAM_FN_STATE");
            if (state.HasValue)
            {
                if (state == svc.TryGetConstInt("LIBFPTR_FNS_INITIAL"))
                    d.State = FnLifeState.Initial;
                else if (state == svc.TryGetConstInt("LIBFPTR_FNS_CONFIGURED"))
                    d.State = FnLifeState.Configured;
                else if (state == svc.TryGetConstInt("LIBFPTR_FNS_FISCAL_MODE"))
                    d.State = FnLifeState.FiscalMode;
                else if (state == svc.TryGetConstInt("LIBFPTR_FNS_POSTFISCAL_MODE"))
                    d.State = FnLifeState.PostFiscalMode;
                else if (state == svc.TryGetConstInt("LIBFPTR_FNS_ACCESS_ARCHIVE"))
                    d.State = FnLifeState.AccessArchive;
            }

            // If flags could not be read, GetValueOrDefault prints them as 0x00.
            log($"FN(info): state={d.State} flags=0x{d.RawFlags.GetValueOrDefault():X2} " +
                $"replace={d.NeedReplacement} exhausted={d.ResourceExhausted} " +
                $"memFull={d.MemoryOverflow} ofdTimeout={d.OfdTimeout} critical={d.CriticalError}");
            return d;
        }
        catch (Exception ex)
        {
            log("TryReadFnInfo EX: " + ex.Message);
            return null;
        }
    }

    public static string? TryReadInn(AtolFptr10Service svc, Action<string> log)
    {
        // A stored INN that passes LooksLikeInn is returned without querying the device at all.
        string? fromJson = InnRuntimeStore.GetCurrentInn();
        if (LooksLikeInn(fromJson))
        {
            log("VATIN: использую ИНН из JSON: " + fromJson);
            return fromJson;
        }

        // This check only logs; it does not change which path is taken next.
        if (svc.TryGetConstObj("LIBFPTR_DT_TAG_VALUE") == null)
            log("VATIN: DT_TAG_VALUE отсутствует в COM (пропускаю тег 1018).");

        string? inn = TryReadInnFromRegistration(svc, log);
        if (LooksLikeInn(inn))
        {
            // Saving the device value lets later calls return early from the stored copy.
            InnRuntimeStore.SetAndSave(inn!, log);
            return inn;
        }

        log("VATIN: ИНН не найден.");
        return null;
    }

    private static string? TryReadInnFromRegistration(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        try
        {
            int dtReg = svc.GetConstInt("LIBFPTR_DT_REGISTRATION");
            int pDataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int pReceiptType = svc.GetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
            int? pPaymentType = svc.TryGetConstInt("LIBFPTR_PARAM_PAYMENT_TYPE");
            int? ptEl = svc.TryGetConstInt("LIBFPTR_PT_ELECTRONICALLY");

            // Uses the sell constant, then sell-return, then the literal 1 when neither name
            // resolves.
            int receiptType = svc.TryGetConstInt("LIBFPTR_RT_SELL") ?? svc.TryGetConstInt("LIBFPTR_RT_SELL_RETURN") ?? 1;

            fptr.setParam(pDataType, dtReg);
            fptr.setParam(pReceiptType, receiptType);
            // The payment type is set only if its parameter constant exists, and it defaults to 1
            // when the electronic constant is missing.
            if (pPaymentType.HasValue)
                fptr.setParam(pPaymentType.Value, ptEl ?? 1);

            if ((int)fptr.queryData() != 0)
            {
                log($"VATIN(reg) queryData: {fptr.errorCode} {fptr.errorDescription}");
                return null;
            }

            // Scans 4101 parameter ids, 900 through 5000 inclusive; ids that throw are skipped,
            // and the first normalized value accepted by LooksLikeInn wins.
            for (int id = 900; id <= 5000; id++)
            {
                string val;
                try { val = (string)fptr.getParamString(id); } catch { continue; }
                string inn = NormalizeInn(val);
                if (LooksLikeInn(inn))
                {
                    log($"VATIN: найден в DT_REGISTRATION paramId={id}: {inn}");
                    return inn;
                }
            }

            log("VATIN: в DT_REGISTRATION ИНН не найден (scan 900..5000).");
            return null;
        }
        catch (Exception ex)
        {
            log("VATIN: DT_REGISTRATION ошибка: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Any failure, including an unresolved constant name, gives null.
    /// </summary>
    private static string? TryGetParamString(AtolFptr10Service svc, string paramConstName)
    {
        try
        {
            int p = svc.GetConstInt(paramConstName);
            return (string)svc.Fptr.getParamString(p);
        }
        catch { return null; }
    }

    /// <summary>
    /// Tries the int getter first; if it or the constant lookup throws, it retries with
    /// getParamLong, and returns null only when both attempts fail.
    /// </summary>
    private static int? TryGetParamInt(AtolFptr10Service svc, string paramConstName)
    {
        try
        {
            int p = svc.GetConstInt(paramConstName);
            return (int)svc.Fptr.getParamInt(p);
        }
        catch
        {
            try
            {
                int p2 = svc.GetConstInt(paramConstName);
                return (int)svc.Fptr.getParamLong(p2);
            }
            catch { return null; }
        }
    }
}
