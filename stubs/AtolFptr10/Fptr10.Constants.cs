// Stand-in for the cash-register driver (COM ProgID AddIn.Fptr10): the LIBFPTR_* names the program
// reads by name (InvokeMember GetField), as public instance fields. Values are this stand-in's own;
// where the program hard-codes a number for a name, the field agrees with it. LIBFPTR_PARAM_* ids
// live above 65535, clear of the FFD tag numbers and setting ids the program also passes to setParam.
// ReSharper disable InconsistentNaming
namespace AddIn;

public sealed partial class Fptr10
{
    // Driver-level settings (setSingleSetting keys).
    public string LIBFPTR_SETTING_MODEL = "Model";
    public string LIBFPTR_SETTING_PORT = "Port";
    public string LIBFPTR_SETTING_COM_FILE = "ComFile";
    public string LIBFPTR_SETTING_BAUDRATE = "BaudRate";
    public string LIBFPTR_SETTING_IPADDRESS = "IPAddress";
    public string LIBFPTR_SETTING_IPPORT = "IPPort";
    public string LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT = "AutoMeasurementUnit";

    public int LIBFPTR_MODEL_ATOL_AUTO = 500;
    public int LIBFPTR_PORT_COM = 0;
    public int LIBFPTR_PORT_TCPIP = 2;

    // Parameter ids.
    public int LIBFPTR_PARAM_DATA_TYPE = 65537;
    public int LIBFPTR_PARAM_MODEL_NAME = 65538;
    public int LIBFPTR_PARAM_SERIAL_NUMBER = 65539;
    public int LIBFPTR_PARAM_BLOCKED = 65540;
    public int LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT = 65541;
    public int LIBFPTR_PARAM_DATE_TIME = 65542;
    public int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65543;
    public int LIBFPTR_PARAM_FN_NUMBER = 65544;
    public int LIBFPTR_PARAM_SHIFT_STATE = 65545;
    public int LIBFPTR_PARAM_SHIFT_NUMBER = 65546;
    public int LIBFPTR_PARAM_FN_DAYS_REMAIN = 65547;
    public int LIBFPTR_PARAM_REGISTRATIONS_COUNT = 65548;
    public int LIBFPTR_PARAM_REGISTRATIONS_REMAIN = 65549;
    public int LIBFPTR_PARAM_FN_STATE = 65550;
    public int LIBFPTR_PARAM_OFD_EXCHANGE_STATUS = 65551;
    public int LIBFPTR_PARAM_DOCUMENTS_COUNT = 65552;
    public int LIBFPTR_PARAM_REPORT_TYPE = 65553;
    public int LIBFPTR_PARAM_REPORT_ELECTRONICALLY = 65554;
    public int LIBFPTR_PARAM_RECEIPT_TYPE = 65555;
    public int LIBFPTR_PARAM_COMMODITY_NAME = 65556;
    public int LIBFPTR_PARAM_PRICE = 65557;
    public int LIBFPTR_PARAM_QUANTITY = 65558;
    public int LIBFPTR_PARAM_TAX_TYPE = 65559;
    public int LIBFPTR_PARAM_POSITION_SUM = 65560;
    public int LIBFPTR_PARAM_MEASUREMENT_UNIT = 65561;
    public int LIBFPTR_PARAM_PAYMENT_OBJECT = 65562;
    public int LIBFPTR_PARAM_PAYMENT_METHOD = 65563;
    public int LIBFPTR_PARAM_PAYMENT_TYPE = 65564;
    public int LIBFPTR_PARAM_PAYMENT_SUM = 65565;
    public int LIBFPTR_PARAM_DOCUMENT_CLOSED = 65566;
    public int LIBFPTR_PARAM_SETTING_ID = 65567;
    public int LIBFPTR_PARAM_SETTING_VALUE = 65568;
    public int LIBFPTR_PARAM_FN_DATA_TYPE = 65622;
    public int LIBFPTR_PARAM_TAG_NUMBER = 65623;
    public int LIBFPTR_PARAM_TAG_VALUE = 65624;
    public int LIBFPTR_PARAM_UNIT_TYPE = 65625;
    public int LIBFPTR_PARAM_UNIT_VERSION = 65626;

    // queryData data types.
    public int LIBFPTR_DT_STATUS = 0;
    public int LIBFPTR_DT_SHIFT_STATE = 1;
    public int LIBFPTR_DT_DATE_TIME = 2;
    public int LIBFPTR_DT_REGISTRATION = 3;
    public int LIBFPTR_DT_UNIT_VERSION = 4;

    // Unit types (DT_UNIT_VERSION).
    public int LIBFPTR_UT_FIRMWARE = 0;

    // fnQueryData data types (TAG_VALUE = 0 as KktRegistrationReader sends it).
    public int LIBFPTR_FNDT_TAG_VALUE = 0;
    public int LIBFPTR_FNDT_VALIDITY = 1;
    public int LIBFPTR_FNDT_VALIDITY_DAYS = 2;
    public int LIBFPTR_FNDT_FN_INFO = 3;
    public int LIBFPTR_FNDT_OFD_EXCHANGE_STATUS = 4;

    // FN life states (the phase bits of the FN).
    public int LIBFPTR_FNS_INITIAL = 0;
    public int LIBFPTR_FNS_CONFIGURED = 1;
    public int LIBFPTR_FNS_FISCAL_MODE = 3;
    public int LIBFPTR_FNS_POSTFISCAL_MODE = 7;
    public int LIBFPTR_FNS_ACCESS_ARCHIVE = 15;

    // Shift states.
    public int LIBFPTR_SS_CLOSED = 0;
    public int LIBFPTR_SS_OPENED = 1;
    public int LIBFPTR_SS_EXPIRED = 2;

    // Report types (CLOSE_SHIFT = 3 as KktChecks falls back to).
    public int LIBFPTR_RT_X = 2;
    public int LIBFPTR_RT_CLOSE_SHIFT = 3;
    public int LIBFPTR_RT_LAST_DOCUMENT = 4;

    // Receipt types (the corrections as KktCorrections falls back to).
    public int LIBFPTR_RT_SELL = 1;
    public int LIBFPTR_RT_SELL_RETURN = 2;
    public int LIBFPTR_RT_BUY = 4;
    public int LIBFPTR_RT_BUY_RETURN = 5;
    public int LIBFPTR_RT_SELL_CORRECTION = 7;
    public int LIBFPTR_RT_SELL_RETURN_CORRECTION = 8;
    public int LIBFPTR_RT_BUY_CORRECTION = 9;
    public int LIBFPTR_RT_BUY_RETURN_CORRECTION = 10;

    // Payment types.
    public int LIBFPTR_PT_CASH = 0;
    public int LIBFPTR_PT_ELECTRONICALLY = 1;
}
