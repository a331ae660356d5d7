/*
 * Prints a fiscal correction receipt on a cash register through the driver object exposed as
 * AtolFptr10Service.Fptr, which is called late-bound. PrintCorrectionReceipt takes the device lock
 * and pauses polling. It then runs one fixed sequence: validate the request, check the connection,
 * open the shift, log the operator in, cancel any leftover document, set the opening parameters
 * (including a TLV block built by the driver), open the receipt, register positions, pay, close,
 * and wait for confirmation. Each failure records a stage name in the service's LastError fields
 * and returns false. A paper-out condition is thrown as PaperOutException and recorded as code 44.
 * Driver constants are looked up by name, and literal numbers are used when a name does not
 * resolve.
 */
using EvvoDex.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace EvvoDex.Services
{
    /// <summary>
    /// Stateless helpers that share no data between calls. Every step reads and writes parameters
    /// on the same driver object, so the steps only work in the order PrintCorrectionReceiptCore
    /// calls them.
    /// </summary>
    internal static class KktCorrections
    {
        // Если регистрация позиций не нужна - поставь false
        private static readonly bool UseRegistrationLineForCorrection = true;

        /// <summary>
        /// Runs the same full open, register, pay and close sequence as PrintCorrectionReceipt, not
        /// just the opening step.
        /// </summary>
        public static bool OpenCorrectionReceipt(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log)
        {
            return PrintCorrectionReceipt(svc, req, log);
        }

        /// <summary>
        /// Returns true only when closeReceipt succeeded. req.Validate runs outside the core try
        /// block, so anything it throws reaches the caller. Other failures come back as false with
        /// svc.LastErrorCode, LastErrorText and LastErrorStage filled in.
        /// </summary>
        public static bool PrintCorrectionReceipt(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log)
        {
            return svc.WithDeviceLock(() =>
            {
                // The pause is disposed when the lambda exits, so polling resumes after success, a
                // false return or an exception.
                using var pollingPause = svc.SuspendPolling();
                return PrintCorrectionReceiptCore(svc, req, log);
            });
        }

        private static bool PrintCorrectionReceiptCore(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log)
        {
            req.Validate();
            // Clears the previous attempt's error so the stage and code read afterwards belong to
            // this call only.
            svc.ResetLastError();

            if (!svc.IsConnected)
            {
                log("Чек коррекции: ККТ не подключена.");
                // These fields are set by hand because there is no driver call whose error
                // CaptureLastError could read.
                svc.LastErrorCode = 1;
                svc.LastErrorText = "Соединение не установлено";
                svc.LastErrorStage = "connect";
                return false;
            }

            // Calls on a dynamic bind at run time. A missing member or a wrong argument type
            // surfaces as an exception, and the catch below turns it into a false result.
            dynamic f = svc.Fptr;
            // Set only after openReceipt succeeds. The catch uses it to decide whether a cancel is
            // needed.
            bool openedDocument = false;

            try
            {
                if (!KktChecks.OpenShiftIfClosed(svc, log))
                {
                    log("Чек коррекции: не удалось открыть смену.");
                    svc.CaptureLastError("openShift");
                    return false;
                }

                // Trims a supplied INN, otherwise asks the device. OperatorLogin skips the INN tag
                // when the result is blank.
                var opInn = !string.IsNullOrWhiteSpace(req.OperatorInn)
                    ? req.OperatorInn.Trim()
                    : KktChecks.TryReadInn(svc, log);

                if (!OperatorLogin(svc, req.OperatorName, opInn, log))
                {
                    svc.CaptureLastError("operatorLogin");
                    return false;
                }

                // чистим незавершённый документ (если был)
                CancelReceiptSafe(f, log, "pre-open cleanup");

                // The opening parameters are applied again before each openReceipt retry below,
                // not only this first time.
                if (!ApplyOpenReceiptParams(svc, req, log))
                {
                    svc.CaptureLastError("openReceiptParams");
                    return false;
                }

                // Error 82 means a document is already open. The code cancels it, reapplies the
                // parameters and retries once. The next check reads errorCode after that retry, so
                // a retry that fails with 8 gets one more attempt. At most three openReceipt calls
                // are made.
                int openRc = (int)f.openReceipt();
                if (openRc != 0 && ((int)f.errorCode() == 82))
                {
                    log("openReceipt: 82 (документ уже открыт). cancelReceipt + повтор...");
                    CancelReceiptSafe(f, log, "openReceipt retry after 82");
                    if (!ApplyOpenReceiptParams(svc, req, log))
                    {
                        svc.CaptureLastError("openReceiptParams");
                        return false;
                    }

                    openRc = (int)f.openReceipt();
                }

                if (openRc != 0 && ((int)f.errorCode() == 8))
                {
                    log("openReceipt: 8 (не найден обязательный параметр). Повторно задаю параметры...");
                    if (!ApplyOpenReceiptParams(svc, req, log))
                    {
                        svc.CaptureLastError("openReceiptParams");
                        return false;
                    }

                    openRc = (int)f.openReceipt();
                }

                // ThrowIfPaperOut may throw and skip the rest. CaptureLastError must run before
                // TryApplyReturnCorrectionHint, because the hint reads svc.LastErrorCode and
                // LastErrorText. openedDocument is still false here, so the catch does not cancel
                // again.
                if (openRc != 0)
                {
                    ThrowIfPaperOut(f, log, "openReceipt");
                    svc.CaptureLastError("openReceipt");
                    TryApplyReturnCorrectionHint(svc, req, log, "openReceipt");
                    log($"openReceipt: {f.errorCode()} {f.errorDescription()}");
                    return false;
                }

                openedDocument = true;

                if (UseRegistrationLineForCorrection)
                {
                    // Both this failure and the payment failure cancel the open document before
                    // returning, so the device is not left holding a half-built receipt.
                    if (!RegisterCorrectionPositions(svc, req, log))
                    {
                        svc.CaptureLastError("registration");
                        CancelReceiptSafe(f, log, "registration failed");
                        return false;
                    }
                }

                if (!Payment(svc, req, log))
                {
                    svc.CaptureLastError("payment");
                    CancelReceiptSafe(f, log, "payment failed");
                    return false;
                }

                // On error 82 the close is retried once after a 120 ms pause. Other errors go
                // straight to the failure branch.
                int closeRc = (int)f.closeReceipt();
                if (closeRc != 0 && ((int)f.errorCode() == 82))
                {
                    Thread.Sleep(120);
                    closeRc = (int)f.closeReceipt();
                }

                if (closeRc != 0)
                {
                    // Same order as the open failure: check for paper, capture the error, apply
                    // the hint, log, then cancel, because closeReceipt did not complete.
                    ThrowIfPaperOut(f, log, "closeReceipt");
                    svc.CaptureLastError("closeReceipt");
                    TryApplyReturnCorrectionHint(svc, req, log, "closeReceipt");
                    log($"closeReceipt: {f.errorCode()} {f.errorDescription()}");
                    CancelReceiptSafe(f, log, "closeReceipt failed");
                    return false;
                }

                // A failed confirmation is only logged. The method still reports success, because
                // closeReceipt returned 0.
                if (!WaitDocumentClosed(svc, log))
                    log("Документ не подтвержден как закрытый (closeReceipt=0). Проверь ККТ/ОФД.");

                log("✅ Чек коррекции успешно пробит.");
                return true;
            }
            catch (Exception ex)
            {
                // Paper-out gets fixed values: code 44 with stage "paper". The driver state has
                // already been logged and the receipt cancelled inside ThrowIfPaperOut.
                if (ex is PaperOutException)
                {
                    svc.LastErrorCode = 44;
                    svc.LastErrorText = "Нет бумаги";
                    svc.LastErrorStage = "paper";
                }
                else
                {
                    log("Чек коррекции EX: " + ex.Message);
                    // CaptureLastError is itself guarded, since the driver may be what threw. If
                    // it leaves the code at 0, the exception message becomes the error text.
                    try { svc.CaptureLastError("exception"); } catch { }
                    if (svc.LastErrorCode == 0)
                    {
                        svc.LastErrorText = ex.Message;
                        svc.LastErrorStage = "exception";
                    }
                }

                // Cancel is attempted only once a document was opened. Exceptions raised earlier
                // have nothing on the device to undo.
                if (openedDocument)
                    CancelReceiptSafe(f, log, "exception after openReceipt");

                return false;
            }
        }

        /// <summary>
        /// Sets receipt type, correction type and the correction-info TLV. It returns false instead
        /// of throwing, so the caller records "openReceiptParams". The TLV is built first, so its
        /// failure aborts before any receipt-level parameter is set.
        /// </summary>
        private static bool ApplyOpenReceiptParams(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log)
        {
            dynamic f = svc.Fptr;
            try
            {
                 // Обязательный тег ФФД 1.2: описание коррекции
                   if (!TryBuildCorrectionInfoTlv(svc, req, log, out byte[] correctionInfo))
                    return false;

                // Тип чека
                int receiptType = ResolveReceiptType(svc, req.ReceiptType);
                f.setParam(svc.GetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE"), receiptType);
                // Self maps to 0, and every other cause maps to 1.
                int correctionType = req.CauseType != CorrectionCauseType.Self ? 1 : 0;
                f.setParam(1173, correctionType); // LIBFPTR_PARAM_TAG_CORRECTION_TYPE

                               // The byte array produced by TryBuildCorrectionInfoTlv is passed
                               // whole as the value of tag 1174.
                               f.setParam(1174, correctionInfo); // LIBFPTR_PARAM_TAG_CORRECTION_INFO
                log($"Чек коррекции: receiptType={receiptType}");
                log($"Чек коррекции: correctionType={correctionType} (param=1173)");
                // Shows "-" when BaseNumber is blank, so the log line never has an empty number.
                log($"Основание(TLV): {req.BaseDate:dd.MM.yyyy} №{(string.IsNullOrWhiteSpace(req.BaseNumber) ? "-" : req.BaseNumber.Trim())}");
                return true;
            }
            catch (Exception ex)
            {
                log("ApplyOpenReceiptParams EX: " + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Sets tags 1177, 1178 and 1179 on the driver, calls utilFormTlv, and reads the resulting
        /// bytes back from LIBFPTR_PARAM_TAG_VALUE, or 65624 when that name does not resolve.
        /// correctionInfo stays empty on every failure path, and the method returns false rather
        /// than throwing.
        /// </summary>
        private static bool TryBuildCorrectionInfoTlv(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log,
            out byte[] correctionInfo)
        {
            correctionInfo = Array.Empty<byte>();
            dynamic f = svc.Fptr;

            try
            {
                // A null or whitespace Description becomes empty after the trim, which selects the
                // default text for the receipt type. Income and any unlisted type get the generic
                // sentence.
                string description = (req.Description ?? "").Trim();

                if (string.IsNullOrEmpty(description))
                {
                    description = req.ReceiptType switch
                    {
                        CorrectionReceiptType.ReturnIncome => "Чек на возврат прихода не был сформирован своевременно",
                        CorrectionReceiptType.ReturnExpense => "Чек на возврат расхода не был сформирован своевременно",
                        CorrectionReceiptType.Expense => "Чек расхода не был сформирован своевременно",
                        _ => "Чек не был сформирован своевременно"
                    };
                }

                try
                {
                    // A failure on 1177 is only logged, and building continues without it.
                    f.setParam(1177, description);
                }
                catch (Exception ex)
                {
                    log($"setParam(1177='{description}') EX: {ex.Message}");
                }

                try
                {
                    // The date is passed first as a DateTime with the time cut off. If the driver
                    // rejects that, it is passed as a day.month.year string formatted with the
                    // invariant culture. If that also throws, the outer catch returns false.
                    f.setParam(1178, req.BaseDate.Date);
                }
                catch
                {
                    f.setParam(1178, req.BaseDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
                }


                if (req.CauseType == CorrectionCauseType.Self)
                {
                    // Само обнаружение ошибки — тег 1179 не передаётся
                    log("CauseType=Self: тег 1179 не передаётся в TLV (по ФФД 1.2).");
                }
                else
                {
                    // For any cause other than Self, 1179 is always set. A blank number is still
                    // sent as an empty string after the warning.
                    string baseNumber = (req.BaseNumber ?? "").Trim();
                    if (string.IsNullOrEmpty(baseNumber))
                    {
                       log("⚠️ CauseType=Prescription, но BaseNumber пуст. Передаю пустую строку в 1179 — ОФД может отклонить чек.");
                    }
                    f.setParam(1179, baseNumber);
                }
                // Non-zero means the driver could not assemble the TLV. The driver's code and
                // description are logged and no bytes are read.
                int rcTlv = (int)f.utilFormTlv();
                if (rcTlv != 0)
                {
                    log($"utilFormTlv: {f.errorCode()} {f.errorDescription()}");
                    return false;
                }

                int tagValue = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_VALUE") ?? 65624;
                correctionInfo = ToByteArray(
                    f.getParamByteArray(tagValue)
                );

                // ToByteArray returns an empty array for shapes it cannot convert, so this check
                // also catches an unreadable result.
                if (correctionInfo.Length == 0)
                {
                    log("TryBuildCorrectionInfoTlv: пустой TLV.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log("TryBuildCorrectionInfoTlv EX: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets 1021 to the operator name, or "Кассир" when the name is blank. 1203 is set only
        /// when an INN is present. Any non-zero result or exception is logged and returns false.
        /// </summary>
        private static bool OperatorLogin(AtolFptr10Service svc, string operatorName, string operatorInn, Action<string> log)
        {
            dynamic f = svc.Fptr;
            try
            {
                f.setParam(1021, string.IsNullOrWhiteSpace(operatorName) ? "Кассир" : operatorName);
                if (!string.IsNullOrWhiteSpace(operatorInn))
                    f.setParam(1203, operatorInn);

                int rc = (int)f.operatorLogin();
                if (rc != 0)
                {
                    log($"operatorLogin: {f.errorCode()} {f.errorDescription()}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log("operatorLogin EX: " + ex.Message);
                return false;
            }
        }




        /// <summary>
        /// Registers one driver position per item. Name, price and quantity constants are required.
        /// Tax and sum are set only if their constants resolve. For FFD 1.2 or higher, the
        /// measurement unit, payment object and payment method are added when available. It returns
        /// false on a driver error and lets PaperOutException pass to the caller.
        /// </summary>
        private static bool RegisterCorrectionPositions(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log)
        {
            dynamic f = svc.Fptr;

            try
            {
                // FirstConst tries the names in order, so the commodity name constant is preferred
                // over the position name constant.
                int? pName = FirstConst(svc, "LIBFPTR_PARAM_COMMODITY_NAME", "LIBFPTR_PARAM_POSITION_NAME");
                int? pPrice = FirstConst(svc, "LIBFPTR_PARAM_PRICE");
                int? pQty = FirstConst(svc, "LIBFPTR_PARAM_QUANTITY");
                int? pTax = FirstConst(svc, "LIBFPTR_PARAM_TAX_TYPE");
                int? pSum = FirstConst(svc, "LIBFPTR_PARAM_POSITION_SUM", "LIBFPTR_PARAM_SUM");

                // Мера количества (тег 2108) — передаётся для ФФД ≥ 1.2
                int? pMeasureUnit = req.IsFfd12OrHigher
                    ? FirstConst(svc, "LIBFPTR_PARAM_MEASUREMENT_UNIT")
                    : null;
                // Every position gets the Piece unit. The value is resolved once here, outside the
                // loop.
                int measureUnitValue = req.IsFfd12OrHigher
                    ? ResolveMeasurementUnit(svc, CorrectionMeasurementUnit.Piece)
                    : 0;
                
                // Предмет (1212) и способ (1214) расчёта — передаются для ФФД ≥ 1.2
                int? pPaymentObject = req.IsFfd12OrHigher
                    ? FirstConst(svc, "LIBFPTR_PARAM_PAYMENT_OBJECT")
                    : null;
                int? pPaymentMethod = req.IsFfd12OrHigher
                    ? FirstConst(svc, "LIBFPTR_PARAM_PAYMENT_METHOD")
                    : null;

                // Without these three constants no position can be described, so the method stops
                // before touching the driver.
                if (pName is null || pPrice is null || pQty is null)
                {
                    log("registration: не найдены обязательные константы (NAME/PRICE/QTY).");
                    return false;
                }

                if (req.IsFfd12OrHigher)
                {
                    log(pMeasureUnit.HasValue
                        ? $"ФФД ≥ 1.2: на каждую позицию будет передан LIBFPTR_PARAM_MEASUREMENT_UNIT={measureUnitValue} (IU_PIECE — штука, тег 2108)."
                        : "ФФД ≥ 1.2, но константа LIBFPTR_PARAM_MEASUREMENT_UNIT недоступна — тег 2108 не будет добавлен явно.");
                    log(pPaymentObject.HasValue
                        ? "ФФД ≥ 1.2: на каждую позицию будет передан LIBFPTR_PARAM_PAYMENT_OBJECT (тег 1212)."
                        : "ФФД ≥ 1.2, но константа LIBFPTR_PARAM_PAYMENT_OBJECT недоступна — тег 1212 не будет добавлен явно.");
                    log(pPaymentMethod.HasValue
                        ? "ФФД ≥ 1.2: на каждую позицию будет передан LIBFPTR_PARAM_PAYMENT_METHOD (тег 1214)."
                        : "ФФД ≥ 1.2, но константа LIBFPTR_PARAM_PAYMENT_METHOD недоступна — тег 1214 не будет добавлен явно.");
                }

                // A supplied list keeps only items with Quantity above 0. A null or empty list
                // becomes one position: quantity 1, price = req.Amount, VAT = req.VatType. That
                // line's sum then equals the payment amount. A supplied list whose items all have
                // zero quantity ends up empty and fails below.
                var items = req.Items != null && req.Items.Count > 0
                    ? req.Items.Where(i => i.Quantity > 0).ToList()
                    : new List<CorrectionReceiptPosition>
                    {
                        new()
                        {
                            Name = string.IsNullOrWhiteSpace(req.Description) ? "Коррекция расчета" : req.Description,
                            Quantity = 1,
                            Price = req.Amount,
                            VatType = req.VatType
                        }
                    };

                if (items.Count == 0)
                {
                    log("registration: список позиций пуст.");
                    return false;
                }

                for (int idx = 0; idx < items.Count; idx++)
                {
                    var it = items[idx];
                    var name = string.IsNullOrWhiteSpace(it.Name) ? "Коррекция расчета" : it.Name.Trim();
                    var qty = it.Quantity <= 0 ? 1m : it.Quantity;

                    // All parameters for one position are set before its registration() call, and
                    // each loop pass sets them again.
                    f.setParam(pName.Value, name);

                    // Цена: сначала decimal, при ошибке — double
                    if (!TrySetMoneyParam(f, pPrice.Value, it.Price, $"registration[{idx + 1}]/price", log))
                        return false;

                    // Quantity goes to the driver as a double, not as a decimal.
                    f.setParam(pQty.Value, (double)qty);
                    
                    // Ставка НДС позиции
                    if (pTax.HasValue)
                        f.setParam(pTax.Value, ResolveTaxType(svc, it.VatType));

                    // The sum is price × quantity rounded to 2 places away from zero. For example,
                    // 0.125 × 3 = 0.375 becomes 0.38. A failure here is logged inside
                    // TrySetMoneyParam but does not stop registration.
                    if (pSum.HasValue)
                        TrySetMoneyParam(f, pSum.Value, Math.Round(it.Price * qty, 2, MidpointRounding.AwayFromZero), $"registration[{idx + 1}]/sum", log);

                   
                    // Each of the three optional tags is set in its own try block. A rejected
                    // value is logged, and the position is still registered.
                    if (req.IsFfd12OrHigher && pMeasureUnit.HasValue)
                    {
                        try
                        {
                            f.setParam(pMeasureUnit.Value, measureUnitValue);
                        }
                        catch (Exception exMu)
                        {
                            log($"setParam(MEASUREMENT_UNIT={measureUnitValue}) EX: {exMu.Message}");
                        }
                    }
                    
                    // The enum's integer value is sent as is, with no constant lookup by name.
                    var rawPaymentObject = (int)it.PaymentObject;
                    if (req.IsFfd12OrHigher && pPaymentObject.HasValue)
                    {
                        try
                        {
                            f.setParam(pPaymentObject.Value, rawPaymentObject);
                        }
                        catch (Exception exPo)
                        {
                            log($"setParam(PAYMENT_OBJECT={rawPaymentObject}) EX: {exPo.Message}");
                        }
                    }

                    var rawPaymentMethod = (int)it.PaymentMethod;
                    if (req.IsFfd12OrHigher && pPaymentMethod.HasValue)
                    {
                        try
                        {
                            f.setParam(pPaymentMethod.Value, rawPaymentMethod);
                        }
                        catch (Exception exPm)
                        {
                            log($"setParam(PAYMENT_METHOD={rawPaymentMethod}) EX: {exPm.Message}");
                        }
                    }

                    // Диагностика: что реально отправляется в ККТ для этой позиции
                    var diagSum = Math.Round(it.Price * qty, 2, MidpointRounding.AwayFromZero);
                    log($"Позиция {idx + 1}: {name} | qty={qty:0.###} | price={it.Price:0.00} | sum={diagSum:0.00} | vat={it.VatType} | объект={it.PaymentObject}({rawPaymentObject}) | способ={it.PaymentMethod}({rawPaymentMethod})");

                    // On failure, paper-out is checked first so that it can throw. Otherwise the
                    // driver error is logged and the remaining items are not registered.
                    int rcReg = (int)f.registration();
                    if (rcReg != 0)
                    {
                        ThrowIfPaperOut(f, log, $"registration[{idx + 1}]");
                        log($"registration[{idx + 1}]: {f.errorCode()} {f.errorDescription()}");
                        return false;
                    }
                }

                return true;
            }
            // Paper-out goes on to the caller, which records it as code 44, stage "paper".
            catch (Exception ex) when (ex is not PaperOutException)
            {
                log("registration EX: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a single payment of req.Amount as cash or electronic. The two GetConstInt lookups
        /// sit outside this method's try, so anything they throw reaches the caller's catch.
        /// </summary>
        private static bool Payment(AtolFptr10Service svc, CorrectionReceiptRequest req, Action<string> log)
        {
            dynamic f = svc.Fptr;
            int pType = svc.GetConstInt("LIBFPTR_PARAM_PAYMENT_TYPE");
            int pSum = svc.GetConstInt("LIBFPTR_PARAM_PAYMENT_SUM");

            // Falls back to literal 0 for cash and 1 for electronic when the named constants do
            // not resolve.
            int type = req.PaymentType == CorrectionPaymentType.Cash
                ? svc.TryGetConstInt("LIBFPTR_PT_CASH") ?? 0     
                : svc.TryGetConstInt("LIBFPTR_PT_ELECTRONICALLY") ?? 1;
            try
            {
                f.setParam(pType, type);
               
            }
            catch (Exception ex)
            {
                log("payment/set paymentType EX: " + ex.Message);
                return false;
            }

            if (!TrySetMoneyParam(f, pSum, req.Amount, "payment/set sum", log))
                return false;

            int rc = (int)f.payment();
            if (rc != 0)
            {
                int code = (int)f.errorCode();
                string desc = (string)f.errorDescription();
                // Code 270 is treated as success, and the sequence continues to closeReceipt.
                if (code == 270)
                {
                    log($"payment: {code} {desc} (штатно для этой модели, продолжаю closeReceipt)");
                    return true;
                }

                log($"payment: {code} {desc}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each receipt type tries a correction-specific constant, then a plain one, then another
        /// correction constant, and finally a literal number. The first name that resolves wins.
        /// Values not listed use the sell-correction constant or 7.
        /// </summary>
        private static int ResolveReceiptType(AtolFptr10Service svc, CorrectionReceiptType type)
        {
            return type switch
            {
                
                CorrectionReceiptType.Income =>
                  svc.TryGetConstInt("LIBFPTR_RT_SELL_CORRECTION") ?? svc.TryGetConstInt("LIBFPTR_RT_SELL") ?? svc.TryGetConstInt("LIBFPTR_RT_BUY_CORRECTION") ?? 7,
                CorrectionReceiptType.ReturnIncome =>
                               svc.TryGetConstInt("LIBFPTR_RT_SELL_RETURN_CORRECTION") ?? svc.TryGetConstInt("LIBFPTR_RT_SELL_RETURN") ?? svc.TryGetConstInt("LIBFPTR_RT_SELL_CORRECTION") ?? 8,

                CorrectionReceiptType.Expense =>
                        svc.TryGetConstInt("LIBFPTR_RT_BUY_CORRECTION") ?? svc.TryGetConstInt("LIBFPTR_RT_BUY") ?? svc.TryGetConstInt("LIBFPTR_RT_SELL_CORRECTION") ?? 9,
                CorrectionReceiptType.ReturnExpense =>
                                 svc.TryGetConstInt("LIBFPTR_RT_BUY_RETURN_CORRECTION") ?? svc.TryGetConstInt("LIBFPTR_RT_BUY_RETURN") ?? svc.TryGetConstInt("LIBFPTR_RT_BUY_CORRECTION") ?? 10,

                   _ => svc.TryGetConstInt("LIBFPTR_RT_SELL_CORRECTION") ?? 7
            };
        }

        /// <summary>
        /// Maps the unit to its driver constant name. If the unit is not listed or the name does
        /// not resolve, the enum's own integer value is returned.
        /// </summary>
        private static int ResolveMeasurementUnit(AtolFptr10Service svc, CorrectionMeasurementUnit unit)
        {
            string? key = unit switch
            {
                CorrectionMeasurementUnit.Piece => "LIBFPTR_IU_PIECE",
                CorrectionMeasurementUnit.Gram => "LIBFPTR_IU_GRAM",
                CorrectionMeasurementUnit.Kilogram => "LIBFPTR_IU_KILOGRAM",
                CorrectionMeasurementUnit.Ton => "LIBFPTR_IU_TON",
                CorrectionMeasurementUnit.Centimeter => "LIBFPTR_IU_CENTIMETER",
                CorrectionMeasurementUnit.Decimeter => "LIBFPTR_IU_DECIMETER",
                CorrectionMeasurementUnit.Meter => "LIBFPTR_IU_METER",
                CorrectionMeasurementUnit.SquareCentimeter => "LIBFPTR_IU_SQUARE_CENTIMETER",
                CorrectionMeasurementUnit.SquareDecimeter => "LIBFPTR_IU_SQUARE_DECIMETER",
                CorrectionMeasurementUnit.SquareMeter => "LIBFPTR_IU_SQUARE_METER",
                CorrectionMeasurementUnit.Milliliter => "LIBFPTR_IU_MILLILITER",
                CorrectionMeasurementUnit.Liter => "LIBFPTR_IU_LITER",
                CorrectionMeasurementUnit.CubicMeter => "LIBFPTR_IU_CUBIC_METER",
                CorrectionMeasurementUnit.KilowattHour => "LIBFPTR_IU_KILOWATT_HOUR",
                CorrectionMeasurementUnit.Gkal => "LIBFPTR_IU_GKAL",
                CorrectionMeasurementUnit.Day => "LIBFPTR_IU_DAY",
                CorrectionMeasurementUnit.Hour => "LIBFPTR_IU_HOUR",
                CorrectionMeasurementUnit.Minute => "LIBFPTR_IU_MINUTE",
                CorrectionMeasurementUnit.Second => "LIBFPTR_IU_SECOND",
                CorrectionMeasurementUnit.Kilobyte => "LIBFPTR_IU_KILOBYTE",
                CorrectionMeasurementUnit.Megabyte => "LIBFPTR_IU_MEGABYTE",
                CorrectionMeasurementUnit.Gigabyte => "LIBFPTR_IU_GIGABYTE",
                CorrectionMeasurementUnit.Terabyte => "LIBFPTR_IU_TERABYTE",
                CorrectionMeasurementUnit.OtherUnits => "LIBFPTR_IU_OTHER",
                _ => null
            };

            if (key != null)
            {
                int? resolved = svc.TryGetConstInt(key);
                if (resolved.HasValue)
                    return resolved.Value;
            }

            return (int)unit;
        }

        /// <summary>
        /// Each VAT rate tries its constant name, and some rates also try an underscore spelling,
        /// before a literal fallback. Any rate not listed uses the no-tax constants, then 6.
        /// </summary>
        private static int ResolveTaxType(AtolFptr10Service svc, CorrectionVatType vatType)
        {
            return vatType switch
            {
                CorrectionVatType.Vat0 => svc.TryGetConstInt("LIBFPTR_TAX_VAT0") ?? 0,
                CorrectionVatType.Vat5 => svc.TryGetConstInt("LIBFPTR_TAX_VAT5") ?? svc.TryGetConstInt("LIBFPTR_TAX_VAT_5") ?? 7,
                CorrectionVatType.Vat7 => svc.TryGetConstInt("LIBFPTR_TAX_VAT7") ?? svc.TryGetConstInt("LIBFPTR_TAX_VAT_7") ?? 8,
                CorrectionVatType.Vat10 => svc.TryGetConstInt("LIBFPTR_TAX_VAT10") ?? 2,
                CorrectionVatType.Vat20 => svc.TryGetConstInt("LIBFPTR_TAX_VAT20") ?? 1,
                CorrectionVatType.Vat22 => svc.TryGetConstInt("LIBFPTR_TAX_VAT22") ?? svc.TryGetConstInt("LIBFPTR_TAX_VAT_22") ?? 11,
                CorrectionVatType.Vat105 => svc.TryGetConstInt("LIBFPTR_TAX_VAT105") ?? svc.TryGetConstInt("LIBFPTR_TAX_VAT_105") ?? 9,
                CorrectionVatType.Vat107 => svc.TryGetConstInt("LIBFPTR_TAX_VAT107") ?? svc.TryGetConstInt("LIBFPTR_TAX_VAT_107") ?? 10,
                CorrectionVatType.Vat110 => svc.TryGetConstInt("LIBFPTR_TAX_VAT110") ?? 4,
                CorrectionVatType.Vat120 => svc.TryGetConstInt("LIBFPTR_TAX_VAT120") ?? 5,
                CorrectionVatType.Vat122 => svc.TryGetConstInt("LIBFPTR_TAX_VAT122") ?? svc.TryGetConstInt("LIBFPTR_TAX_VAT_122") ?? 12,
                _ => svc.TryGetConstInt("LIBFPTR_TAX_NO") ?? svc.TryGetConstInt("LIBFPTR_TAX_NONE") ?? 6
            };
        }

        /// <summary>
        /// Tries the amount as a decimal first, then as a double. Only when both throw does it log
        /// both messages under the given stage and return false.
        /// </summary>
        private static bool TrySetMoneyParam(dynamic f, int paramId, decimal amount, string stage, Action<string> log)
        {
            try
            {
                f.setParam(paramId, amount);
                return true;
            }
            catch (Exception exDec)
            {
                try
                {
                    f.setParam(paramId, (double)amount);
                    return true;
                }
                catch (Exception exDbl)
                {
                    log($"{stage} EX: {exDbl.Message} (decimal err: {exDec.Message})");
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the first name that resolves. Argument order sets the preference, and null means
        /// none resolved.
        /// </summary>
        private static int? FirstConst(AtolFptr10Service svc, params string[] names)
        {
            foreach (var n in names)
            {
                int? v = svc.TryGetConstInt(n);
                if (v.HasValue) return v.Value;
            }

            return null;
        }

        /// <summary>
        /// checkDocumentClosed is looked up by reflection. If found, it is called up to 40 times
        /// with 100 ms pauses, about 4 seconds, stopping when it returns 0. The result comes from
        /// the document-closed parameter: read as a bool, then as an int. If neither read works,
        /// the result is whether a receipt-state query succeeds. Any exception logs and returns
        /// false.
        /// </summary>
        private static bool WaitDocumentClosed(AtolFptr10Service svc, Action<string> log)
        {
            dynamic f = svc.Fptr;
            try
            {
                dynamic checkMethod = f.GetType().GetMethod("checkDocumentClosed");
                if (checkMethod != null)
                {
                    for (int i = 0; i < 40; i++)
                    {
                        if (Convert.ToInt32(checkMethod.Invoke(f, null)) == 0)
                            break;

                        Thread.Sleep(100);
                    }
                }

                int? pDocClosed = svc.TryGetConstInt("LIBFPTR_PARAM_DOCUMENT_CLOSED");
                if (pDocClosed.HasValue)
                {
                    try
                    {
                        dynamic getParamBool = f.GetType().GetMethod("getParamBool");
                        if (getParamBool != null)
                        {
                            // Only a real bool is accepted. Any other result falls through to the
                            // int read.
                            object invokeObj = getParamBool.Invoke(f, new object[] { pDocClosed.Value });
                            if (invokeObj is bool closedFlag)
                                return closedFlag;
                        }
                    }
                    catch
                    {
                        // fallback to int-based reading below
                    }

                    try
                    {
                        return (int)f.getParamInt(pDocClosed.Value) != 0;
                    }
                    catch
                    {
                        // fallback to receipt state query below
                    }
                }

                // Reached when the closed-flag constant is missing or both reads threw. It returns
                // true whenever queryData succeeds, without reading the returned state.
                int pData = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                int dtState = svc.GetConstInt("LIBFPTR_DT_RECEIPT_STATE");
                f.setParam(pData, dtState);

                if ((int)f.queryData() != 0)
                {
                    log($"DT_RECEIPT_STATE queryData: {f.errorCode()} {f.errorDescription()}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                log("WaitDocumentClosed EX: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A byte[] is returned as is. Any other Array is converted element by element, and a value
        /// outside 0–255 or a non-numeric element yields an empty array. Other shapes also give an
        /// empty array.
        /// </summary>
        private static byte[] ToByteArray(object comByteArray)
        {
            if (comByteArray is byte[] b)
                return b;

            if (comByteArray is Array arr)
            {
                try
                {
                    return arr.Cast<object>()
                        .Select(x => Convert.ToByte(x))
                        .ToArray();
                }
                catch
                {
                    return Array.Empty<byte>();
                }
            }

            return Array.Empty<byte>();
        }

        /// <summary>
        /// Acts only for return receipt types and the listed driver codes. It replaces the reported
        /// error with a message that advises re-registering the register on FFD 1.2 or higher,
        /// appends the driver text when present, and suffixes the stage. For example, "openReceipt"
        /// becomes "openReceipt:returnCorrection". It must run after CaptureLastError.
        /// </summary>
        private static void TryApplyReturnCorrectionHint(
    AtolFptr10Service svc,
    CorrectionReceiptRequest req,
    Action<string> log,
    string stage)
        {
            if (req.ReceiptType != CorrectionReceiptType.ReturnIncome
                && req.ReceiptType != CorrectionReceiptType.ReturnExpense)
                return;

            int code = svc.LastErrorCode;

            // Ошибки, типичные для отказа ККТ на возвратах в чеке коррекции
            if (code != 11 && code != 12 && code != 48 && code != 89 && code != 190 && code != 225 && code != 413)
                return;

            string opName = req.ReceiptType == CorrectionReceiptType.ReturnIncome
                ? "Возврат прихода"
                : "Возврат расхода";

            var rawErr = svc.LastErrorText ?? "";

            // The :000 format pads the code to three digits, so 48 prints as 048.
            var msg = $"Ошибка ККМ {code:000}: «{opName}» в чеке коррекции не поддерживается "
                      + "текущей регистрацией ККМ. Необходимо выполнить перерегистрацию ККМ с переходом на ФФД ≥ 1.2 и затем повторить отправку.";

            if (!string.IsNullOrWhiteSpace(rawErr))
                msg += " (Драйвер: " + rawErr + ")";

            svc.LastErrorOverride = msg;
            svc.LastErrorStage = stage + ":returnCorrection";

            log($"⚠️ {stage}({opName}): код {code} — рекомендация: перерегистрация ККМ на ФФД ≥ 1.2.");
        }

        /// <summary>
        /// Reads the error state left by the last driver call, so it is only meaningful right after
        /// a failed call. A paper-out is detected by code 44, 76 or 77, or by a description
        /// containing "бумаг" or "paper" in any case. It then cancels the receipt and throws.
        /// </summary>
        private static void ThrowIfPaperOut(dynamic f, Action<string> log, string stage)
        {
            int code = (int)f.errorCode();
            string desc = (string)f.errorDescription() ?? "";

            bool paperOut = code == 44
                            || code == 76
                            || code == 77
                            || desc.IndexOf("бумаг", StringComparison.OrdinalIgnoreCase) >= 0
                            || desc.IndexOf("paper", StringComparison.OrdinalIgnoreCase) >= 0;

            if (paperOut)
            {
                log($"Нет бумаги [{stage}]: {code} {desc}");
                CancelReceiptSafe(f, log, "paper out");
                throw new PaperOutException("Нет бумаги в ККМ: " + desc);
            }
        }

        /// <summary>
        /// Never throws: every failure is only logged, and callers cannot tell whether the cancel
        /// worked. Code 81, logged as "already closed", is reported separately. It serves both as
        /// cleanup before opening and after failures.
        /// </summary>
        private static void CancelReceiptSafe(dynamic f, Action<string> log, string reason)
        {
            try
            {
                int rc = (int)f.cancelReceipt();
                if (rc == 0)
                {
                    log("cancelReceipt: OK (" + reason + ")");
                    return;
                }

                int code = (int)f.errorCode();
                string desc = (string)(f.errorDescription() ?? string.Empty);

                if (code == 81)
                {
                    log("cancelReceipt: документ уже закрыт (" + reason + ")");
                    return;
                }

                log($"cancelReceipt: {code} {desc} ({reason})");
            }
            catch (Exception ex)
            {
                log("cancelReceipt EX (" + reason + "): " + ex.Message);
            }
        }
    }
}
