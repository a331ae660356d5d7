/*
 * Data types for a JSON export of fiscal-drive checks. ChecksRoot wraps a list of FnCheck records.
 * Each record holds payment amounts, shift and cashier data, correction fields and a list of
 * FnCheckItem lines. ExportResult pairs the produced JSON text with counters from the document
 * scan. SheetRowData holds per-row state for a spreadsheet row, such as activation and
 * subscription text. Apart from the computed Nds name, the types carry no logic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;

namespace EvvoDex.Services
{
    public static partial class FnCheckJsonExportService
    {
        /// <summary>
        /// Json starts as an empty string and the counters start at zero, so a result that is never
        /// filled still reads as an empty export. FnFirstDocumentDate stays null when no date was
        /// set.
        /// </summary>
        public sealed class ExportResult
        {
            public string Json { get; set; } = "";
            public int ChecksCount { get; set; }
            public int DocumentsScanned { get; set; }
            public int DocumentsUnreadable { get; set; }
            public int DocumentsShort { get; set; }
            public DateTime? FnFirstDocumentDate { get; set; }
        }

        // Корень файла выгрузки: { "Ofd": ..., "Checks": [...] }
        public sealed class ChecksRoot
        {
            [JsonPropertyName("Ofd")] public string? Ofd { get; set; }
            /// <summary>
            /// Checks starts as an empty list, so a new root serializes as an empty array rather
            /// than null.
            /// </summary>
            [JsonPropertyName("Checks")] public List<FnCheck> Checks { get; set; } = new();
        }

        public sealed class FnCheck
        {
            public string DocumentNumber { get; set; } = "";
            public string? DocumentType { get; set; }
            public string DateTime { get; set; } = "";
            public string Fp { get; set; } = "";
            /// <summary>Название типа операции («Приход» …), см. OperationTypeText.</summary>
            public string? OperationType { get; set; }
            /// <summary>
            /// Total and the payment-type amounts are separate decimal fields. Nothing here checks
            /// that the parts add up to Total.
            /// </summary>
            public decimal Total { get; set; }
            public decimal Cash { get; set; }
            public decimal Digit { get; set; }
            public decimal Prepaid { get; set; }
            public decimal Credit { get; set; }
            public decimal Provision { get; set; }
            public string ShiftNumber { get; set; } = "";
            public string ShiftCheckNumber { get; set; } = "";
            public string Cashier { get; set; } = "";
            public string? CashierInn { get; set; }
            public string? CorrectionType { get; set; }
            public string? CorrectionDescription { get; set; }
            public string? CorrectionBaseDate { get; set; }
            public string? CorrectionBaseNumber { get; set; }
            public string? FnNumber { get; set; }
            public string? KktRegNumber { get; set; }
            public string? Inn { get; set; }
            public string? RetailAddress { get; set; }
            /// <summary>
            /// Items starts empty, so a check without item lines still exports an empty array.
            /// </summary>
            public List<FnCheckItem> Items { get; set; } = new();
        }

        public sealed class FnCheckItem
        {
            public string Name { get; set; } = "";
            public decimal Count { get; set; }
            public decimal PriceByUnit { get; set; }
            public decimal Price { get; set; }
            public int CountType { get; set; }
            /// <summary>
            /// The numeric code is kept out of the JSON. Only the Nds name derived from it is
            /// written.
            /// </summary>
            [JsonIgnore] public int NdsCode { get; set; }
            /// <summary>Ставка НДС названием («20%», «без НДС» …), см. VatRateName.</summary>
            public string Nds => VatRateName(NdsCode);
        }
    }

    public sealed class SheetRowData
    {
        public int SheetRow { get; set; }

        public bool IsNewRow { get; set; }

        public bool ClockTampered { get; set; }

        public byte[] DerivedAesKey { get; set; }

        /// <summary>
        /// Activation and Subscription default to the fixed text "Нет" until a value is set.
        /// </summary>
        public string Activation { get; set; } = "Нет";

        public string Subscription { get; set; } = "Нет";

        public string SubscriptionEndDate { get; set; } = "";

        public string PcTime { get; set; } = "";

        /// <summary>
        /// LicenseKey and DerivedAesKey have no initializer, so they stay null until assigned.
        /// </summary>
        public string LicenseKey { get; set; }
    }
}
