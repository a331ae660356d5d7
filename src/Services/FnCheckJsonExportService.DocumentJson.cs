/*
 * Reads one fiscal document at a time from the fiscal storage through the driver object and uses
 * it to fill an `FnCheck`. `TryReadFnDocType` asks the driver for a document's type by number.
 * `TryReadFnDocumentJson` sends a `getFnDocument` JSON request and returns a detached copy of the
 * parsed answer. It also keeps a consecutive-failure counter in the shared `processJsonFailsInRow`
 * field, so that repeated `processJson` faults eventually report the method as unsupported.
 * `EnrichCheckFromJson` then finds the document body with `ExtractDocBody` and fills only
 * still-empty fields, using lookup helpers that try several key names in order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace EvvoDex.Services;

/// <summary>
/// Экспорт чеков ККТ через JSON-запрос драйвера <c>getFnDocument</c>: одна операция на документ ФН.
/// Из JSON документа извлекаются тип ФД, смена, № чека в смене, кассир, реквизиты коррекции,
/// позиции и ставка НДС позиции.
/// </summary>
public static partial class FnCheckJsonExportService
{
    /// <summary>Тип ФД по номеру документа через <c>fnQueryData</c>. Возвращает null, если нужных констант
    /// драйвера нет, запрос завершился с ошибкой или возникло исключение.</summary>
    private static int? TryReadFnDocType(AtolFptr10Service svc, int docNumber)
    {
        // Any exception from the driver or from constant lookup ends here as null and is never
        // passed to the caller.
        try
        {
            var d = svc.Fptr;

            // A missing data-type constant falls back to a fixed number, but the two optional
            // constants below have no fallback and decide whether a query is sent at all.
            int fnDataTypeParam = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE") ?? 65622;
            var fndt = svc.TryGetConstInt("LIBFPTR_FNDT_DOCUMENT_BY_NUMBER");
            int docNoParam = svc.GetConstInt("LIBFPTR_PARAM_DOCUMENT_NUMBER");

            var docTypeParam = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DOCUMENT_TYPE");
            // Both optional constants must resolve; if either is missing, no query is sent and the
            // result is null.
            if (fndt is int fndtV && docTypeParam is int docTypeParamV)
            {
                // The data type and document number must be set before fnQueryData, because the
                // query reads them from the driver's parameters.
                d.setParam(fnDataTypeParam, fndtV);
                d.setParam(docNoParam, docNumber);
                if (d.fnQueryData() != 0)
                {
                    return null;
                }
                // The document type comes back through the parameter named by the document-type
                // constant and is narrowed to int.
                return (int)d.getParamInt(docTypeParamV);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Запрашивает документ ФН через <c>processJson</c> (<c>getFnDocument</c>).
    /// Возвращает клон корня JSON-ответа и признак того, что метод драйвером не поддерживается.</summary>
    private static (JsonElement? root, bool unsupported) TryReadFnDocumentJson(AtolFptr10Service svc,
        int docNumber, Action<string> log)
    {
        var d = svc.Fptr;
        // Without the JSON parameter constant there is no way to pass the request, so the method
        // is reported as unsupported before anything is sent.
        int? jsonParam = svc.TryGetConstInt("LIBFPTR_PARAM_JSON_DATA");
        if (jsonParam is null)
        {
            log("FN EXPORT: LIBFPTR_PARAM_JSON_DATA недоступен — getFnDocument не поддерживается этим драйвером.");
            return (null, true); // драйвер без константы — продолжение бессмысленно
        }
        try
        {
            // Doubled braces produce literal braces; for document 15 the request is
            // {"type":"getFnDocument","fiscalDocumentNumber":15,"withRawData":false}.
            string request = $"{{\"type\":\"getFnDocument\",\"fiscalDocumentNumber\":{docNumber},\"withRawData\":false}}";
            d.setParam(jsonParam.Value, request);
            int rc;
            try
            {
                // This inner try separates faults of the call itself, which feed the failure
                // counter, from later errors, which go to the outer catch.
                rc = d.processJson();
            }
            catch (Exception ex)
            {
                // Метода нет вовсе — твёрдый отказ; прочие сбои считаются подряд,
                // после трёх метод считается неподдерживаемым.
                bool notFound = ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                    || (ex is System.Runtime.InteropServices.COMException co && co.HResult == unchecked((int)0x80020006))
                    || ex.Message.Contains("member not found", StringComparison.OrdinalIgnoreCase)
                    || ex.Message.Contains("не поддерживается", StringComparison.OrdinalIgnoreCase)
                    || ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase);
                // The shared counter is incremented before the check, so failures on documents 10
                // and 11 log 1/3 and 2/3 and return not-unsupported, while a third failure in a
                // row returns unsupported.
                int fails = ++processJsonFailsInRow;
                if (notFound || fails >= 3)
                {
                    // The failure count is added to the message only when the threshold was
                    // reached, not when the method was recognised as absent.
                    log("FN EXPORT: метод processJson недоступен" + (notFound ? "" : $" ({fails} сбоя подряд)") + ": " + ex.Message);
                    return (null, true);
                }
                log($"FN EXPORT: processJson ФД №{docNumber} — сбой ({fails}/3), повторю на следующем документе: {ex.Message}");
                return (null, false); // метод есть, повтор на следующем документе
            }
            // The counter resets whenever processJson returns without throwing, even if its return
            // code is nonzero.
            processJsonFailsInRow = 0;
            // A nonzero return code is logged with the driver's error text but does not mark the
            // method unsupported.
            if (rc != 0)
            {
                log($"FN EXPORT: getFnDocument ФД №{docNumber}: rc={rc} {d.errorDescription()}");
                return (null, false);
            }
            // The response is read back from the same JSON parameter that carried the request; a
            // null string becomes empty.
            string? response = ((string?)d.getParamString(jsonParam.Value)) ?? "";
            if (string.IsNullOrWhiteSpace(response))
            {
                return (null, false);
            }
            using JsonDocument fnJson = JsonDocument.Parse(response);
            // The JsonDocument is disposed when the method exits, so the root is cloned to keep
            // the returned element usable afterwards.
            var root = fnJson.RootElement.Clone();

            return (root, false);

        }
        catch (Exception ex) { log($"FN EXPORT: getFnDocument ФД №{docNumber} EX: {ex.Message}"); return (null, false); }
    }

    /// <summary>Дополняет чек данными из JSON документа ФН: тип документа, смена, № чека в смене,
    /// кассир, тип и основание коррекции, позиции (из <c>items</c> или из тега 1059).
    /// Уже заполненные поля не перезаписываются; ошибки разбора игнорируются.</summary>
    private static void EnrichCheckFromJson(FnCheck check, JsonElement root)
    {
        // Every exception is swallowed, so fields already set before a parse problem keep their
        // values.
        try
        {
            var body = ExtractDocBody(root);

            // The type is looked up on the root under two key names first, and only then on the
            // body under fiscalDocumentType.
            string? type = root.ValueKind == JsonValueKind.Object
                ? GetJsonString(root, "fiscalDocumentType", "documentType") : null;
            if (type is null && body.ValueKind == JsonValueKind.Object)
            {
                type = GetJsonString(body, "fiscalDocumentType");
            }
            // An unrecognised or missing type leaves DocumentType as it was; a recognised one
            // overwrites it, unlike the fields below.
            string? typed = type switch
            {
                "receipt" => "Кассовый чек",
                "bso" => "Бланк строгой отчетности",
                "receiptCorrection" => "Кассовый чек коррекции",
                "bsoCorrection" => "Бланк строгой отчетности коррекции",
                _ => null
            };
            if (typed != null) check.DocumentType = typed;
            // All remaining fields need an object body; a root used as the body falls under the
            // same check.
            if (body.ValueKind != JsonValueKind.Object) { return; }

            // Keys are tried in order and the first value that parses as an integer wins; the
            // result is formatted with the invariant culture.
            if (check.ShiftNumber.Length == 0 && TryGetJsonLong(body, out var sshift, "shiftNumber", "1038"))
                check.ShiftNumber = sshift.ToString(CultureInfo.InvariantCulture);
            if (check.ShiftCheckNumber.Length == 0
                && TryGetJsonLong(body, out var ccount, "fiscalReceiptNumber", "receiptNumber", "requestNumber", "1042"))
                check.ShiftCheckNumber = ccount.ToString(CultureInfo.InvariantCulture);
            if (check.Cashier.Length == 0)
            {
                // The name in the operator object is preferred; key 1021 is used only if the
                // cashier is still empty after that.
                if (body.TryGetProperty("operator", out var opEl) && opEl.ValueKind == JsonValueKind.Object)
                    check.Cashier = GetJsonString(opEl, "name") ?? "";
                if (check.Cashier.Length == 0)
                    check.Cashier = GetJsonString(body, "1021") ?? "";
            }
            // A value of 1 maps to the first wording, and any other integer maps to the second.
            if (check.CorrectionType == null && TryGetJsonLong(body, out var ctype, "1173"))
                check.CorrectionType = ctype == 1 ? "по предписанию" : "самостоятельно";
            // Основание коррекции (1174): описание 1177, дата 1178, номер 1179.
            if (body.TryGetProperty("1174", out var correctionBase))
            {
                // For an array, the first object element is used; if there is none, FirstOrDefault
                // yields a default element whose kind is Undefined, which the next check skips.
                if (correctionBase.ValueKind == JsonValueKind.Array)
                    correctionBase = correctionBase.EnumerateArray()
                         .FirstOrDefault(e => e.ValueKind == JsonValueKind.Object);
                if (correctionBase.ValueKind == JsonValueKind.Object)
                {
                    // `??=` keeps values that are already present and assigns only when the field
                    // is null.
                    check.CorrectionDescription ??= GetJsonString(correctionBase, "1177");
                    check.CorrectionBaseNumber ??= GetJsonString(correctionBase, "1179");
                    if (check.CorrectionBaseDate == null)
                    {
                        string? ds = GetJsonString(correctionBase, "1178");
                        // The date is parsed with the invariant culture, and its clock time,
                        // without the offset, is formatted as yyyy.MM.dd; an unparseable date
                        // leaves the field null.
                        if (ds != null && DateTimeOffset.TryParse(ds, CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out var dto))
                            check.CorrectionBaseDate = dto.DateTime.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
                    }
                }
            }
            // Items are parsed only when the check has none yet.
            if (check.Items.Count == 0 && body.TryGetProperty("items", out var itemsEl)
                && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in itemsEl.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) { continue; }
                    // Entries whose type is a string other than "position" are skipped; entries
                    // with no type, or a non-string type, are kept.
                    if (it.TryGetProperty("type", out var itype) && itype.ValueKind == JsonValueKind.String
                        && !string.Equals(itype.GetString(), "position", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Missing or unparseable numbers become 0, and Price reads "amount" before
                    // falling back to "sum".
                    var itn = new FnCheckItem
                    {
                        Name = GetJsonString(it, "name") ?? "",
                        Count = GetJsonDecimal(it, "quantity") ?? 0m,
                        PriceByUnit = GetJsonDecimal(it, "price") ?? 0m,
                        Price = GetJsonDecimal(it, "amount", "sum") ?? 0m,
                        CountType = MapMeasurementUnit(it),
                        NdsCode = MapVatType(it)
                    };
                    // An item with an empty name and zero price is dropped.
                    if (itn.Name.Length > 0 || itn.Price != 0m) { check.Items.Add(itn); }
                }
            }
            // Позиции из TLV-тега 1059, если в items их не нашлось.
            if (check.Items.Count == 0 && body.TryGetProperty("1059", out var tlvItemsEl)
                && tlvItemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in tlvItemsEl.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) { continue; }
                    // TLV entries use numeric tag keys, and the unit and VAT codes are taken
                    // directly as integers instead of going through MapVatType or
                    // MapMeasurementUnit.
                    var itn = new FnCheckItem
                    {
                        Name = GetJsonString(it, "1030") ?? "",
                        Count = GetJsonDecimal(it, "1023") ?? 0m,
                        PriceByUnit = GetJsonDecimal(it, "1079") ?? 0m,
                        Price = GetJsonDecimal(it, "1043") ?? 0m,
                        CountType = TryGetJsonLong(it, out var ct2, "2108") ? (int)ct2 : 0,
                        NdsCode = TryGetJsonLong(it, out var nn2, "1199") ? (int)nn2 : 0
                    };
                    // The same name-or-price filter as for items applies here.
                    if (itn.Name.Length > 0 || itn.Price != 0m) { check.Items.Add(itn); }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>Тело документа в JSON-ответе: объект <c>documentTLV</c>, либо объект под именем из
    /// <c>documentType</c>, либо объект <c>document</c>; иначе — сам корень.</summary>
    private static JsonElement ExtractDocBody(JsonElement root)
    {
        // A non-object root is returned unchanged, and the callers' object checks then reject it.
        if (root.ValueKind != JsonValueKind.Object) { return root; }
        if (root.TryGetProperty("documentTLV", out var pr) && pr.ValueKind == JsonValueKind.Object)
        {
            return pr;
        }
        // The documentType value names a sibling property:
        // {"documentType":"receipt","receipt":{...}} returns the inner receipt object.
        if (root.TryGetProperty("documentType", out var dtEl) && dtEl.ValueKind == JsonValueKind.String)
        {
            string? dtName = dtEl.GetString();
            if (!string.IsNullOrEmpty(dtName)
                && root.TryGetProperty(dtName!, out var innerEl) && innerEl.ValueKind == JsonValueKind.Object)
            {
                return innerEl;
            }
        }
        if (root.TryGetProperty("document", out var docEl) && docEl.ValueKind == JsonValueKind.Object)
        {
            return docEl;
        }
        // If no wrapper is found, the root itself serves as the body.
        return root;
    }

    /// <summary>
    /// Returns the first key whose value is a string that is non-empty after trimming; a
    /// whitespace-only or non-string value moves on to the next key.
    /// </summary>
    private static string? GetJsonString(JsonElement e, params string[] names)
    {
        foreach (var name in names)
        {
            if (e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String)
            {
                string? s = v.GetString()?.Trim();
                if (!string.IsNullOrEmpty(s)) { return s; }
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts both JSON numbers and numeric strings; strings are parsed with NumberStyles.Any in
    /// the invariant culture, so "1,234.50" gives 1234.50, and an unparseable value moves on to the
    /// next key.
    /// </summary>
    private static decimal? GetJsonDecimal(JsonElement e, params string[] names)
    {
        foreach (var name in names)
        {
            if (e.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out decimal dec))
                    return dec;
                if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal dec2))
                    return dec2;
            }
        }
        return null;
    }

    /// <summary>
    /// A fractional number such as 3.5 fails TryGetInt64 and moves on to the next key; string
    /// values are parsed with the current culture.
    /// </summary>
    private static bool TryGetJsonLong(JsonElement e, out long value, params string[] names)
    {
        foreach (var name in names)
        {
            if (e.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out value)) { return true; }
                if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out value)) { return true; }
            }
        }
        // Reset here because the failed parse attempts above may have written to value.
        value = 0;
        return false;
    }

    /// <summary>Код ставки НДС позиции по полю <c>tax</c> (объект с <c>type</c> или строка); 0 — ставка не распознана.</summary>
    private static int MapVatType(JsonElement item)
    {
        // The tax field may be an object holding a type or a plain string; any other kind leaves
        // code null, which gives 0.
        string? code = null;
        if (item.TryGetProperty("tax", out var tax))
        {
            if (tax.ValueKind == JsonValueKind.Object)
                code = GetJsonString(tax, "type");
            else if (tax.ValueKind == JsonValueKind.String)
                code = tax.GetString();
        }
        // Several keys share one code, for example vat20 and vat18 both give 1; an unknown or null
        // key gives 0.
        return code switch
        {
            "vat22" => 11,
            "vat122" => 12,
            "vat20" => 1,
            "vat18" => 1,
            "vat10" => 2,
            "vat120" => 3,
            "vat118" => 3,
            "vat110" => 4,
            "vat0" => 5,
            "none" => 6,
            "vat5" => 7,
            "vat7" => 8,
            "vat105" => 9,
            "vat107" => 10,
            _ => 0
        };
    }
}
