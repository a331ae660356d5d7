// Part of the Google.Apis.Sheets.v4 stand-in: the local store of spreadsheets, their sheets and
// cells, shared by every SheetsService in the process. It starts empty (a spreadsheet ID seen for the
// first time has no sheets) and holds only what callers wrote. Ranges are A1 notation, as the real
// service reads them: 'Sheet'!A1:O1, Sheet!A2:K (open end), Sheet!L2.
using System.Globalization;
using System.Text.RegularExpressions;
using Google.Apis.Sheets.v4.Data;

namespace Google.Apis.Sheets.v4;

internal static class SheetStore
{
    private static readonly object Sync = new();
    // spreadsheet ID → sheet title → rows of cells ("" is an empty cell)
    private static readonly Dictionary<string, Dictionary<string, List<List<string>>>> Books = new();

    private static readonly Regex A1 = new(@"^([A-Z]+)(\d+)?(?::([A-Z]+)?(\d+)?)?$", RegexOptions.IgnoreCase);

    internal static GoogleApiException Error(string message) =>
        new("sheets", message) { HttpStatusCode = System.Net.HttpStatusCode.BadRequest };

    private static Dictionary<string, List<List<string>>> Book(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw Error("Requested entity was not found.");
        if (!Books.TryGetValue(id, out var book))
            Books[id] = book = new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
        return book;
    }

    public static Spreadsheet GetSpreadsheet(string id)
    {
        lock (Sync)
            return new Spreadsheet
            {
                SpreadsheetId = id,
                Sheets = Book(id).Keys.Select(t => new Sheet { Properties = new SheetProperties { Title = t } }).ToList()
            };
    }

    public static void AddSheet(string id, string title)
    {
        lock (Sync)
        {
            var book = Book(id);
            if (book.ContainsKey(title))
                throw Error($"Invalid requests[0].addSheet: A sheet with the name \"{title}\" already exists. Please enter another name.");
            book[title] = new List<List<string>>();
        }
    }

    /// <summary>The cells in the range, trailing empty cells of each row and trailing empty rows left out; null when none.</summary>
    public static IList<IList<object>>? Read(string id, string range)
    {
        lock (Sync)
        {
            var (rows, r1, c1, r2, c2) = Resolve(id, range);
            var result = new List<IList<object>>();
            for (int r = r1; r <= Math.Min(r2, rows.Count - 1); r++)
            {
                var row = rows[r];
                var cells = new List<object>();
                for (int c = c1; c <= Math.Min(c2, row.Count - 1); c++)
                    cells.Add(row[c]);
                while (cells.Count > 0 && (string)cells[^1] == "")
                    cells.RemoveAt(cells.Count - 1);
                result.Add(cells);
            }
            while (result.Count > 0 && result[^1].Count == 0)
                result.RemoveAt(result.Count - 1);
            return result.Count == 0 ? null : result;
        }
    }

    /// <summary>Writes the values from the range's top-left cell; null leaves a cell as it is, "" clears it.</summary>
    public static int Write(string id, string range, IList<IList<object>>? values)
    {
        lock (Sync)
        {
            var (rows, r1, c1, r2, c2) = Resolve(id, range);
            values ??= new List<IList<object>>();
            if (values.Count > 0 && r1 + values.Count - 1 > r2)
                throw Error($"Requested writing within range [{range}], but tried writing to row [{r1 + values.Count}]");
            int written = 0;
            for (int i = 0; i < values.Count; i++)
            {
                var src = values[i] ?? new List<object>();
                if (c1 + src.Count - 1 > c2)
                    throw Error($"Requested writing within range [{range}], but tried writing to column [{ColumnName(c1 + src.Count - 1)}]");
                while (rows.Count <= r1 + i) rows.Add(new List<string>());
                var row = rows[r1 + i];
                for (int j = 0; j < src.Count; j++)
                {
                    if (src[j] == null) continue;
                    while (row.Count <= c1 + j) row.Add("");
                    row[c1 + j] = Convert.ToString(src[j], CultureInfo.InvariantCulture) ?? "";
                    written++;
                }
            }
            return written;
        }
    }

    /// <summary>The sheet's rows and the 0-based bounds of the range (open ends are int.MaxValue).</summary>
    private static (List<List<string>> Rows, int R1, int C1, int R2, int C2) Resolve(string id, string range)
    {
        var bang = range.LastIndexOf('!');
        if (bang <= 0)
            throw Error($"Unable to parse range: {range}");
        var title = range[..bang];
        if (title.Length > 1 && title[0] == '\'' && title[^1] == '\'')
            title = title[1..^1].Replace("''", "'");
        if (!Book(id).TryGetValue(title, out var rows))
            throw Error($"Unable to parse range: {range}");

        var m = A1.Match(range[(bang + 1)..]);
        if (!m.Success)
            throw Error($"Unable to parse range: {range}");
        int c1 = ColumnIndex(m.Groups[1].Value);
        int r1 = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) - 1 : 0;
        bool single = !m.Value.Contains(':');
        int c2 = single ? c1 : m.Groups[3].Success ? ColumnIndex(m.Groups[3].Value) : int.MaxValue;
        int r2 = single ? (m.Groups[2].Success ? r1 : int.MaxValue) : m.Groups[4].Success ? int.Parse(m.Groups[4].Value) - 1 : int.MaxValue;
        if (r1 < 0 || r2 < r1 || c2 < c1)
            throw Error($"Unable to parse range: {range}");
        return (rows, r1, c1, r2, c2);
    }

    private static int ColumnIndex(string letters)
    {
        int n = 0;
        foreach (var ch in letters.ToUpperInvariant())
            n = n * 26 + (ch - 'A' + 1);
        return n - 1;
    }

    private static string ColumnName(int index)
    {
        var s = "";
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
            s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }
}
