// Stand-in for Google.Apis.Sheets.v4's SheetsService and its resources (the package is not served
// here): built on the served Google.Apis BaseClientService, answering from SheetStore instead of the
// network. Only the calls GoogleSheetsKktLogService makes: Spreadsheets.Get/BatchUpdate (AddSheet)
// and Spreadsheets.Values.Get/Update/BatchUpdate, each with Execute/ExecuteAsync.
using Google.Apis.Services;
using Google.Apis.Sheets.v4.Data;

namespace Google.Apis.Sheets.v4;

public class SheetsService : BaseClientService
{
    public SheetsService(Initializer initializer) : base(initializer)
    {
        // The resources get no reference to this service, so no request goes over HTTP, whereas
        // the real service sends each one to the Sheets API.
        Spreadsheets = new SpreadsheetsResource();
    }

    public static class Scope
    {
        public const string Spreadsheets = "https://www.googleapis.com/auth/spreadsheets";
    }

    public SpreadsheetsResource Spreadsheets { get; }

    public override string Name => "sheets";
    public override string BaseUri => "https://sheets.googleapis.com/";
    public override string BasePath => "";
    public override IList<string> Features => Array.Empty<string>();
}

/// <summary>A request that runs against the local store when executed.</summary>
public abstract class SheetsRequest<T>
{
    private protected abstract T Run();

    public T Execute() => Run();

    /// <summary>
    /// The token is ignored and the work runs synchronously before the task is returned, unlike the
    /// real request, which sends asynchronously and can be cancelled.
    /// </summary>
    public Task<T> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        try { return Task.FromResult(Run()); }
        catch (Exception ex) { return Task.FromException<T>(ex); }
    }
}

public class SpreadsheetsResource
{
    public ValuesResource Values { get; } = new ValuesResource();

    public GetRequest Get(string spreadsheetId) => new GetRequest(spreadsheetId);

    public BatchUpdateRequest BatchUpdate(BatchUpdateSpreadsheetRequest body, string spreadsheetId) =>
        new BatchUpdateRequest(body, spreadsheetId);

    public class GetRequest : SheetsRequest<Spreadsheet>
    {
        private readonly string _id;
        internal GetRequest(string id) { _id = id; }
        private protected override Spreadsheet Run() => SheetStore.GetSpreadsheet(_id);
    }

    public class BatchUpdateRequest : SheetsRequest<BatchUpdateSpreadsheetResponse>
    {
        private readonly BatchUpdateSpreadsheetRequest _body;
        private readonly string _id;
        internal BatchUpdateRequest(BatchUpdateSpreadsheetRequest body, string id) { _body = body; _id = id; }

        /// <summary>
        /// Each sheet is added as its request is read, so sheets before a failing request stay
        /// added, whereas the real batchUpdate applies nothing when any request is invalid; request
        /// kinds other than addSheet are refused here.
        /// </summary>
        private protected override BatchUpdateSpreadsheetResponse Run()
        {
            var requests = _body.Requests ?? new List<Request>();
            for (int i = 0; i < requests.Count; i++)
            {
                var title = requests[i].AddSheet?.Properties?.Title;
                if (string.IsNullOrWhiteSpace(title))
                    throw SheetStore.Error($"Invalid requests[{i}]: only addSheet with a title is supported.");
                SheetStore.AddSheet(_id, title);
            }
            return new BatchUpdateSpreadsheetResponse { SpreadsheetId = _id };
        }
    }

    public class ValuesResource
    {
        public GetRequest Get(string spreadsheetId, string range) => new GetRequest(spreadsheetId, range);

        public UpdateRequest Update(ValueRange body, string spreadsheetId, string range) =>
            new UpdateRequest(body, spreadsheetId, range);

        public BatchUpdateRequest BatchUpdate(BatchUpdateValuesRequest body, string spreadsheetId) =>
            new BatchUpdateRequest(body, spreadsheetId);

        public class GetRequest : SheetsRequest<ValueRange>
        {
            private readonly string _id, _range;
            internal GetRequest(string id, string range) { _id = id; _range = range; }
            private protected override ValueRange Run() =>
                new ValueRange { Range = _range, Values = SheetStore.Read(_id, _range) };
        }

        public class UpdateRequest : SheetsRequest<UpdateValuesResponse>
        {
            private readonly ValueRange _body;
            private readonly string _id, _range;
            internal UpdateRequest(ValueRange body, string id, string range) { _body = body; _id = id; _range = range; }

            public enum ValueInputOptionEnum { RAW }

            public ValueInputOptionEnum? ValueInputOption { get; set; }

            private protected override UpdateValuesResponse Run()
            {
                if (ValueInputOption == null)
                    throw SheetStore.Error("'valueInputOption' is required but not specified");
                var cells = SheetStore.Write(_id, _range, _body.Values);
                return new UpdateValuesResponse { SpreadsheetId = _id, UpdatedRange = _range, UpdatedCells = cells };
            }
        }

        public class BatchUpdateRequest : SheetsRequest<BatchUpdateValuesResponse>
        {
            private readonly BatchUpdateValuesRequest _body;
            private readonly string _id;
            internal BatchUpdateRequest(BatchUpdateValuesRequest body, string id) { _body = body; _id = id; }

            private protected override BatchUpdateValuesResponse Run()
            {
                if (string.IsNullOrWhiteSpace(_body.ValueInputOption))
                    throw SheetStore.Error("'valueInputOption' is required but not specified");
                int cells = 0;
                foreach (var vr in _body.Data ?? new List<ValueRange>())
                    cells += SheetStore.Write(_id, vr.Range ?? "", vr.Values);
                return new BatchUpdateValuesResponse { SpreadsheetId = _id, TotalUpdatedCells = cells };
            }
        }
    }
}
