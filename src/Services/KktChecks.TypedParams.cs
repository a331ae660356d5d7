/*
 * Reads one driver parameter, looked up by the name of its constant, and turns it into a bool or a
 * DateTime by trying several typed getters in turn. Every failure is swallowed, and null means
 * that no getter gave a usable value.
 */
using System;
using System.Globalization;

namespace EvvoDex.Services
{
    /// <summary>
    /// Типизированные чтения из ФН.
    /// Держит тонкий слой поверх AtolFptr10Service чтобы не разрастать основной класс.
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>
        /// Читает параметр драйвера как bool: getParamBool, затем getParamInt/getParamLong (≠ 0).
        /// </summary>
        private static bool? TryGetParamBool(AtolFptr10Service svc, string paramConstName)
        {
            try
            {
                // If the constant lookup throws, the outer catch returns null without calling any
                // getter.
                int pc = svc.GetConstInt(paramConstName);
                try { return (bool)svc.Fptr.getParamBool(pc); } catch { }
                // Used when the bool getter throws; any nonzero integer counts as true.
                try { return (int)svc.Fptr.getParamInt(pc) != 0; } catch { }
                try { return (long)svc.Fptr.getParamLong(pc) != 0; } catch { }
            }
            catch { }
            return null;
        }

        /// <summary>TryGetParamDateTime — читает параметр как дату: DateTime, строка или Unix-время в секундах.</summary>
        private static DateTime? TryGetParamDateTime(AtolFptr10Service svc, string paramConstName)
        {
            try
            {
                int pc = svc.GetConstInt(paramConstName);
                try
                {
                    DateTime dt = svc.Fptr.getParamDateTime(pc);
                    // A year of 2000 or earlier is treated as unset and falls through to the
                    // string attempt.
                    if (dt.Year > 2000) return dt;
                }
                catch { }
                try
                {
                    string s = (string)svc.Fptr.getParamString(pc);
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var d)) return d;
                        // Tried only when the current-culture parse fails.
                        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) return d;
                    }
                }
                catch { }
                try
                {
                    long ms = (long)svc.Fptr.getParamLong(pc);
                    // Accepts only values strictly between 1,000,000,000 and 3,000,000,000, read
                    // as Unix seconds.
                    if (ms > 0 && ms > 1000000000 && ms < 3000000000)
                        return DateTimeOffset.FromUnixTimeSeconds(ms).LocalDateTime;
                }
                catch { }
            }
            catch { }
            // Reached when every getter threw or gave a value outside the accepted range.
            return null;
        }
    }
}
