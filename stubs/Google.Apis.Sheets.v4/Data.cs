// Stand-in for the Google.Apis.Sheets.v4.Data types (the package is not served here): only the
// members GoogleSheetsKktLogService sets or reads.
namespace Google.Apis.Sheets.v4.Data;

public class Spreadsheet
{
    public string? SpreadsheetId { get; set; }
    public IList<Sheet>? Sheets { get; set; }
}

public class Sheet
{
    public SheetProperties? Properties { get; set; }
}

public class SheetProperties
{
    public string? Title { get; set; }
}

public class AddSheetRequest
{
    public SheetProperties? Properties { get; set; }
}

public class Request
{
    public AddSheetRequest? AddSheet { get; set; }
}

public class BatchUpdateSpreadsheetRequest
{
    public IList<Request>? Requests { get; set; }
}

public class BatchUpdateSpreadsheetResponse
{
    public string? SpreadsheetId { get; set; }
}

/// <summary>A1 range and its rows; on reads trailing empty cells and rows are left out.</summary>
public class ValueRange
{
    public string? Range { get; set; }
    public IList<IList<object>>? Values { get; set; }
}

public class BatchUpdateValuesRequest
{
    public string? ValueInputOption { get; set; }
    public IList<ValueRange>? Data { get; set; }
}

public class BatchUpdateValuesResponse
{
    public string? SpreadsheetId { get; set; }
    public int? TotalUpdatedCells { get; set; }
}

public class UpdateValuesResponse
{
    public string? SpreadsheetId { get; set; }
    public string? UpdatedRange { get; set; }
    public int? UpdatedCells { get; set; }
}
