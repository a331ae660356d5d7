using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace EvvoDex.Services;

/// <summary>
/// Сервисные функции ККТ (X-отчёт, регистрация кассира, ФН, отладка и т.п.).
/// Требует подключённого AtolFptr10Service и рабочего принтера.
/// </summary>
public static partial class KktChecks
{
    private static string? TryReadFnTagAsString(AtolFptr10Service svc, Action<string> log, int tag)
    {
        try
        {
            dynamic fptr = svc.Fptr;
            int paramDataType = svc.GetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");

            // Для fnQueryData задаём тип данных ФН и номер тега, значение читаем из PARAM_TAG_VALUE
            // (в старых версиях библиотеки константы могут называться по-другому).
            int tagNumberParam = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_NUMBER") ?? 65623;
            int tagValueParam = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_VALUE") ?? 1204;
            int? dtTagValue = svc.TryGetConstInt("LIBFPTR_DT_TAG_VALUE")
                             ?? svc.TryGetConstInt("LIBFPTR_FNDT_TAG_VALUE")
                             ?? svc.TryGetConstInt("LIBFPTR_FNDT_FN_INFO");

            // No data-type constant was found, so no query is sent and the caller gets null
            // (LIBFPTR_FNDT_TAG_VALUE itself is 0).
            if (dtTagValue == null)
                return null;

            fptr.setParam(paramDataType, dtTagValue.Value);
            fptr.setParam(tagNumberParam, tag);

            int errCode;
            // If fnQueryData throws, for example because the library has no such method, queryData
            // is called with the same parameters instead.
            try
            {
                errCode = fptr.fnQueryData();
            }
            catch
            {
                errCode = fptr.queryData();
            }

            if (errCode != 0)
            {
                log($"FN tag {tag}: query error={errCode} | {fptr.errorDescription()}");
                return null;
            }

            // 1) Пробуем String
            try
            {
                string s = (string)fptr.getParamString(tagValueParam);
                if (!string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
            catch { }

            // 2) Пробуем Int
            try
            {
                var v = fptr.getParamInt(tagValueParam);
                if (v > 0)
                    return v.ToString();
            }
            catch { }

            // 3) Пробуем Int64 (long)
            try
            {
                var v = fptr.getParamLong(tagValueParam);
                if (v > 0)
                    return v.ToString();
            }
            catch { }
        }
        catch
        {
        }

        // Any exception, including from the constant lookups, also ends here as null.
        return null;
    }

    private static string? ScanStringParamsForPattern(AtolFptr10Service svc, int maxId, int timeoutMs, string regex)
    {
        // regex: например, "^\d{16}$"
        var re = new Regex(regex);

        dynamic fptr = svc.Fptr;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The range 0..maxId is inclusive; the scan gives up (null) once timeoutMs has passed.
        // Parameters whose read throws are skipped.
        for (int pid = 0; pid <= maxId && sw.ElapsedMilliseconds < timeoutMs; pid++)
        {
            string? s;
            try { s = (string)fptr.getParamString(pid); }
            catch { continue; }

            if (string.IsNullOrWhiteSpace(s)) continue;

            var m = re.Match(s);
            if (m.Success) return m.Value;

            // Иногда в строках бывают пробелы/мусор — вытаскиваем подстроку только из цифр
            var digitsOnly = new string(s.Where(char.IsDigit).ToArray());
            // Fallback for separators. For example, "1234 5678 9012 3456" becomes
            // "1234567890123456", which matches ^\d{16}$.
            if (re.IsMatch(digitsOnly))
                return re.Match(digitsOnly).Value;
        }

        return null;
    }

    /// <summary>
    /// This is lazy: the device is read only while the caller enumerates.
    /// </summary>
    private static IEnumerable<(int paramId, int value)> ScanIntParams(AtolFptr10Service svc, int minPid, int maxPid, Func<int, bool> predicate)
    {
        dynamic fptr = svc.Fptr;
        for (int pid = minPid; pid <= maxPid; pid++)
        {
            int v;
            try { v = (int)fptr.getParamInt(pid); }
            catch { continue; }

            if (predicate(v))
                yield return (pid, v);
        }
    }

    private static bool LooksLikeInn(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Accepts 10 or 12 digits only. An 11-digit value fails, and spaces are not stripped here.
        return System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{10}(\d{2})?$");
    }

    private static bool LooksLikeFnNumber(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        var digits = new string(s.Where(char.IsDigit).ToArray());
        return System.Text.RegularExpressions.Regex.IsMatch(digits, @"^\d{16}$");
    }

    private static bool LooksLikeRegistrationNumber(string? s)
    {
        // На практике рег. номер чаще всего 16 цифр (как у фискального номера).
        if (string.IsNullOrWhiteSpace(s)) return false;
        var digits = new string(s.Where(char.IsDigit).ToArray());
        return System.Text.RegularExpressions.Regex.IsMatch(digits, @"^\d{16}$");
    }

    private static string? NormalizeInn(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var digits = new string(s.Where(char.IsDigit).ToArray());
        // Returns an empty string when s has no digits. The length is not checked.
        return digits;
    }

    public static bool PrintXReport(AtolFptr10Service svc, Action<string> log)
        => svc.WithDeviceLock(() =>
        {
            // Polling is suspended only once the device lock is held, and it resumes before the
            // lock is released.
            using var _ = svc.SuspendPolling();
            return PrintXReportCore(svc, log);
        });
}
