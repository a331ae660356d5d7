/*
 * Keeps an append-only text archive of correction sends, one file per month, and reads it back as
 * entries or as monthly totals. Each Append takes the next number from a counter file, then adds
 * one pipe-separated line: number, time, document ID, amount, result token, message. LoadMonth and
 * GetAllMonthlyStats split those same six fields and skip lines with a zero or unreadable amount.
 * All three take the same lock, so within one instance a read never overlaps a write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EvvoDex.Models;

namespace EvvoDex.Services;

public sealed class CorrectionSendArchiveService
{
    private readonly string _archiveDir;
    private readonly string _sequencePath;
    /// <summary>
    /// _sync guards the counter and the month files within this instance.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Highest number handed out by this instance; see NextSequenceUnsafe.
    /// </summary>
    private long _lastSequence;

    /// <summary>
    /// Creates logs/archive under the application data folder and seeds the counter with 0, so the
    /// first number handed out is 1.
    /// </summary>
    public CorrectionSendArchiveService(string appFolderName = AppIdentity.DataFolder)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _archiveDir = Path.Combine(appData, appFolderName, "logs", "archive");
        Directory.CreateDirectory(_archiveDir);
        _sequencePath = Path.Combine(_archiveDir, "correction-send-sequence.txt");
        if (!File.Exists(_sequencePath))
            File.WriteAllText(_sequencePath, "0", Encoding.UTF8);
    }

    /// <summary>
    /// One file per month, named by four-digit year and two-digit month; the day and time of the
    /// argument are ignored.
    /// </summary>
    public string GetMonthFilePath(DateTime month) =>
        Path.Combine(_archiveDir, $"correction-send-{month:yyyy-MM}.txt");

    public CorrectionSendLogEntry? Append(
        DateTime time,
        string docId,
        decimal amount,
        CorrectionSendResult result,
        string message)
    {
        // Zero amounts are not archived and use up no number; the caller gets null. Negative
        // amounts are written.
        if (amount == 0m)
            return null;

        lock (_sync)
        {
            long seq = NextSequenceUnsafe();
            string path = GetMonthFilePath(time);
            // ID and message are cleaned for the line only; the returned entry keeps the raw
            // values, with null turned into empty.
            string id = Sanitize(docId);
            string resToken = result.ToToken();
            string msg = Sanitize(message);

            // Six fields; Sanitize has replaced any pipe, so readers can split on it. Example:
            // number 12 and amount 1500 give a line starting 12, then the time, the ID, 1500.00,
            // the token and the message.
            var line = string.Join("|",
                seq.ToString(CultureInfo.InvariantCulture),
                time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                id,
                amount.ToString("0.00", CultureInfo.InvariantCulture),
                resToken,
                msg);

            File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);

            return new CorrectionSendLogEntry
            {
                SequenceId = seq,
                Time = time,
                Id = docId ?? string.Empty,
                Amount = amount,
                ResultCode = result,
                Result = result.ToDisplay(message),
                Message = message ?? string.Empty
            };
        }
    }

    [Obsolete("Используйте Append(... CorrectionSendResult ...)")]
    public CorrectionSendLogEntry? Append(
        DateTime time,
        string docId,
        decimal amount,
        string result,
        string message)
    {
        // The text is turned into a result code first, and the token of that code is what gets
        // archived.
        var code = CorrectionSendResultExtensions.Parse(result);
        return Append(time, docId, amount, code, message);
    }

    public IReadOnlyList<CorrectionSendLogEntry> LoadMonth(DateTime month)
    {
        lock (_sync)
        {
            string path = GetMonthFilePath(month);
            // A month with no file gives an empty list, not an error.
            if (!File.Exists(path))
                return Array.Empty<CorrectionSendLogEntry>();

            var list = new List<CorrectionSendLogEntry>();
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                var parts = raw.Split('|');
                // Lines with fewer than six fields are skipped; the message is the sixth field as
                // written.
                if (parts.Length < 6)
                    continue;

                // Unreadable parts get defaults: sequence 0, current time, amount 0; an amount of
                // 0 then drops the line, matching Append, which never writes zero.
                bool seqOk = long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long seq);
                DateTime time = DateTime.TryParseExact(
                    parts[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dt) ? dt : DateTime.Now;
                decimal sum = decimal.TryParse(parts[3], NumberStyles.Any,
                    CultureInfo.InvariantCulture, out decimal parsedSum) ? parsedSum : 0m;

                if (sum == 0m) continue;

                var resCode = CorrectionSendResultExtensions.Parse(parts[4]);
                string msg = parts[5] ?? string.Empty;

                list.Add(new CorrectionSendLogEntry
                {
                    SequenceId = seqOk ? seq : 0L,
                    Time = time,
                    Id = parts[2],
                    Amount = sum,
                    ResultCode = resCode,
                    Result = resCode.ToDisplay(msg),
                    Message = msg
                });
            }

            // Newest first by sequence, then by time; lines whose sequence failed to parse have 0
            // and sort last.
            return list
                .OrderByDescending(x => x.SequenceId)
                .ThenByDescending(x => x.Time)
                .ToList();
        }
    }

    /// <summary>
    /// Caller must hold _sync. A missing or unparsable counter restarts at 0, so the next number is
    /// 1. If the write fails, the number is still returned. The last number handed out is kept, so
    /// a counter that cannot be read or written for a while never makes this instance repeat one.
    /// </summary>
    private long NextSequenceUnsafe()
    {
        long max = 0;
        try
        {
            string raw = File.Exists(_sequencePath) ? File.ReadAllText(_sequencePath, Encoding.UTF8) : "0";
            long.TryParse((raw ?? "0").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max);
        }
        catch { max = 0; }

        // Takes the larger of file and memory: file 5 and last handed out 7 give 8, which is then
        // written back.
        max = Math.Max(max, _lastSequence) + 1;
        _lastSequence = max;
        try { File.WriteAllText(_sequencePath, max.ToString(CultureInfo.InvariantCulture), Encoding.UTF8); } catch { }
        return max;
    }

    private static string Sanitize(string s)
    {
        // Null or blank becomes empty; pipes become slashes and line breaks spaces, so one entry
        // stays one line of six fields.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        return s.Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/').Trim();
    }

    /// <summary>
    /// Totals for one month file; only lines with a non-zero amount count.
    /// </summary>
    public sealed class MonthlyStats
    {
        public string MonthKey { get; set; } = "";
        public int TotalCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailCount { get; set; }
        public int FailByPaper { get; set; }
        public int FailByShift { get; set; }
        public int FailByOfd { get; set; }
        public int FailByDriver { get; set; }
        public int FailOther { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal SuccessAmount { get; set; }
        public decimal FailAmount { get; set; }

        public bool IsEmpty => TotalCount == 0 && TotalAmount == 0m;

        public string FailBreakdown =>
            $"бумага: {FailByPaper}; смена: {FailByShift}; ОФД: {FailByOfd}; драйвер: {FailByDriver}; др: {FailOther}";
    }
    
    public IReadOnlyList<MonthlyStats> GetAllMonthlyStats()
    {
        lock (_sync)
        {
            var result = new List<MonthlyStats>();
            if (!Directory.Exists(_archiveDir))
                return result;
            // Both name patterns are listed, then the regex keeps only names with a four-digit
            // year, a dash and a two-digit month; other files, like the counter file, are skipped.
            var files = Directory.GetFiles(_archiveDir, "correction-send-????.txt")
                .Concat(Directory.GetFiles(_archiveDir, "correction-send-????-??.txt"))
                .ToList();

            // Sorted by path, so months come out oldest first.
            foreach (var filePath in files.OrderBy(f => f)) 
            {
                var fileName = Path.GetFileNameWithoutExtension(filePath);
                var m = Regex.Match(fileName, @"correction-send-(\d{4}-\d{2})");
                if (!m.Success) continue; 

                var monthKey = m.Groups[1].Value;
                int total = 0, ok = 0, fPaper = 0, fShift = 0, fOfd = 0, fDrv = 0, fOther = 0;
                decimal sumTotal = 0m, sumOk = 0m;

                foreach (var raw in File.ReadAllLines(filePath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var parts = raw.Split('|');
                    if (parts.Length < 6) continue;

                    decimal sum = decimal.TryParse(parts[3], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out decimal pSum) ? pSum : 0m;
                    if (sum == 0m) continue;

                    total++;
                    sumTotal += sum;

                    // Unknown and any other code not listed here fall into FailOther, so each
                    // failure lands in exactly one counter.
                    switch (CorrectionSendResultExtensions.Parse(parts[4]))
                    {
                        case CorrectionSendResult.Success:
                            ok++;
                            sumOk += sum;
                            break;
                        case CorrectionSendResult.PaperOut:
                            fPaper++;
                            break;
                        case CorrectionSendResult.ShiftClosed:
                            fShift++;
                            break;
                        case CorrectionSendResult.OfdReject:
                            fOfd++;
                            break;
                        case CorrectionSendResult.DriverError:
                            fDrv++;
                            break;
                        default:
                            fOther++;
                            break;
                    }
                }

                // FailCount equals the sum of the five failure counters. Example: lines of 100
                // Success, 50 PaperOut and 0 Success give total 2, ok 1, fail 1 with FailByPaper
                // 1, and amounts 150, 100 and 50.
                int fail = total - ok;
                result.Add(new MonthlyStats
                {
                    MonthKey = monthKey,
                    TotalCount = total,
                    SuccessCount = ok,
                    FailCount = fail,
                    FailByPaper = fPaper,
                    FailByShift = fShift,
                    FailByOfd = fOfd,
                    FailByDriver = fDrv,
                    FailOther = fOther,
                    TotalAmount = sumTotal,
                    SuccessAmount = sumOk,
                    FailAmount = sumTotal - sumOk
                });
            }

            return result;
        }
    }
}
