/*
 * Queries an Atol fiscal register through the dynamic fptr object of AtolFptr10Service, resolving
 * driver constants by name on each call. Every query first sets the data type parameter, then
 * calls queryData, and reads result parameters only after it returns 0. Failures are written to
 * the log delegate and turned into "-", null or ShiftState.Unknown. CheckShift has no try block,
 * so any exception it hits reaches its caller. Shift state logging is deduplicated through a
 * static field that persists across calls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using Microsoft.Win32;

namespace EvvoDex.Services;

/// <summary>
/// Читает серийный номер и состояние смены ККТ через AtolFptr10Service.
/// </summary>
// ReSharper disable once InconsistentNaming
public static partial class KktChecks
{

    /// <summary>
    /// Last shift state written to the log. It starts as null, so the first CheckShift call always
    /// logs.
    /// </summary>
    private static ShiftState? _lastLoggedShiftState;
    private static bool _lastLoggedShiftClosedNoTime;
    private const int ClicheFirstLineSettingId = 184;
    private const int ClicheLinesCount = 20;
    private const string ToiletCodeLabel = "Код от туалета";

    private static bool _loggedRevenueUnsupported;
    private static bool _loggedReceiptCountUnsupported;
    private static bool _loggedCashUnsupported;
    private static bool _revenueConstMissing;
    private static bool _receiptCountConstMissing;
    private static bool _cashConstMissing;


    /// <summary>
    /// Читает модель, серийник и флаг blocked. blocked=null если DT_STATUS не удался, иначе значение из Atol.
    /// </summary>
    public static (string kktModel, string kktSerial, bool? blocked) ReadModelSerial(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        // Stays false when queryData returns nonzero or throws. That keeps blocked null instead of
        // reading a stale or unset parameter.
        bool dtStatusOk = false;

        try
        {
            fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"),
                          svc.GetConstInt("LIBFPTR_DT_STATUS"));

            int rc = fptr.queryData();
            if (rc != 0)
            {
                log($"DT_STATUS queryData: {fptr.errorCode()} {fptr.errorDescription()}");
            }
            else
            {
                dtStatusOk = true;
            }
        }
        catch (Exception ex)
        {
            log("DT_STATUS failed: " + ex.Message);
        }

        // Model and serial are read even when DT_STATUS failed. A null from the helper becomes
        // "-".
        var kktModel = TryGetParamString(svc, "LIBFPTR_PARAM_MODEL_NAME") ?? "-";
        var kktSerial = TryGetParamString(svc, "LIBFPTR_PARAM_SERIAL_NUMBER") ?? "-";
        // Null means the status is unknown. False means the device reported that it is not
        // blocked.
        var blocked = dtStatusOk
            ? TryGetParamBool(svc, "LIBFPTR_PARAM_BLOCKED")
            : null;

        if (blocked == true)
        {
            log("❌ DT_STATUS: ККТ заблокирована из-за ошибок (LIBFPTR_PARAM_BLOCKED = true).");
        }

        return (kktModel, kktSerial, blocked);
    }


    public static ShiftState CheckShift(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;

        fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"),
                      svc.GetConstInt("LIBFPTR_DT_SHIFT_STATE"));

        int rc = fptr.queryData();
        if (rc != 0)
        {
            log($"SHIFT queryData: {fptr.errorCode()} {fptr.errorDescription()}");
            return ShiftState.Unknown;
        }

        int shiftState = fptr.getParamInt(svc.GetConstInt("LIBFPTR_PARAM_SHIFT_STATE"));

        var closed = svc.GetConstInt("LIBFPTR_SS_CLOSED");
        var opened = svc.GetConstInt("LIBFPTR_SS_OPENED");
        // Optional lookup: if the driver defines no EXPIRED constant, an expired code falls
        // through and maps to Unknown.
        var expired = svc.TryGetConstInt("LIBFPTR_SS_EXPIRED");

        var result = ShiftState.Unknown;

        if (shiftState == closed) result = ShiftState.Closed;
        else if (shiftState == opened) result = ShiftState.Opened;
        else if (expired.HasValue && shiftState == expired.Value) result = ShiftState.Expired;

        // Logs only when the state changes. For example, the sequence Opened, Opened, Closed
        // produces two log lines.
        if (_lastLoggedShiftState != result)
        {
            log($"=== SHIFT CHECK === state={result}");
            _lastLoggedShiftState = result;
        }

        return result;
    }

    // Reads current shift number via queryData. Returns null if the query fails
    // or the value is not positive. Does not modify the original shift state variable.
    public static int? TryReadShiftNumber(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        try
        {
            int dataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int dtShiftState = svc.GetConstInt("LIBFPTR_DT_SHIFT_STATE");
            // The literal is used only when the constant name cannot be resolved.
            int shiftNumberConst = svc.TryGetConstInt("LIBFPTR_PARAM_SHIFT_NUMBER")
                                ?? 1038; // fallback

            // Runs the same DT_SHIFT_STATE query as CheckShift, but leaves _lastLoggedShiftState
            // untouched.
            fptr.setParam(dataType, dtShiftState);
            int rc = fptr.queryData();
            if (rc != 0)
            {
                log($"SHIFT_NUMBER queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                return null;
            }

            int raw = fptr.getParamInt(shiftNumberConst);
            // Zero or negative values become null. For example, a raw value of 0 returns null, not
            // 0.
            return raw > 0 ? raw : null;
        }
        catch (Exception ex)
        {
            log("TryReadShiftNumber EX: " + ex.Message);
            return null;
        }
    }
}
