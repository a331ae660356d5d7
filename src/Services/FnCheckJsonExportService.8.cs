using System.Text.Json;
using ClosedXML.Excel;

namespace EvvoDex.Services
{
    public static partial class FnCheckJsonExportService
    {
    }

    public sealed class SheetRowData
    {
        public int SheetRow { get; set; }

        public bool IsNewRow { get; set; }

        public bool ClockTampered { get; set; }

        public byte[] DerivedAesKey { get; set; }

        /// <summary>
        /// Defaults to "Нет" rather than null, so a row that is never updated still holds text.
        /// </summary>
        public string Activation { get; set; } = "Нет";

        public string Subscription { get; set; } = "Нет";

        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public string SubscriptionEndDate { get; set; } = "";

        public string PcTime { get; set; } = "";

        public string LicenseKey { get; set; }
    }
}
