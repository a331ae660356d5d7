/*
 * Reads and writes a code kept in the receipt header (cliché) lines of an ATOL device, using
 * device settings through the dynamic driver object. Each public entry point takes the device
 * lock, suspends polling inside it, and then runs its work. Exceptions are logged and turned into
 * Failed or null. Reading fetches every cliché line, finds the first one that contains
 * ToiletCodeLabel once the formatting marks are stripped, and returns the text after the label.
 * The write helpers put "»" before each non-space character and add a terminator. Separator lines
 * are "⇌" followed by dashes.
 */
using System;
using System.Text;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    public static (ToiletCodeWriteResult Result, string Details) TryWriteToiletCodeToCliche(
        AtolFptr10Service svc, string code, string terminator, Action<string> log)
    {
        try
        {
            // Polling is suspended inside the lock, and the using releases it before the lock is
            // released. The core call therefore runs with both held.
            return svc.WithDeviceLock(() =>
            {
                using var _ = svc.SuspendPolling();
                return TryWriteToiletCodeToClicheCore(svc, code, terminator, log);
            });
        }
        catch (Exception ex)
        {
            // Any exception, including one raised while taking the lock, becomes Failed, with its
            // message as the details.
            log($"TryWriteToiletCodeToCliche EX: {ex.Message}");
            return (ToiletCodeWriteResult.Failed, ex.Message);
        }
    }

    public static (ToiletCodeWriteResult Result, string Details) TryRemoveToiletCodeFromCliche(
        AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            return svc.WithDeviceLock(() =>
            {
                using var _ = svc.SuspendPolling();
                return TryRemoveToiletCodeFromClicheCore(svc, log);
            });
        }
        catch (Exception ex)
        {
            log($"TryRemoveToiletCodeFromCliche EX: {ex.Message}");
            return (ToiletCodeWriteResult.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Читает код от туалета из клише (строки 184..203) без формирования чека.
    /// Возвращает код (пустую строку, если метка не найдена или код пуст) или null при
    /// невозможности прочитать клише с устройства.
    /// </summary>
    public static string? TryReadToiletCodeFromCliche(AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            return svc.WithDeviceLock(() =>
            {
                using var _ = svc.SuspendPolling();

                // This is null only when no line at all could be read. A single unreadable line
                // stays null in the array, and the search skips it.
                var lines = ReadCliche(svc, log, out var limit);
                if (lines is null) return null;

                var idx = FindToiletCodeLine(lines);
                if (idx < 0)
                {
                    return "";
                }

                // The label is searched again in the same stripped text that FindToiletCodeLine
                // matched, so i is not negative here. For example, "<label> 1234" gives the code
                // "1234".
                var raw       = lines[idx] ?? "";
                var cleanLine = StripClicheFormatting(raw);
                var i         = cleanLine.IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase);
                var code      = cleanLine[(i + ToiletCodeLabel.Length)..].Trim();
                // The terminator is checked on the raw line, because stripping drops a trailing
                // "#". An empty code returns "" even when "#" is present.
                var hasTerm   = raw.TrimEnd().EndsWith("#", StringComparison.Ordinal);

                log($"Клише: в ККМ записан код от туалета '{code}' (строка {idx + 1}).");

                if (code.Length == 0) return "";
                return hasTerm ? code + "#" : code;
            });
        }
        catch (Exception ex)
        {
            log($"TryReadToiletCodeFromCliche EX: {ex.Message}");
            return null;
        }
    }

    private static string FormatClicheDoubleWidthLine(string text, string terminator)
    {
        // The capacity covers the worst case, where every character becomes two. For example, text
        // "12 3" with terminator "#" gives "»1»2 »3#".
        var sb = new StringBuilder(text.Length * 2 + terminator.Length);
        foreach (var ch in text)
        {
            sb.Append(ch == ' ' ? " " : ("»" + ch));
        }

        sb.Append(terminator);
        return sb.ToString();
    }

    /// <summary>Убирает префиксы «» и разделители «⇌…» из строки клише.</summary>
    private static string StripClicheFormatting(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        // This removes every "»" and "⇌" anywhere in the line, then one trailing "#", then
        // surrounding whitespace. For example, "»1»2#" becomes "12".
        var s = raw.Replace("»", "").Replace("⇌", "");
        if (s.EndsWith("#", StringComparison.Ordinal)) s = s[..^1];
        return s.Trim();
    }

    private static string? TryReadClicheLine(AtolFptr10Service svc, int settingId, Action<string> log)
    {
        try
        {
            // The parameter ids are driver constants looked up by name. If either one is missing,
            // the line is treated as unreadable (null).
            dynamic fptr = svc.Fptr;
            var idParam    = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
            var valueParam = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
            if (idParam is null || valueParam is null) return null;

            fptr.setParam(idParam.Value, settingId);

            // A missing or nonzero return code gives null. A successful read whose string fetch
            // throws gives "", so the line still counts as readable and raises limit.
            int? rc = InvokeFptrMethod(fptr, "readDeviceSetting", log);
            if (rc is null || rc.Value != 0) return null;

            try { return (string)fptr.getParamString(valueParam.Value) ?? ""; }
            catch { return ""; }
        }
        catch { return null; }
    }

    private static bool TryWriteClicheLine(AtolFptr10Service svc, int settingId, string value, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        var idParam    = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
        var valueParam = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
        if (idParam is null || valueParam is null)
        {
            log("Клише: LIBFPTR_PARAM_SETTING_ID/VALUE не найдены в COM.");
            return false;
        }

        fptr.setParam(idParam.Value, settingId);
        fptr.setParam(valueParam.Value, value);

        int? rc = InvokeFptrMethod(fptr, "writeDeviceSetting", log);
        // On failure, the driver's error code and description are logged. Unlike the read helper,
        // this method has no catch, so exceptions reach the caller's catch.
        if (rc is not null && rc.Value == 0) return true;

        log($"writeDeviceSetting #{settingId}: rc={rc} {fptr.errorCode()} {fptr.errorDescription()}");
        return false;
    }

    /// <summary>
    /// Записывает строку-разделитель в клише, пробуя убывающую ширину.
    /// </summary>
    private static bool TryWriteClicheSeparator(
        AtolFptr10Service svc, int settingId, Action<string> log)
    {
        // The widths are tried in order, and the loop stops at the first write the device accepts.
        // It returns false if all three are rejected.
        int[] widths = { 51, 42, 31 };
        foreach (int width in widths)
        {
            if (TryWriteClicheLine(svc, settingId, "⇌" + new string('-', width), log))
                return true;
        }
        return false;
    }

    /// <summary>Читает все строки клише (184..203).</summary>
    private static string?[]? ReadCliche(AtolFptr10Service svc, Action<string> log, out int limit)
    {
        var lines = new string?[ClicheLinesCount];
        limit = 0;

        for (int i = 0; i < ClicheLinesCount; i++)
        {
            lines[i] = TryReadClicheLine(svc, ClicheFirstLineSettingId + i, log);
            // limit ends as one past the last readable index. For example, if only indexes 0 and 3
            // read, limit is 4.
            if (lines[i] is not null) limit = i + 1;
        }

        if (limit == 0)
        {
            log("Клише: не удалось прочитать ни одной строки — модель не поддерживает настройки 184..203?");
            return null;
        }

        return lines;
    }

    private static int FindToiletCodeLine(string?[] lines)
    {
        // Returns the first matching index. Null entries are stripped to "" before the label
        // search.
        for (var i = 0; i < lines.Length; i++)
        {
            if (StripClicheFormatting(lines[i])
                .IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase) >= 0)
                return i;
        }

        return -1;
    }

    private static bool IsClicheSeparator(string raw)
    {
        // The line must start with "⇌", ignoring leading whitespace, and after stripping must be
        // one or more dashes only. So "⇌---" is true, and "⇌" alone is false.
        if (string.IsNullOrEmpty(raw) || !raw.TrimStart().StartsWith("⇌", StringComparison.Ordinal)) return false;
        var s = StripClicheFormatting(raw);
        return s.Length > 0 && s.Trim('-').Length == 0;
    }
}
