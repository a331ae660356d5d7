/*
 * Turns the args JSON of a device task into a list of correction receipt requests. Parse finds the
 * checks or corrections array, a bare array, or a single object. It hands each element, with its
 * 1-based index, to ParseCheck. ParseCheck sends an object that has productName, basisType or
 * correctionId to ParseFlat, which builds exactly one position; otherwise it reads the older
 * layout with cash/digit, total and an items array. Both paths read fields through the Str, Dec,
 * Int, Date and IdStr helpers, which return null for absent or unusable values, and report input
 * errors as KkmTaskException prefixed with the check's label.
 */
using System.Text.Json;
using EvvoDex.Models;

namespace EvvoDex.Services.KkmApi;

/// Чеки коррекции в задачах на ККТ. В args принимается список "checks"
/// или "corrections", просто массив чеков или один чек объектом.
///
/// Плоская форма чека коррекции (есть productName, basisType или correctionId):
///   operationType — Приход / Возврат прихода / Расход / Возврат расхода или код 1–4.
///   basisType (или correctionType) — Самостоятельно | По предписанию;
///     если не указан — Самостоятельно.
///   correctionId — идентификатор ошибки, уходит в ExternalId.
///   basisDate — дата основания, обязательна.
///   basisNumber — номер основания или «-».
///   descritpion — описание (опечатка в имени поля; принимается и description).
///   cashier — ФИО кассира; cashierInn — ИНН кассира.
///   paymentType — «Наличный» или «Безналичный».
///   Позиция ровно одна: productName, count, price или amount, nds — ставка НДС
///   текстом («НДС 22%», «НДС 20%», «НДС 10%», «НДС 0%», «НДС 5%», «НДС 7%»,
///   5/105, 7/107, 10/110, 20/120, «Без НДС») или числовым кодом; иное — ошибка.
///
/// Прежняя форма: operationType 1–4, correctionType, correctionBaseDate,
///   correctionBaseNumber, correctionDescription, cash / digit, total, items.
public static class CorrectionChecksTask
{
    // Типы задач с чеками коррекции.
    public static readonly string[] TaskTypes = ["correction-checks", "checks-correction", "corrections"];

    /// <summary>
    /// Matches the type against TaskTypes ignoring case; a null type equals no entry, so it gives
    /// false.
    /// </summary>
    public static bool IsCorrectionTask(string? type) =>
        TaskTypes.Any(t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));

    public static List<CorrectionReceiptRequest> Parse(JsonElement args)
    {
        // arr stays default (Undefined kind) when args is an object without checks or corrections,
        // and that later routes args itself to the single-check branch.
        JsonElement arr;
        if (args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty("checks", out var c))
            arr = c;
        else if (args.ValueKind == JsonValueKind.Object
                 && args.TryGetProperty("corrections", out var d))
            arr = d;
        else if (args.ValueKind == JsonValueKind.Object)
            arr = default;
        else if (args.ValueKind == JsonValueKind.Array)
            arr = args;
        else
            throw new KkmTaskException("в задаче нет args с чеками коррекции.");

        var list = new List<CorrectionReceiptRequest>();
        // Only an array is enumerated; any other kind of arr, including a checks property that is
        // not an array, makes args itself be parsed as one check. Indices start at 1 to match the
        // labels in error messages.
        if (arr.ValueKind == JsonValueKind.Array)
        {
            int n = 0;
            foreach (var el in arr.EnumerateArray())
                list.Add(ParseCheck(el, ++n));
        }
        else
        {
            // один чек объектом, без списка
            list.Add(ParseCheck(args, 1));
        }
        // An empty array reaches this point with no items and is rejected instead of returning an
        // empty list.
        if (list.Count == 0)
            throw new KkmTaskException("в задаче пустой список чеков коррекции.");
        return list;
    }

    private static CorrectionReceiptRequest ParseFlat(JsonElement c, int n)
    {
        // The label prefers correctionId, so an error names that correction rather than its place
        // in the list; a missing or empty id falls back to the index n.
        string? ext = IdStr(c, "correctionId");
        string where = ext is { Length: > 0 } ? $"коррекция {ext}" : $"коррекция {n}";

        var req = new CorrectionReceiptRequest
        {
            // correctionId — идентификатор ошибки.
            ExternalId = ext is { Length: > 0 } ? ext : null,
            ReceiptType = ParseOperation(c, where),
            CauseType = ParseCauseText(Str(c, "basisType") ?? Str(c, "correctionType"), where),
        };
        // basisDate is mandatory in this layout: Date returns null when the field is missing or
        // blank, and that becomes an error here.
        req.BaseDate = Date(c, "basisDate", where) ?? throw new KkmTaskException($"{where}: не указана basisDate.");
        req.BaseNumber = NormalizeNumber(Str(c, "basisNumber"));
        req.Description = Str(c, "descritpion") ?? Str(c, "description") ?? "Чек коррекции";  // опечатка в имени поля
        req.OperatorName = Str(c, "cashier") ?? "Кассир";
        req.OperatorInn = Str(c, "cashierInn") ?? "";
        req.PaymentType = ParsePayment(Str(c, "paymentType"), where);

        // Позиция одна: productName, count, price (или amount) и nds ставкой текстом.
        string name = Str(c, "productName") ?? throw new KkmTaskException($"{where}: не указан productName.");
        // count defaults to 1 and must be positive, which also keeps the amount / qty division
        // below from dividing by zero.
        decimal qty = Dec(c, "count") ?? 1m;
        if (qty <= 0) throw new KkmTaskException($"{where}: count должен быть больше 0.");
        decimal? amount = Dec(c, "amount");
        // price wins when given; otherwise it is derived from amount, e.g. amount 300 and count 3
        // give price 100. With neither, amount / qty is null and the throw fires.
        decimal price = Dec(c, "price") ?? amount / qty
            ?? throw new KkmTaskException($"{where}: не указана price.");
        var pos = new CorrectionReceiptPosition
        {
            Name = name,
            Quantity = qty,
            Price = price,
            VatType = ParseVatText(c, where),
        };
        req.Items.Add(pos);
        // The request-level VAT and amount are copied from the single position, so they always
        // agree with it.
        req.VatType = pos.VatType;
        req.Amount = pos.Sum;
        // A given amount must match the position sum within 0.009, so only sub-kopeck differences
        // pass: amount 100.00 against a sum of 100.01 is rejected.
        if (amount != null && Math.Abs(amount.Value - pos.Sum) > 0.009m)
            throw new KkmTaskException($"{where}: amount = {amount.Value}, а count × price = {pos.Sum}.");

        if (req.Amount <= 0)
            throw new KkmTaskException($"{where}: сумма коррекции должна быть больше 0.");
        // Validate's InvalidOperationException is rethrown as KkmTaskException with the check
        // label, so the message names the failing check.
        try { req.Validate(); }
        catch (InvalidOperationException ex)
        { throw new KkmTaskException($"{where}: {ex.Message}"); }

        return req;
    }

    private static string? NormalizeNumber(string? s)
    {
        // Null becomes empty, and a lone hyphen or em dash standing for "no number" also becomes
        // empty.
        string t = s?.Trim() ?? "";
        return t is "-" or "—" ? "" : t;
    }

    private static CorrectionReceiptType OperationByCode(int code, string where) => code switch
    {
        1 => CorrectionReceiptType.Income,
        2 => CorrectionReceiptType.ReturnIncome,
        3 => CorrectionReceiptType.Expense,
        4 => CorrectionReceiptType.ReturnExpense,
        _ => throw new KkmTaskException($"{where}: operationType = {code}, ожидается 1–4.")
    };

    private static CorrectionReceiptType ParseOperation(JsonElement c, string where)
    {
        if (!c.TryGetProperty("operationType", out var o) || o.ValueKind == JsonValueKind.Null)
            throw new KkmTaskException($"{where}: не указан operationType.");
        // A whole JSON number is taken as a code 1–4. A fractional number fails TryGetInt32 and
        // goes down the text path, where it matches no word and no integer, so it is rejected.
        if (o.ValueKind == JsonValueKind.Number && o.TryGetInt32(out int code))
            return OperationByCode(code, where);
        string s = (o.ValueKind == JsonValueKind.String ? o.GetString() : o.GetRawText()) ?? "";
        string t = s.Trim().ToLowerInvariant();
        // The return flag is found first, so «Возврат прихода» still hits the приход branch and
        // becomes ReturnIncome; приход is tested before расход.
        bool ret = t.Contains("возврат");
        if (t.Contains("приход")) return ret ? CorrectionReceiptType.ReturnIncome : CorrectionReceiptType.Income;
        if (t.Contains("расход")) return ret ? CorrectionReceiptType.ReturnExpense : CorrectionReceiptType.Expense;
        // A code sent as a string, such as "3", is accepted the same way as a numeric code.
        if (int.TryParse(t, out int num)) return OperationByCode(num, where);
        throw new KkmTaskException($"{where}: непонятный operationType «{s.Trim()}» (Приход, Возврат прихода, Расход, Возврат расхода).");
    }

    // Тип коррекции текстом (Самостоятельно / По предписанию).
    private static CorrectionCauseType ParseCauseText(string? s, string where)
    {
        string t = (s ?? "").Trim().ToLowerInvariant();
        // A missing or blank basis means Self, the documented default; the strings 0 and 1 and the
        // English words are also accepted.
        if (t.Length == 0 || t.Contains("самост") || t == "0" || t == "self")
            return CorrectionCauseType.Self;
        if (t.Contains("предпис") || t == "1" || t == "prescription")
            return CorrectionCauseType.Prescription;
        throw new KkmTaskException($"{where}: непонятный basisType «{s}» (Самостоятельно / По предписанию).");
    }

    // Текстовый способ расчёта по чеку коррекции (Наличный / Безналичный).
    private static CorrectionPaymentType ParsePayment(string? s, string where)
    {
        string t = (s ?? "").Trim().ToLowerInvariant();
        // безнал is tested before налич because «безналичный» also contains «налич» and would
        // otherwise be read as cash. A missing value means Electronic.
        if (t.Length == 0 || t.Contains("безнал") || t.Contains("электрон") || t.Contains("карт"))
            return CorrectionPaymentType.Electronic;
        if (t.Contains("налич"))
            return CorrectionPaymentType.Cash;
        throw new KkmTaskException($"{where}: непонятный paymentType «{s}» (Наличный / Безналичный).");
    }

    private static CorrectionReceiptRequest ParseCheck(JsonElement c, int n)
    {
        string where = $"чек {n}";
        // Array elements that are not objects are rejected here, with their index.
        if (c.ValueKind != JsonValueKind.Object) throw new KkmTaskException($"{where}: ожидается объект.");

        // Any one of the three flat-layout keys, even with a null value, switches the whole object
        // to ParseFlat, which builds its own label from correctionId.
        if (c.TryGetProperty("productName", out _) || c.TryGetProperty("basisType", out _)
            || c.TryGetProperty("correctionId", out _))
            return ParseFlat(c, n); // новая плоская схема

        var req = new CorrectionReceiptRequest
        {
            ReceiptType = Int(c, "operationType", where) switch
            {
                1 => CorrectionReceiptType.Income,
                2 => CorrectionReceiptType.ReturnIncome,
                3 => CorrectionReceiptType.Expense,
                4 => CorrectionReceiptType.ReturnExpense,
                var o => throw new KkmTaskException($"{where}: operationType = {o}, ожидается 1–4."),
            },
            CauseType = ParseCause(c, where),
            BaseDate = Date(c, "correctionBaseDate", where)
                ?? throw new KkmTaskException($"{where}: не указана correctionBaseDate."),
            BaseNumber = Str(c, "correctionBaseNumber") ?? "",
            Description = Str(c, "correctionDescription") ?? Str(c, "description") ?? "Чек коррекции",
            OperatorName = Str(c, "cashier") ?? "Кассир",
            OperatorInn = Str(c, "cashierInn") ?? "",
        };
        // Only the sign of cash and digit picks the payment type: both positive is refused, cash >
        // 0 gives Cash, and everything else, including both zero or absent, gives Electronic.
        decimal cash = Dec(c, "cash") ?? 0m, card = Dec(c, "digit") ?? 0m;
        if (cash > 0 && card > 0)
            throw new KkmTaskException($"{where}: смешанная оплата (наличные + безнал) в одном чеке коррекции не поддерживается.");
        req.PaymentType = cash > 0 ? CorrectionPaymentType.Cash : CorrectionPaymentType.Electronic;

        if (c.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (var it in items.EnumerateArray())
            {
                i++; string w = $"{where}, позиция {i}";
                decimal qty = Dec(it, "count") ?? 1m;
                // priceByUnit is the unit price. Failing that, price is taken as the line total
                // and divided by count, e.g. price 300 with count 3 gives 100. A zero count yields
                // price 0 instead of dividing by zero, and a missing price counts as 0.
                decimal price = Dec(it, "priceByUnit") ?? (qty == 0 ? 0 : (Dec(it, "price") ?? 0) / qty);
                var pos = new CorrectionReceiptPosition
                {
                    Name = Str(it, "name") ?? throw new KkmTaskException($"{w}: нет name."),
                    Quantity = qty,
                    Price = price,
                    VatType = MapVat(Int(it, "nds", w, optional: true), w)
                };
                // paymentObject and paymentMethod are cast to their enums only when present and
                // positive; zero or absent leaves the position's own values.
                if (Int(it, "paymentObject", w, optional: true) is int po && po > 0)
                    pos.PaymentObject = (CorrectionPaymentObject)po;
                if (Int(it, "paymentMethod", w, optional: true) is int pm && pm > 0)
                    pos.PaymentMethod = (CorrectionPaymentMethod)pm;
                req.Items.Add(pos);
            }
        }

        decimal? total = Dec(c, "total");
        if (req.Items.Count > 0)
        {
            // Position sums are rounded to two places, away from zero, before total (if present)
            // is compared within 0.009.
            decimal sum = Math.Round(req.Items.Sum(x => x.Sum), 2, MidpointRounding.AwayFromZero);
            if (total != null && Math.Abs(total.Value - sum) > 0.009m)
                throw new KkmTaskException($"{where}: total = {total.Value}, а сумма позиций = {sum}.");
            req.Amount = sum;
        }
        else
        {
            // Without items, the amount comes from total, or else from cash plus digit.
            req.Amount = total ?? (cash + card);
        }

        // This rejects only the case with no items; when items exist, a zero sum is not checked
        // here.
        if (req.Items.Count == 0 && req.Amount <= 0)
            throw new KkmTaskException($"{where}: нет ни позиций, ни суммы total.");

        try { req.Validate(); }
        catch (InvalidOperationException e)
        { throw new KkmTaskException($"{where}: {e.Message}"); }

        return req;
    }

    /// <summary>
    /// A numeric id keeps its raw JSON text, e.g. 42 becomes "42". A string is trimmed, and other
    /// kinds (object, bool, null) give null.
    /// </summary>
    private static string? IdStr(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.Number ? v.GetRawText()
               : v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null)
            : null;

    private static CorrectionCauseType ParseCause(JsonElement c, string where)
    {
        // In the older layout a missing or null correctionType defaults to Self, and any number
        // other than 1 also means Self. Strings are checked for prescription words before self
        // words, and unknown text is rejected.
        if (!c.TryGetProperty("correctionType", out var v) || v.ValueKind == JsonValueKind.Null)
            return CorrectionCauseType.Self;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n))
            return n == 1 ? CorrectionCauseType.Prescription : CorrectionCauseType.Self;
        string s = (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()).Trim().ToLowerInvariant();
        if (s.Contains("предпис") || s == "1" || s == "prescription")
            return CorrectionCauseType.Prescription;
        if (s.Length == 0 || s.Contains("самост") || s == "0" || s == "self")
            return CorrectionCauseType.Self;
        throw new KkmTaskException($"{where}: непонятный correctionType «{s}».");
    }

    /// <summary>
    /// null (no nds) and code 6 both mean no VAT; codes outside the listed set are rejected rather
    /// than mapped to a default.
    /// </summary>
    private static CorrectionVatType MapVat(int? code, string where) => code switch
    {
        null or 6 => CorrectionVatType.None,
        1 => CorrectionVatType.Vat20,
        2 => CorrectionVatType.Vat10,
        3 => CorrectionVatType.Vat120,
        4 => CorrectionVatType.Vat110,
        5 => CorrectionVatType.Vat0,
        7 => CorrectionVatType.Vat5,
        8 => CorrectionVatType.Vat7,
        9 => CorrectionVatType.Vat105,
        10 => CorrectionVatType.Vat107,
        11 => CorrectionVatType.Vat22,
        _ => throw new KkmTaskException($"{where}: ставка НДС с кодом {code} не поддерживается.")
    };

    // Текстовая ставка НДС позиции коррекции: «НДС 20%», «НДС 22%»,
    // «НДС 10%», «НДС 0%», «НДС 5%», «НДС 7%», 5/105, 7/107, 10/110, 20/120,
    // «Без НДС». Вне перечня — ошибка: подставлять значение по умолчанию недопустимо.
    private static CorrectionVatType ParseVatText(JsonElement c, string where)
    {
        if (!c.TryGetProperty("nds", out var v) || v.ValueKind == JsonValueKind.Null)
            return CorrectionVatType.None; // поля нет — «Без НДС»
        // A JSON number is read through Int, so a fractional rate such as 20.5 is rejected as not
        // a number rather than rounded.
        if (v.ValueKind == JsonValueKind.Number)
            return MapVat(Int(c, "nds", where), where); // числовой код

        string s = v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
        // Lowercasing and dropping spaces and the word НДС reduce «НДС 20%» to "20%" and «Без НДС»
        // to "без"; a bare «НДС» becomes empty and is treated as no VAT.
        string t = s.Trim().ToLowerInvariant().Replace(" ", "").Replace("ндс", "");
        // Any other text that parses as an integer, like "1", is treated as a numeric code through
        // MapVat.
        return t switch
        {
            "без" or "" => CorrectionVatType.None,
            "0%" => CorrectionVatType.Vat0,
            "5%" => CorrectionVatType.Vat5,
            "7%" => CorrectionVatType.Vat7,
            "10%" => CorrectionVatType.Vat10,
            "20%" => CorrectionVatType.Vat20,
            "22%" => CorrectionVatType.Vat22,
            "5/105" => CorrectionVatType.Vat105,
            "7/107" => CorrectionVatType.Vat107,
            "10/110" => CorrectionVatType.Vat110,
            "20/120" => CorrectionVatType.Vat120,
            _ when int.TryParse(t, out int code) => MapVat(code, where),
            _ => throw new KkmTaskException($"{where}: ставка НДС «{s}» не поддерживается.")
        };
    }

    /// <summary>
    /// Only JSON strings count: numbers, booleans, nulls and blank strings give null, and other
    /// strings are trimmed.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;

    /// <summary>
    /// Accepts a JSON number, or a numeric string parsed with invariant culture, so a dot is the
    /// decimal separator and commas are read as group separators. Anything else, including null,
    /// gives null rather than an error.
    /// </summary>
    private static decimal? Dec(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String
            && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
        return null;
    }

    /// <summary>
    /// A missing or null field returns null only when optional and otherwise throws. A value that
    /// is present but is not a whole Int32 or an integer string always throws.
    /// </summary>
    private static int? Int(JsonElement e, string name, string where, bool optional = false)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null)
        {
            if (optional) return null;
            throw new KkmTaskException($"{where}: не указано поле {name}.");
        }
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out i)) return i;
        throw new KkmTaskException($"{where}: поле {name} должно быть числом.");
    }

    private static DateTime? Date(JsonElement e, string name, string where)
    {
        // Missing or blank yields null, so each caller decides whether the date is required; a
        // present but unparsable value throws.
        string? s = Str(e, name);
        if (s is null) return null;
        // "2026-01-26T00:00:00" или "2026-01-26"
        string part = s.Length >= 10 ? s[..10] : s;
        // Only the first ten characters are parsed, so a trailing time part is dropped. The
        // formats are year-first with dashes or dots, or day-first with dots, and the result is
        // cut to midnight.
        if (DateTime.TryParseExact(part, ["yyyy-MM-dd", "yyyy.MM.dd", "dd.MM.yyyy"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d))
            return d.Date;
        throw new KkmTaskException($"{where}: не удалось разобрать дату {name} «{s}».");
    }
}
