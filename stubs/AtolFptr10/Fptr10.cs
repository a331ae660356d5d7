// Stand-in for the cash-register driver (COM ProgID AddIn.Fptr10), which cannot be had off Windows:
// the driver methods the program calls late-bound, answering from a small in-memory device that a
// test sets up through the public members below (status, registration tags, FN, OFD exchange, shift, paper,
// settings table, driver settings, fiscal documents). Each driver command sets the last error code
// and text; a query this stand-in does not model fails with code 11.
// ReSharper disable InconsistentNaming
using System.Dynamic;
using System.Globalization;
using System.Text;

namespace AddIn;

/// <summary>FN document types (FFD codes).</summary>
public enum FnDocType { Registration = 1, OpenShift = 2, Receipt = 3, CloseShift = 5, Correction = 31 }

/// <summary>One FFD tag. Value: string, int, decimal, bool, DateTime, byte[] or List&lt;FnTag&gt; (STLV).</summary>
public sealed record FnTag(int Number, object Value);

/// <summary>A fiscal document kept in the FN, its tags in the order they were made.</summary>
public sealed record FnDocument(int Number, FnDocType Type, DateTime DateTime, List<FnTag> Tags)
{
    public object? Tag(int number) => Tags.FirstOrDefault(t => t.Number == number)?.Value;
}

public sealed partial class Fptr10 : DynamicObject
{
    // ---- The device, as a test sets it up ----

    public string ModelName { get; set; } = "АТОЛ 30Ф";
    public string SerialNumber { get; set; } = "00106100000042";
    public string Firmware { get; set; } = "5.8.100";
    public bool Blocked { get; set; }
    public bool PaperPresent { get; set; } = true;

    /// <summary>Where the device answers: open() succeeds only for this COM file, or this address and port.</summary>
    public string ComPort { get; set; } = "COM7";
    public string IpAddress { get; set; } = "127.0.0.1";
    public int IpPort { get; set; } = 5555;

    /// <summary>Registration data as FN tags (tag → value).</summary>
    public Dictionary<int, object> Registration { get; } = new()
    {
        [1018] = "7701234567", [1048] = "ООО «Ромашка»", [1037] = "0000000001012345", [1041] = "7380440700000001",
        [1009] = "г. Москва, ул. Лесная, д. 5", [1187] = "Магазин", [1046] = "ООО «Тестовый ОФД»",
        [1209] = 4, [1189] = 4, [1190] = 4, [1062] = 1,
    };

    public DateTime FnValidTo { get; set; } = DateTime.Today.AddDays(400);
    /// <summary>One of the LIBFPTR_FNS_* values.</summary>
    public int FnState { get; set; } = 3;
    public int RegistrationsCount { get; set; } = 1;
    public int RegistrationsRemain { get; set; } = 11;

    public bool ShiftOpen { get; set; }
    public int ShiftNumber { get; set; }
    public DateTime ShiftOpenedAt { get; set; }
    public int ReceiptsInShift { get; set; }

    /// <summary>OFD exchange: status bits (bit 0 — connected), unsent documents, the first unsent one's time.</summary>
    public int OfdExchangeStatus { get; set; } = 1;
    public int OfdUnsentCount { get; set; }
    public DateTime? OfdFirstUnsentAt { get; set; }

    /// <summary>Device settings table, SETTING_ID → SETTING_VALUE (46 zero sums, 184–203 receipt header lines).
    /// writeDeviceSetting values take effect on commitSettings.</summary>
    public Dictionary<int, string> Settings { get; } = Enumerable.Range(184, 20).ToDictionary(i => i, _ => "");

    /// <summary>Driver-level settings, as applied by applySingleSettings.</summary>
    public Dictionary<string, string> SingleSettings { get; } = new();

    /// <summary>Fiscal documents in the FN, in order.</summary>
    public List<FnDocument> Documents { get; } = new();

    public Fptr10() => Settings[46] = "1";

    // ---- Driver state ----

    private readonly Dictionary<int, object> _in = new();
    private Dictionary<int, object> _out = new();
    private readonly Dictionary<string, string> _pendingSingle = new();
    private readonly Dictionary<int, string> _pendingSettings = new();
    private bool _opened;
    private int _err;
    private string _errText = "Ошибок нет";
    private string? _cashier, _cashierInn;
    private Receipt? _receipt;

    private sealed class Receipt
    {
        public FnDocType Type;
        public readonly List<FnTag> Tags = new();
        public readonly Dictionary<int, decimal> Payments = new();
        public decimal Total;
    }

    private static readonly Encoding Cp866 = CodePagesEncodingProvider.Instance.GetEncoding(866)!;

    // ---- Errors ----

    public int errorCode() => _err;
    public string errorDescription() => _errText;

    /// <summary>Some call sites read errorCode / errorDescription without "()", as COM properties.</summary>
    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        result = binder.Name switch { nameof(errorCode) => _err, nameof(errorDescription) => _errText, _ => null };
        return result != null;
    }

    private int Ok() { _err = 0; _errText = "Ошибок нет"; return 0; }
    private int Fail(int code, string text) { _err = code; _errText = text; return -1; }
    private int NoPaper() => Fail(44, "Нет бумаги");
    private int Missing() => Fail(8, "Не найден обязательный параметр");

    /// <summary>A command: fresh results, the input parameters consumed.</summary>
    private int Run(Func<int> body, bool needsLink = true)
    {
        _out = new();
        try { return needsLink && !_opened ? Fail(2, "Нет связи") : body(); }
        finally { _in.Clear(); }
    }

    // ---- Parameters ----

    public void setParam(int id, object value) => _in[id] = value;

    private object? In(int id) => _in.GetValueOrDefault(id);
    private int? InInt(int id) => In(id) is { } v ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : null;
    private object Out(int id) => _out.TryGetValue(id, out var v) ? v : throw new InvalidOperationException($"Параметр {id} не получен.");

    public int getParamInt(int id) => Convert.ToInt32(Out(id), CultureInfo.InvariantCulture);
    public double getParamDouble(int id) => Convert.ToDouble(Out(id), CultureInfo.InvariantCulture);
    public bool getParamBool(int id) => Convert.ToBoolean(Out(id), CultureInfo.InvariantCulture);
    public DateTime getParamDateTime(int id) => (DateTime)Out(id);
    public byte[] getParamByteArray(int id) => (byte[])Out(id);
    public string getParamString(int id) => Out(id) switch
    {
        string s => s,
        DateTime or byte[] or List<FnTag> => throw new InvalidCastException($"Параметр {id} не строка."),
        var v => Convert.ToString(v, CultureInfo.InvariantCulture)!,
    };

    // ---- Connection and driver settings ----

    public int setSingleSetting(string key, object value)
    {
        _pendingSingle[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return Ok();
    }

    public int applySingleSettings()
    {
        foreach (var (k, v) in _pendingSingle) SingleSettings[k] = v;
        _pendingSingle.Clear();
        return Ok();
    }

    public string getSingleSetting(string key) => SingleSettings.GetValueOrDefault(key, "");

    public int open() => Run(() =>
    {
        string S(string key) => SingleSettings.GetValueOrDefault(key, "");
        string port = S(LIBFPTR_SETTING_PORT);
        // The device counts as reached only when the applied settings name ComPort, or IpAddress
        // and IpPort. Unlike the real driver, which opens the port or socket and talks to the
        // register, nothing is opened or sent here.
        bool reached = port == LIBFPTR_PORT_COM.ToString()
            ? string.Equals(S(LIBFPTR_SETTING_COM_FILE), ComPort, StringComparison.OrdinalIgnoreCase)
            : port == LIBFPTR_PORT_TCPIP.ToString() && S(LIBFPTR_SETTING_IPADDRESS) == IpAddress && S(LIBFPTR_SETTING_IPPORT) == IpPort.ToString();
        if (!reached) return Fail(2, "Нет связи");
        _opened = true;
        return Ok();
    }, needsLink: false);

    public int close()
    {
        _opened = false;
        return Ok();
    }

    // ---- Queries ----

    public int queryData() => Run(() =>
    {
        int? dt = InInt(LIBFPTR_PARAM_DATA_TYPE);
        if (dt == LIBFPTR_DT_STATUS)
        {
            _out[LIBFPTR_PARAM_MODEL_NAME] = ModelName;
            _out[LIBFPTR_PARAM_SERIAL_NUMBER] = SerialNumber;
            _out[LIBFPTR_PARAM_BLOCKED] = Blocked;
            _out[LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT] = PaperPresent;
            // The device time is the host's DateTime.Now here, as in the DT_DATE_TIME branch
            // below. The real driver reports the register's own clock.
            _out[LIBFPTR_PARAM_DATE_TIME] = DateTime.Now;
            _out[LIBFPTR_PARAM_DOCUMENT_NUMBER] = Documents.Count > 0 ? Documents[^1].Number : 0;
            if (Registration.TryGetValue(1041, out var fn)) _out[LIBFPTR_PARAM_FN_NUMBER] = fn;
        }
        else if (dt == LIBFPTR_DT_SHIFT_STATE)
        {
            _out[LIBFPTR_PARAM_SHIFT_STATE] = ShiftStateNow;
            _out[LIBFPTR_PARAM_SHIFT_NUMBER] = ShiftNumber;
            // The driver gives the time the open shift expires.
            if (ShiftOpen) _out[LIBFPTR_PARAM_DATE_TIME] = ShiftOpenedAt.AddHours(24);
        }
        else if (dt == LIBFPTR_DT_DATE_TIME)
            _out[LIBFPTR_PARAM_DATE_TIME] = DateTime.Now;
        else if (dt == LIBFPTR_DT_REGISTRATION)
            foreach (var (tag, v) in Registration) _out[tag] = v;
        else if (dt == LIBFPTR_DT_UNIT_VERSION && InInt(LIBFPTR_PARAM_UNIT_TYPE) == LIBFPTR_UT_FIRMWARE)
            _out[LIBFPTR_PARAM_UNIT_VERSION] = Firmware;
        else
            return dt is null ? Missing() : Fail(11, "Не поддерживается в данной версии");
        return Ok();
    });

    public int fnQueryData() => Run(() =>
    {
        int? dt = InInt(LIBFPTR_PARAM_FN_DATA_TYPE);
        if (dt == LIBFPTR_FNDT_TAG_VALUE)
        {
            if (InInt(LIBFPTR_PARAM_TAG_NUMBER) is not { } tag) return Missing();
            if (!Registration.TryGetValue(tag, out var v)) return Fail(123, "В ФН нет запрошенных данных");
            _out[LIBFPTR_PARAM_TAG_VALUE] = v;
        }
        else if (dt == LIBFPTR_FNDT_VALIDITY)
        {
            _out[LIBFPTR_PARAM_DATE_TIME] = FnValidTo;
            _out[LIBFPTR_PARAM_REGISTRATIONS_COUNT] = RegistrationsCount;
            _out[LIBFPTR_PARAM_REGISTRATIONS_REMAIN] = RegistrationsRemain;
        }
        else if (dt == LIBFPTR_FNDT_VALIDITY_DAYS)
        {
            var at = In(LIBFPTR_PARAM_DATE_TIME) as DateTime? ?? DateTime.Now;
            _out[LIBFPTR_PARAM_FN_DAYS_REMAIN] = (FnValidTo.Date - at.Date).Days;
        }
        else if (dt == LIBFPTR_FNDT_FN_INFO)
            _out[LIBFPTR_PARAM_FN_STATE] = FnState;
        else if (dt == LIBFPTR_FNDT_OFD_EXCHANGE_STATUS)
        {
            _out[LIBFPTR_PARAM_OFD_EXCHANGE_STATUS] = OfdExchangeStatus;
            _out[LIBFPTR_PARAM_DOCUMENTS_COUNT] = OfdUnsentCount;
            if (OfdFirstUnsentAt is { } first) _out[LIBFPTR_PARAM_DATE_TIME] = first;
        }
        else
            return QueryFnDocument(dt);
        return Ok();
    });

    private int ShiftStateNow => !ShiftOpen ? LIBFPTR_SS_CLOSED
        : DateTime.Now - ShiftOpenedAt >= TimeSpan.FromHours(24) ? LIBFPTR_SS_EXPIRED : LIBFPTR_SS_OPENED;

    // ---- Shift and reports ----

    public int operatorLogin() => Run(() =>
    {
        _cashier = In(1021) as string;
        _cashierInn = In(1203) as string;
        return Ok();
    });

    public int openShift() => Run(() =>
    {
        if (ShiftOpen) return Fail(83, "Смена открыта — операция невозможна");
        if (!PaperPresent) return NoPaper();
        ShiftOpen = true;
        ShiftNumber++;
        ShiftOpenedAt = DateTime.Now;
        ReceiptsInShift = 0;
        AddDocument(FnDocType.OpenShift, new() { new(1038, ShiftNumber) });
        return Ok();
    });

    public int report() => Run(() =>
    {
        if (InInt(LIBFPTR_PARAM_REPORT_TYPE) is not { } type) return Missing();
        bool paperless = In(LIBFPTR_PARAM_REPORT_ELECTRONICALLY) is true;
        if (type == LIBFPTR_RT_CLOSE_SHIFT)
        {
            if (!ShiftOpen) return Fail(73, "Смена закрыта — операция невозможна");
            if (!paperless && !PaperPresent) return NoPaper();
            ShiftOpen = false;
            AddDocument(FnDocType.CloseShift, new() { new(1038, ShiftNumber), new(1118, ReceiptsInShift) });
            return Ok();
        }
        if (type != LIBFPTR_RT_X && type != LIBFPTR_RT_LAST_DOCUMENT) return Fail(13, "Некорректное значение параметра");
        if (!PaperPresent) return NoPaper();
        // Printed only: the X-report and the copy leave no fiscal document.
        return type == LIBFPTR_RT_LAST_DOCUMENT && Documents.Count == 0 ? Fail(93, "Данные документа отсутствуют") : Ok();
    });

    // ---- Receipts ----

    public int openReceipt() => Run(() =>
    {
        if (_receipt != null) return Fail(82, "Документ открыт — операция невозможна");
        if (InInt(LIBFPTR_PARAM_RECEIPT_TYPE) is not { } type) return Missing();
        if (!ShiftOpen) return Fail(73, "Смена закрыта — операция невозможна");
        if (ShiftStateNow == LIBFPTR_SS_EXPIRED) return Fail(68, "Смена превысила 24 часа");
        if (!PaperPresent) return NoPaper();

        int sign = type == LIBFPTR_RT_SELL || type == LIBFPTR_RT_SELL_CORRECTION ? 1
            : type == LIBFPTR_RT_SELL_RETURN || type == LIBFPTR_RT_SELL_RETURN_CORRECTION ? 2
            : type == LIBFPTR_RT_BUY || type == LIBFPTR_RT_BUY_CORRECTION ? 3
            : type == LIBFPTR_RT_BUY_RETURN || type == LIBFPTR_RT_BUY_RETURN_CORRECTION ? 4 : 0;
        if (sign == 0) return Fail(48, "Неверный тип чека");
        bool correction = type == LIBFPTR_RT_SELL_CORRECTION || type == LIBFPTR_RT_SELL_RETURN_CORRECTION
                          || type == LIBFPTR_RT_BUY_CORRECTION || type == LIBFPTR_RT_BUY_RETURN_CORRECTION;

        var r = new Receipt { Type = correction ? FnDocType.Correction : FnDocType.Receipt };
        r.Tags.Add(new(1054, sign));
        if (correction)
        {
            if (InInt(1173) is not { } corrType || In(1174) is not byte[] basis) return Missing();
            r.Tags.Add(new(1173, corrType));
            r.Tags.Add(new(1174, DecodeTlv(basis)));
        }
        _receipt = r;
        return Ok();
    });

    public int registration() => Run(() =>
    {
        if (_receipt == null) return Fail(81, "Документ закрыт — операция невозможна");
        // The position is printed as it is registered.
        if (!PaperPresent) return NoPaper();
        if (In(LIBFPTR_PARAM_COMMODITY_NAME) is not string name || In(LIBFPTR_PARAM_PRICE) is not { } p
            || In(LIBFPTR_PARAM_QUANTITY) is not { } q) return Missing();
        decimal price = Convert.ToDecimal(p, CultureInfo.InvariantCulture), qty = Convert.ToDecimal(q, CultureInfo.InvariantCulture);
        decimal sum = In(LIBFPTR_PARAM_POSITION_SUM) is { } s
            ? Convert.ToDecimal(s, CultureInfo.InvariantCulture)
            : Math.Round(price * qty, 2, MidpointRounding.AwayFromZero);

        var item = new List<FnTag> { new(1030, name), new(1079, price), new(1023, qty), new(1043, sum) };
        foreach (var (param, tag) in new[] { (LIBFPTR_PARAM_TAX_TYPE, 1199), (LIBFPTR_PARAM_MEASUREMENT_UNIT, 2108),
                                             (LIBFPTR_PARAM_PAYMENT_OBJECT, 1212), (LIBFPTR_PARAM_PAYMENT_METHOD, 1214) })
            if (InInt(param) is { } v) item.Add(new(tag, v));
        _receipt.Tags.Add(new(1059, item));
        _receipt.Total += sum;
        return Ok();
    });

    public int payment() => Run(() =>
    {
        if (_receipt == null) return Fail(81, "Документ закрыт — операция невозможна");
        if (InInt(LIBFPTR_PARAM_PAYMENT_TYPE) is not { } type || In(LIBFPTR_PARAM_PAYMENT_SUM) is not { } s) return Missing();
        int tag = type == LIBFPTR_PT_CASH ? 1031 : 1081;
        _receipt.Payments[tag] = _receipt.Payments.GetValueOrDefault(tag) + Convert.ToDecimal(s, CultureInfo.InvariantCulture);
        return Ok();
    });

    public int closeReceipt() => Run(() =>
    {
        if (_receipt == null) return Fail(81, "Документ закрыт — операция невозможна");
        if (!PaperPresent) return NoPaper();
        if (_receipt.Payments.Values.Sum() < _receipt.Total) return Fail(66, "Чек оплачен не полностью");
        ReceiptsInShift++;
        var tags = new List<FnTag>(_receipt.Tags) { new(1020, _receipt.Total) };
        tags.AddRange(_receipt.Payments.Select(p => new FnTag(p.Key, p.Value)));
        tags.Add(new(1038, ShiftNumber));
        tags.Add(new(1042, ReceiptsInShift));
        AddDocument(_receipt.Type, tags);
        _receipt = null;
        return Ok();
    });

    public int cancelReceipt() => Run(() =>
    {
        if (_receipt == null) return Fail(81, "Документ закрыт — операция невозможна");
        _receipt = null;
        return Ok();
    });

    public int checkDocumentClosed() => Run(() =>
    {
        _out[LIBFPTR_PARAM_DOCUMENT_CLOSED] = _receipt == null;
        return Ok();
    });

    private void AddDocument(FnDocType type, List<FnTag> tags)
    {
        int number = Documents.Count > 0 ? Documents[^1].Number + 1 : 1;
        var now = DateTime.Now;
        tags.InsertRange(0, new FnTag[] { new(1040, number), new(1012, now) });
        foreach (int t in new[] { 1018, 1037, 1041 })
            if (Registration.TryGetValue(t, out var v)) tags.Add(new(t, v));
        if (_cashier != null) tags.Add(new(1021, _cashier));
        if (_cashierInn != null) tags.Add(new(1203, _cashierInn));
        // A real FN gives every fiscal document a fiscal sign (tag 1077). Documents made here
        // carry none, so the sign appears only on documents a test adds to Documents itself.
        Documents.Add(new FnDocument(number, type, now, tags));
    }

    // ---- TLV (FFD: tag and length as 2-byte little-endian, strings in CP866, dates as unixtime) ----

    /// <summary>Packs the FFD tags among the parameters set into one TLV byte array (PARAM_TAG_VALUE).</summary>
    public int utilFormTlv() => Run(() =>
    {
        _out[LIBFPTR_PARAM_TAG_VALUE] = TagBytes(new FnTag(0, _in.Where(p => p.Key < 65536).Select(p => new FnTag(p.Key, p.Value)).ToList()));
        return Ok();
    }, needsLink: false);

    private static List<FnTag> DecodeTlv(byte[] b)
    {
        var list = new List<FnTag>();
        for (int i = 0; i + 4 <= b.Length; i += 4 + BitConverter.ToUInt16(b, i + 2))
        {
            int tag = BitConverter.ToUInt16(b, i);
            var v = b.AsSpan(i + 4, BitConverter.ToUInt16(b, i + 2));
            list.Add(new(tag, tag == 1178 ? DateTime.UnixEpoch.AddSeconds(BitConverter.ToUInt32(v)) : Cp866.GetString(v)));
        }
        return list;
    }

    // ---- Device settings table ----

    public int readDeviceSetting() => Run(() =>
    {
        if (InInt(LIBFPTR_PARAM_SETTING_ID) is not { } id) return Missing();
        if (!Settings.TryGetValue(id, out var v)) return Fail(13, "Некорректное значение параметра");
        _out[LIBFPTR_PARAM_SETTING_VALUE] = v;
        return Ok();
    });

    public int writeDeviceSetting() => Run(() =>
    {
        if (InInt(LIBFPTR_PARAM_SETTING_ID) is not { } id || In(LIBFPTR_PARAM_SETTING_VALUE) is not { } v) return Missing();
        if (!Settings.ContainsKey(id)) return Fail(13, "Некорректное значение параметра");
        _pendingSettings[id] = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        return Ok();
    });

    public int commitSettings() => Run(() =>
    {
        foreach (var (id, v) in _pendingSettings) Settings[id] = v;
        _pendingSettings.Clear();
        return Ok();
    });
}
