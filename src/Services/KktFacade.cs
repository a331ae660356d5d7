/*
 * Connects to a ККТ device through AtolFptr10Service and builds KktSnapshot objects for display by
 * running a fixed sequence of device reads. Connecting by IP or COM port first clears any
 * remembered device state. On success it saves the connection details to the app settings, then
 * fills a snapshot through FillSnapshotAfterConnect. RefreshShiftAsync runs the same read sequence
 * on the live connection without clearing state. That lets StabilizeState carry the last good
 * status, fatal and ФН values across up to three failed reads in a row. Shift, report and
 * correction operations first check the connection, then make a blocking call on the thread pool,
 * and shift operations finish with a refresh.
 */
using System;
using System.Threading.Tasks;
using EvvoDex.Models;

namespace EvvoDex.Services
{
    /// <summary>
    /// Facade over AtolFptr10Service/KktChecks.
    /// Оператор фиксирован: «системный администратор». ИНН берём ТОЛЬКО с ККТ.
    /// </summary>
    public sealed class KktFacade : IDisposable
    {
        private const string FixedOperatorName = "системный администратор";

        /// <summary>
        /// The single driver connection behind every operation here; Dispose disposes it, and
        /// callers reaching it through Service share the same connection.
        /// </summary>
        private readonly AtolFptr10Service _svc = new AtolFptr10Service();
        /// <summary>
        /// Loaded and saved again on each successful connect, so fields not set here keep their
        /// stored values.
        /// </summary>
        private readonly AppSettingsStore _settings = new AppSettingsStore(AppIdentity.DataFolder);

        /// <summary>
        /// Last snapshots in which the matching group of reads succeeded. StabilizeState copies
        /// from them; a snapshot that only received carried values is never stored here.
        /// </summary>
        private KktSnapshot? _lastStatus;
        private KktSnapshot? _lastFatal;
        private KktSnapshot? _lastFnInfo;

        /// <summary>
        /// Count of failed reads in a row for each group since its last success; a success resets
        /// the count to 0.
        /// </summary>
        private int _statusMiss;
        private int _fatalMiss;
        private int _fnInfoMiss;
        /// <summary>
        /// How many failed reads in a row may reuse the last good values before the snapshot shows
        /// its own unfilled fields.
        /// </summary>
        private const int MaxStateCarry = 3;

        public AtolFptr10Service Service => _svc;

        public void Dispose() => _svc.Dispose();

        /// <summary>
        /// Called before every connect and after disconnect, so values from an earlier device or
        /// session are never carried into a new one.
        /// </summary>
        private void ForgetDeviceState()
        {
            _svc.ResetLastError();
            _lastStatus = _lastFatal = _lastFnInfo = null;
            _statusMiss = _fatalMiss = _fnInfoMiss = 0;
        }

        /// <summary>
        /// Handles three independent groups: the status group keyed on StatusReadOk, the fatal
        /// group keyed on FatalReadOk, and the ФН info group keyed on the caller's flag. For
        /// example, if the status read fails on three refreshes in a row, the counter goes 1, 2, 3
        /// and each snapshot gets the last good values. On the fourth failure the counter reaches 4
        /// and nothing is copied. If no good snapshot exists yet, nothing is copied and the counter
        /// does not move.
        /// </summary>
        private void StabilizeState(KktSnapshot snap, bool fnInfoRead)
        {
            // Stamped as now, but replaced below with the last good read time when status values
            // are carried, so the time shows how old the shown data is.
            snap.ReadAt = DateTime.Now;

            if (snap.StatusReadOk)
            {
                _lastStatus = snap;
                _statusMiss = 0;
            }
            else if (_lastStatus is { } prev)
            {
                _statusMiss++;
                if (_statusMiss <= MaxStateCarry)
                {
                    // Runs only on a carried miss, so the displayed values keep their original
                    // read time.
                    snap.ReadAt = prev.ReadAt;

                    // IsBlocked already comes from ReadModelSerial, so only a null value here is
                    // replaced; every other status field is overwritten with the previous value.
                    snap.IsBlocked        = snap.IsBlocked        ?? prev.IsBlocked;

                    snap.KktFiscal        = prev.KktFiscal;
                    snap.FnFiscal         = prev.FnFiscal;
                    snap.FnPresent        = prev.FnPresent;
                    snap.FnInvalid        = prev.FnInvalid;

                    snap.PaperPresent     = prev.PaperPresent;
                    snap.PaperNearEnd     = prev.PaperNearEnd;
                    snap.CoverOpened      = prev.CoverOpened;
                    snap.PrinterConnectionLost = prev.PrinterConnectionLost;
                    snap.PrinterError     = prev.PrinterError;
                    snap.CutError         = prev.CutError;
                    snap.PrinterOverheat  = prev.PrinterOverheat;

                    snap.KktDateTime      = prev.KktDateTime;
                    snap.KktDateTimeReadAt= prev.KktDateTimeReadAt;
                    snap.HasOpenDocument  = prev.HasOpenDocument;
                }
            }

            // Same carry rule for fatal errors and the RTC fault, using a separate counter.
            if (snap.FatalReadOk)
            {
                _lastFatal = snap;
                _fatalMiss = 0;
            }
            else if (_lastFatal is { } pf)
            {
                _fatalMiss++;
                if (_fatalMiss <= MaxStateCarry)
                {
                    snap.FatalErrors = pf.FatalErrors;
                    snap.RtcFault    = pf.RtcFault;
                }
            }

            // The caller passes whether TryReadFnInfo returned data, because the snapshot has no
            // success flag of its own for this group.
            if (fnInfoRead)
            {
                _lastFnInfo = snap;
                _fnInfoMiss = 0;
            }
            else if (_lastFnInfo is { } pn)
            {
                _fnInfoMiss++;
                if (_fnInfoMiss <= MaxStateCarry)
                {
                    snap.FnState            = pn.FnState;
                    snap.FnFlags            = pn.FnFlags;
                    snap.FnNeedReplacement  = pn.FnNeedReplacement;
                    snap.FnResourceExhausted= pn.FnResourceExhausted;
                    snap.FnMemoryOverflow   = pn.FnMemoryOverflow;
                    snap.FnOfdTimeout       = pn.FnOfdTimeout;
                    snap.FnCriticalError    = pn.FnCriticalError;
                }
            }
        }

        /// <summary>
        /// Device state is cleared before the attempt, so a failed connect also drops values
        /// carried from earlier. The blocking driver connect runs on the thread pool. On failure a
        /// disconnected snapshot is returned and settings are not saved. On success the address,
        /// port and mode "IP" are stored before the full read sequence runs.
        /// </summary>
        public async Task<KktSnapshot> ConnectByIpAsync(Action<string> log, string ipAddress, int port)
        {
            KktSnapshot snap = new KktSnapshot();
            ForgetDeviceState();

            bool ok = await Task.Run(() => _svc.ConnectByIp(log, ipAddress, port));
            if (!ok)
            {
                snap.IsConnected = false;
                snap.StatusText = "Не удалось подключиться";
                snap.OperatorInfoText = "Оператор: системный администратор | Подключение по IP не удалось";
                return snap;
            }

            // Load, change, then save, so COM settings and the blacklist survive an IP connection.
            var s = _settings.Load();
            s.LastIpAddress = ipAddress;
            s.LastIpPort = port;
            s.LastConnectionMode = "IP";
            _settings.Save(s);

            return await FillSnapshotAfterConnect(snap, log);
        }

        /// <summary>
        /// The COM port that was saved before the last ConnectAsync call. It is set before the
        /// connect attempt, so it holds a value even when the search fails.
        /// </summary>
        public string? LastSearchSavedPort { get; private set; }

        /// <summary>
        /// Passes the saved COM port, a fixed 115200 baud and the saved blacklist to AutoConnect. A
        /// failed search returns a disconnected snapshot and saves nothing.
        /// </summary>
        public async Task<KktSnapshot> ConnectAsync(Action<string> log)
        {
            KktSnapshot snap = new KktSnapshot();
            AppSettings s = _settings.Load();
            LastSearchSavedPort = s.LastComPort;
            ForgetDeviceState();

            bool ok = await Task.Run(() =>
                _svc.AutoConnect(log, s.LastComPort, 115200, s.ComBlacklist));
            if (!ok)
            {
                snap.IsConnected = false;
                snap.StatusText = "Не найдено";
                snap.OperatorInfoText = "Оператор: системный администратор | ИНН с ККТ не прочитан";
                return snap;
            }
            // Stores the port and baud the service actually connected on, which may differ from
            // the saved values passed in, together with mode "USB".
            s.LastComPort = _svc.ConnectedComPort;
            s.LastBaud = _svc.ConnectedBaudRate.ToString();
            s.LastConnectionMode = "USB";
            _settings.Save(s);

            return await FillSnapshotAfterConnect(snap, log);
        }

        /// <summary>
        /// Reads run one at a time, each awaited on the thread pool, so only one driver call is
        /// active at once. Missing text values are set to "-", and later fallbacks test for "-" or
        /// blank. StabilizeState is called after the ФН info read and KktStatusReader.Fill, so it
        /// judges what those reads wrote into the snapshot. Reads after it are never carried.
        /// </summary>
        private async Task<KktSnapshot> FillSnapshotAfterConnect(KktSnapshot snap, Action<string> log)
        {
            snap.IsConnected = true;
            snap.StatusText = "Подключено";
            // A null port is shown as "-".
            snap.ComPort = _svc.ConnectedComPort ?? "-";
            snap.Baud = _svc.ConnectedBaudRate.ToString();

            (string model, string sn, bool? blocked) = await Task.Run(
                () => KktChecks.ReadModelSerial(_svc, log));
            snap.ModelName = model;
            snap.SerialNumber = sn;
            snap.IsBlocked = blocked;

            // 1062 1018 1048 1017 1046 1009 1187 1189 1190 1290 bit8 1207
            try
            {
                // The extended registration read is the main source for ИНН, organisation, ОФД,
                // address and ФФД fields. If it throws, the exception is logged and these fields
                // keep their defaults, so the fallbacks below can fill ИНН and the registration
                // number.
                var rr = await Task.Run(() => new KktRegistrationReader(_svc.Fptr, log)
                                 .TryReadRegistrationExtended());
                snap.Inn = rr.Inn ?? "-";
                snap.OrgName = rr.OrgName ?? "-";
                snap.KktRegNumber = rr.KktRegNumber ?? "-";
                snap.TaxSystems = rr.TaxSystemsText ?? "-";
                // FN_NUMBER from the same sub ext.
                if (!string.IsNullOrWhiteSpace(rr.FnNumber)) snap.FnNumber = rr.FnNumber;
                snap.OfdInn = rr.OfdInn ?? "-";
                snap.OfdName = rr.OfdName ?? "-";
                snap.RetailAddress = rr.RetailAddress ?? "-";
                snap.PlaceOfSettlement = rr.PlaceOfSettlement ?? "-";
                snap.FfdNumber = rr.FfdNumberText ?? "-";
                snap.FfdKkt = rr.FfdKktText ?? "-";
                snap.FfdFn = rr.FfdFnText ?? "-";
                snap.MarkingEnabled = rr.MarkingEnabledText ?? "-";
                snap.ExciseEnabled = rr.ExciseEnabledText ?? "-";
                snap.TaxSystems = rr.TaxSystemsText ?? "-";

                // Logs the values as stored, including "-" for fields the read did not return.
                log($"СНО (1062): {snap.TaxSystems}");
                log($"ИНН (1018): {snap.Inn}");
                log($"Организация (1048): {snap.OrgName}");
                log($"ОФД ИНН (1017): {snap.OfdInn}");
                log($"ОФД (1046): {snap.OfdName}");
                log($"Адрес расчётов (1009): {snap.RetailAddress}");
                log($"Место расчётов (1187): {snap.PlaceOfSettlement}");
                log($"ФФД (1209): {snap.FfdNumber} | ФФД ККТ(1189): {snap.FfdKkt} | ФФД ФН(1190): {snap.FfdFn}");
                log($"Маркировка (1290 bit8): {snap.MarkingEnabled} | Подакцизные (1207): {snap.ExciseEnabled}");
            }
            catch (Exception ex)
            {
                log($"FN read EXT EX: {ex.Message}");
            }

            // Finalize 1018
            if (snap.Inn == "-" || string.IsNullOrWhiteSpace(snap.Inn))
            {
                // Second source for ИНН, used only when the registration read gave none; a blank
                // result is stored as "-".
                string? inn = await Task.Run(() => KktChecks.TryReadInn(_svc, log));
                snap.Inn = string.IsNullOrWhiteSpace(inn) ? "-" : inn!;
            }
            // The operator text names the ИНН only when a real value was read; "-" or blank gives
            // the "not read" wording.
            snap.OperatorInfoText = (snap.Inn == "-" || string.IsNullOrWhiteSpace(snap.Inn))
                ? "Оператор: системный администратор | ИНН с ККТ не прочитан"
                : "Оператор: системный администратор | ИНН (ККТ): " + snap.Inn;

            // ApplyShift turns the shift state into display text and the CanOpenShift and expiry
            // flags.
            ShiftState st = await Task.Run(() => KktChecks.CheckShift(_svc, log));
            ApplyShift(st, snap);

            // A null result means the read failed; the validity fields then keep their defaults
            // and are not carried.
            KktChecks.FnValidityData? fnv = await Task.Run(() => KktChecks.TryReadFnValidity(_svc, log));
            if (fnv != null)
            {
                snap.FnValidTo = fnv.ValidTo;
                snap.FnRegistrationsCount = fnv.RegistrationsCount;
                snap.FnRegistrationsRemain = fnv.RegistrationsRemain;
            }

            // The result is copied into the snapshot and also decides below whether the ФН group
            // counts as read.
            KktChecks.FnInfoData? fnInfo = await Task.Run(() => KktChecks.TryReadFnInfo(_svc, log));
            if (fnInfo != null)
            {
                snap.FnState = fnInfo.State;
                snap.FnFlags = fnInfo.RawFlags;
                snap.FnNeedReplacement = fnInfo.NeedReplacement;
                snap.FnResourceExhausted = fnInfo.ResourceExhausted;
                snap.FnMemoryOverflow = fnInfo.MemoryOverflow;
                snap.FnOfdTimeout = fnInfo.OfdTimeout;
                snap.FnCriticalError = fnInfo.CriticalError;
            }

            // Fills the status and fatal fields, which StabilizeState checks on the next line.
            await Task.Run(() => KktStatusReader.Fill(_svc, snap, log));

            StabilizeState(snap, fnInfoRead: fnInfo != null);

            snap.FnDaysLeft = await Task.Run(() => KktChecks.TryReadFnDaysLeft(_svc, log));
            // A direct read wins. If it returns null, the number from the registration read is
            // kept, or "-" when that was blank too.
            snap.FnNumber = await Task.Run(() => KktChecks.TryReadFnNumber(_svc, log)) ?? (string.IsNullOrWhiteSpace(snap.FnNumber) ? "-" : snap.FnNumber);
            snap.ShiftNumber = await Task.Run(() => KktChecks.TryReadShiftNumber(_svc, log));

            snap.ShiftOpenedAt = await Task.Run(() => KktChecks.TryReadShiftOpenedAt(_svc, log));
            KktChecks.ShiftTotals? tot = await Task.Run(() => KktChecks.TryReadShiftTotals(_svc, log));
            if (tot != null)
            {
                snap.ShiftRevenue = tot.Revenue;
                snap.ShiftReceiptCount = tot.ReceiptCount;
                snap.ShiftCashSum = tot.CashSum;
            }
            KktChecks.OfdExchangeStatusData? ofdStatus = await Task.Run(
                () => KktChecks.TryReadOfdExchangeStatus(_svc, log));
            if (ofdStatus != null)
            {
                snap.OfdExchangeStatusBits = ofdStatus.ExchangeStatusBits;
                snap.OfdUnsentDocumentsCount = ofdStatus.UnsentDocumentsCount;
                snap.OfdFirstUnsentDocumentNumber = ofdStatus.FirstUnsentDocumentNumber;
                snap.OfdFirstUnsentDateTime = ofdStatus.FirstUnsentDocumentDateTime;
                snap.OfdLastSuccessfulOkp = ofdStatus.LastSuccessfulOkpDateTime;
                snap.OfdMessageRead = ofdStatus.OfdMessageRead;
                snap.OfdHasConnection = ofdStatus.TransportConnected;
                // When the unsent count is known it decides the flag: a count of 0 gives false
                // even if HasDataToSend is true. Only a missing count falls back to HasDataToSend.
                snap.OfdHasUnsent = ofdStatus.UnsentDocumentsCount.HasValue ? ofdStatus.UnsentDocumentsCount > 0 : ofdStatus.HasDataToSend;
            }

            (bool? hasUnsent, bool? hasConn) ofdState = await Task.Run(
                () => KktChecks.TryReadOfdState(_svc, log));
            // The older state read fills only the values the exchange status left null, so the
            // exchange status read wins whenever it returned a value.
            if (!snap.OfdHasUnsent.HasValue) snap.OfdHasUnsent = ofdState.hasUnsent;
            if (!snap.OfdHasConnection.HasValue) snap.OfdHasConnection = ofdState.hasConn;
            // A null result leaves all error fields at their defaults.
            KktChecks.OfdExchangeErrorsData? ofdErrors = await Task.Run(
                () => KktChecks.TryReadOfdExchangeErrors(_svc, log));
            if (ofdErrors != null)
            {
                snap.OfdLastSuccessfulConnection = ofdErrors.LastSuccessfulConnectionDateTime;
                snap.OfdNetworkErrorCode = ofdErrors.NetworkErrorCode;
                snap.OfdNetworkErrorText = ofdErrors.NetworkErrorText;
                snap.OfdErrorCode = ofdErrors.OfdErrorCode;
                snap.OfdErrorText = ofdErrors.OfdErrorText;
                snap.FnErrorCode = ofdErrors.FnErrorCode;
                snap.FnErrorText = ofdErrors.FnErrorText;
                snap.OfdErrorDocumentNumber = ofdErrors.DocumentNumber;
                snap.OfdErrorCommandCode = ofdErrors.CommandCode;
                snap.OfdDataForSendIsEmpty = ofdErrors.DataForSendIsEmpty;
            }

            // Second source for the registration number, used only when the registration read gave
            // none; a blank result is stored as "-".
            if (string.IsNullOrWhiteSpace(snap.KktRegNumber) || snap.KktRegNumber == "-")
            {
                string? kktReg = await Task.Run(() => KktChecks.TryReadRegistrationNumber(_svc, log));
                snap.KktRegNumber = string.IsNullOrWhiteSpace(kktReg) ? "-" : kktReg!;
            }

            return snap;
        }

        /// <summary>
        /// Returns a new snapshot rather than changing the last one, and leaves saved connection
        /// settings untouched, so the next connect can still use them.
        /// </summary>
        public KktSnapshot Disconnect(Action<string> log)
        {
            log("=== UI: DISCONNECT CLICK ===");
            _svc.Disconnect();
            ForgetDeviceState();

            return new KktSnapshot
            {
                IsConnected = false,
                StatusText = "Отключено",
                OperatorInfoText = "Оператор: системный администратор",
            };
        }

        /// <summary>
        /// Repeats the read sequence of FillSnapshotAfterConnect on the existing connection without
        /// clearing remembered state, so StabilizeState can carry values over brief read failures.
        /// Unlike the connect path it does not log the registration fields. Shift open and close
        /// also call it to rebuild the snapshot after their driver call.
        /// </summary>
        public async Task<KktSnapshot> RefreshShiftAsync(Action<string> log)
        {
            KktSnapshot snap = new KktSnapshot
            {
                IsConnected = _svc.IsConnected,
                StatusText = _svc.IsConnected ? "Подключено" : "Не подключено",
                ComPort = _svc.ConnectedComPort ?? "-",
                Baud = _svc.ConnectedBaudRate.ToString(),
                OperatorInfoText = "Оператор: системный администратор",
            };

            // With no connection only the connection fields are returned and no device reads are
            // made.
            if (!_svc.IsConnected)
            {
                return snap;
            }

            (string model, string sn, bool? blocked) = await Task.Run(
                () => KktChecks.ReadModelSerial(_svc, log));
            snap.ModelName = model;
            snap.SerialNumber = sn;
            snap.IsBlocked = blocked;

            try
            {
                var rr = await Task.Run(() => new KktRegistrationReader(_svc.Fptr, log)
                                 .TryReadRegistrationExtended());
                snap.Inn = rr.Inn ?? "-";
                snap.OrgName = rr.OrgName ?? "-";
                snap.KktRegNumber = rr.KktRegNumber ?? "-";
                snap.TaxSystems = rr.TaxSystemsText ?? "-";
                snap.OfdInn = rr.OfdInn ?? "-";
                snap.OfdName = rr.OfdName ?? "-";
                snap.RetailAddress = rr.RetailAddress ?? "-";
                snap.PlaceOfSettlement = rr.PlaceOfSettlement ?? "-";
                snap.FfdNumber = rr.FfdNumberText ?? "-";
                snap.FfdKkt = rr.FfdKktText ?? "-";
                snap.FfdFn = rr.FfdFnText ?? "-";
                snap.MarkingEnabled = rr.MarkingEnabledText ?? "-";
                snap.ExciseEnabled = rr.ExciseEnabledText ?? "-";
                // Taken only when non-blank; the direct ФН number read below can still replace it.
                if (!string.IsNullOrWhiteSpace(rr.FnNumber)) snap.FnNumber = rr.FnNumber;
            }
            catch (Exception ex)
            {
                log($"FN read EXT EX: {ex.Message}");
            }

            // Same ИНН fallback and "-" rule as on the connect path.
            if (snap.Inn == "-" || string.IsNullOrWhiteSpace(snap.Inn))
            {
                string? inn = await Task.Run(() => KktChecks.TryReadInn(_svc, log));
                snap.Inn = string.IsNullOrWhiteSpace(inn) ? "-" : inn!;
            }
            snap.OperatorInfoText = (snap.Inn == "-" || string.IsNullOrWhiteSpace(snap.Inn))
                ? "Оператор: системный администратор | ИНН с ККТ не прочитан"
                : "Оператор: системный администратор | ИНН (ККТ): " + snap.Inn;

            ShiftState st = await Task.Run(() => KktChecks.CheckShift(_svc, log));
            ApplyShift(st, snap);

            KktChecks.FnValidityData? fnv = await Task.Run(() => KktChecks.TryReadFnValidity(_svc, log));
            if (fnv != null)
            {
                snap.FnValidTo = fnv.ValidTo;
                snap.FnRegistrationsCount = fnv.RegistrationsCount;
                snap.FnRegistrationsRemain = fnv.RegistrationsRemain;
            }

            KktChecks.FnInfoData? fnInfo = await Task.Run(() => KktChecks.TryReadFnInfo(_svc, log));
            if (fnInfo != null)
            {
                snap.FnState = fnInfo.State;
                snap.FnFlags = fnInfo.RawFlags;
                snap.FnNeedReplacement = fnInfo.NeedReplacement;
                snap.FnResourceExhausted = fnInfo.ResourceExhausted;
                snap.FnMemoryOverflow = fnInfo.MemoryOverflow;
                snap.FnOfdTimeout = fnInfo.OfdTimeout;
                snap.FnCriticalError = fnInfo.CriticalError;
            }

            await Task.Run(() => KktStatusReader.Fill(_svc, snap, log));

            // Called after the ФН info read and the status fill, as on the connect path, so it
            // judges the flags those reads left.
            StabilizeState(snap, fnInfoRead: fnInfo != null);

            snap.FnDaysLeft = await Task.Run(() => KktChecks.TryReadFnDaysLeft(_svc, log));
            // The direct read wins; if it returns null, the registration-read number or "-" is
            // kept.
            snap.FnNumber = await Task.Run(() => KktChecks.TryReadFnNumber(_svc, log)) ?? (string.IsNullOrWhiteSpace(snap.FnNumber) ? "-" : snap.FnNumber);
            snap.ShiftNumber = await Task.Run(() => KktChecks.TryReadShiftNumber(_svc, log));
            snap.ShiftOpenedAt = await Task.Run(() => KktChecks.TryReadShiftOpenedAt(_svc, log));
            KktChecks.ShiftTotals? tot = await Task.Run(() => KktChecks.TryReadShiftTotals(_svc, log));
            if (tot != null)
            {
                snap.ShiftRevenue = tot.Revenue;
                snap.ShiftReceiptCount = tot.ReceiptCount;
                snap.ShiftCashSum = tot.CashSum;
            }
            KktChecks.OfdExchangeStatusData? ofdStatus = await Task.Run(
                () => KktChecks.TryReadOfdExchangeStatus(_svc, log));
            if (ofdStatus != null)
            {
                snap.OfdExchangeStatusBits = ofdStatus.ExchangeStatusBits;
                snap.OfdUnsentDocumentsCount = ofdStatus.UnsentDocumentsCount;
                snap.OfdFirstUnsentDocumentNumber = ofdStatus.FirstUnsentDocumentNumber;
                snap.OfdFirstUnsentDateTime = ofdStatus.FirstUnsentDocumentDateTime;
                snap.OfdLastSuccessfulOkp = ofdStatus.LastSuccessfulOkpDateTime;
                snap.OfdMessageRead = ofdStatus.OfdMessageRead;
                snap.OfdHasConnection = ofdStatus.TransportConnected;
                // A known unsent count decides the flag; only a missing count falls back to
                // HasDataToSend.
                snap.OfdHasUnsent = ofdStatus.UnsentDocumentsCount.HasValue ? ofdStatus.UnsentDocumentsCount > 0 : ofdStatus.HasDataToSend;
            }

            (bool? hasUnsent, bool? hasConn) ofdState = await Task.Run(
                () => KktChecks.TryReadOfdState(_svc, log));
            // Fills only the values the exchange status read left null.
            if (!snap.OfdHasUnsent.HasValue) snap.OfdHasUnsent = ofdState.hasUnsent;
            if (!snap.OfdHasConnection.HasValue) snap.OfdHasConnection = ofdState.hasConn;

            KktChecks.OfdExchangeErrorsData? ofdErrors = await Task.Run(
                () => KktChecks.TryReadOfdExchangeErrors(_svc, log));
            if (ofdErrors != null)
            {
                snap.OfdLastSuccessfulConnection = ofdErrors.LastSuccessfulConnectionDateTime;
                snap.OfdNetworkErrorCode = ofdErrors.NetworkErrorCode;
                snap.OfdNetworkErrorText = ofdErrors.NetworkErrorText;
                snap.OfdErrorCode = ofdErrors.OfdErrorCode;
                snap.OfdErrorText = ofdErrors.OfdErrorText;
                snap.FnErrorCode = ofdErrors.FnErrorCode;
                snap.FnErrorText = ofdErrors.FnErrorText;
                snap.OfdErrorDocumentNumber = ofdErrors.DocumentNumber;
                snap.OfdErrorCommandCode = ofdErrors.CommandCode;
                snap.OfdDataForSendIsEmpty = ofdErrors.DataForSendIsEmpty;
            }

            // Falls back to the direct registration number read only when the registration read
            // gave none.
            if (string.IsNullOrWhiteSpace(snap.KktRegNumber) || snap.KktRegNumber == "-")
            {
                string? kktReg = await Task.Run(() => KktChecks.TryReadRegistrationNumber(_svc, log));
                snap.KktRegNumber = string.IsNullOrWhiteSpace(kktReg) ? "-" : kktReg!;
            }

            return snap;
        }

        /// <summary>
        /// The refresh runs whether or not the open succeeded, so the shift fields show the
        /// device's real state. StatusText reports only the return value of the open call.
        /// </summary>
        public async Task<KktSnapshot> OpenShiftIfClosedAsync(Action<string> log)
        {
            if (!_svc.IsConnected)
            {
                return new KktSnapshot { IsConnected = false, StatusText = "Не подключено" };
            }

            bool ok = await Task.Run(() => KktChecks.OpenShiftIfClosed(_svc, log));
            KktSnapshot snap = await RefreshShiftAsync(log);
            snap.StatusText = ok ? "Смена открыта" : "Не удалось открыть смену";
            return snap;
        }

        /// <summary>
        /// The result text is based on a fresh CheckShift after the refresh, not on the driver's
        /// return value. For example, a driver error with the shift found Closed still shows "Смена
        /// закрыта", and the error is only logged. The electronically flag is passed through to
        /// KktChecks.CloseShift.
        /// </summary>
        public async Task<KktSnapshot> CloseShiftAndRefreshAsync(Action<string> log, bool electronically = false)
        {
            if (!_svc.IsConnected)
            {
                return new KktSnapshot { IsConnected = false, StatusText = "Не подключено" };
            }

            bool closeCallOk = await Task.Run(() => KktChecks.CloseShift(_svc, log, electronically));
            KktSnapshot snap = await RefreshShiftAsync(log);
            ShiftState st = await Task.Run(() => KktChecks.CheckShift(_svc, log));
            bool isClosed = st == ShiftState.Closed;

            if (!closeCallOk)
            {
                log("CloseShift: метод драйвера вернул ошибку, проверяю фактическое состояние...");
            }

            if (!isClosed)
            {
                log("❌ После закрытия смена всё ещё не в состоянии CLOSED.");
            }

            snap.StatusText = isClosed ? "Смена закрыта" : "Не удалось закрыть смену";
            return snap;
        }

        /// <summary>
        /// With no connection the call logs and returns false without touching the driver;
        /// otherwise the blocking call runs on the thread pool and its result is returned. The two
        /// print methods below follow the same pattern.
        /// </summary>
        public async Task<bool> PrintLastDocumentCopyAsync(Action<string> log)
        {
            if (!_svc.IsConnected)
            {
                log("PrintLastDocumentCopyAsync: не подключено к ККТ.");
                return false;
            }

            return await Task.Run(() => KktChecks.PrintLastDocumentCopy(_svc, log));
        }

        public async Task<bool> PrintXReportAsync(Action<string> log)
        {
            if (!_svc.IsConnected)
            {
                log("PrintXReportAsync: не подключено к ККТ.");
                return false;
            }

            return await Task.Run(() => KktChecks.PrintXReport(_svc, log));
        }

        public async Task<bool> PrintCorrectionReceiptAsync(CorrectionReceiptRequest request, Action<string> log)
        {
            if (!_svc.IsConnected)
            {
                log("PrintCorrectionReceiptAsync: не подключено к ККТ.");
                return false;
            }

            return await Task.Run(() => KktCorrections.PrintCorrectionReceipt(_svc, request, log));
        }

        /// <summary>
        /// Only Closed allows opening a shift. Expired is still shown as open, with a warning and
        /// IsShiftExpired24h set, and that flag is false for every other state. Any state not
        /// listed is shown as unknown.
        /// </summary>
        private static void ApplyShift(ShiftState st, KktSnapshot snap)
        {
            snap.IsShiftExpired24h = false;

            if (st == ShiftState.Opened)
            {
                snap.ShiftText = "ОТКРЫТА";
                snap.Shift24hText = "OK / зависит от ККТ";
                snap.CanOpenShift = false;
            }
            else if (st == ShiftState.Closed)
            {
                snap.ShiftText = "ЗАКРЫТА";
                snap.Shift24hText = "-";
                snap.CanOpenShift = true;
            }
            else if (st == ShiftState.Expired)
            {
                snap.ShiftText = "ОТКРЫТА";
                snap.Shift24hText = "⚠️ Превышено 24ч";
                snap.CanOpenShift = false;
                snap.IsShiftExpired24h = true;
            }
            else
            {
                snap.ShiftText = "неизвестно";
                snap.Shift24hText = "-";
                snap.CanOpenShift = false;
            }
        }
    }
}
