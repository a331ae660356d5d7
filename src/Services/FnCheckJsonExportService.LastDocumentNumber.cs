/*
 * Reads the last fiscal document number from the device through the dynamic driver object held by
 * the service. It first sends an FN data query for the last-document type, but only when that
 * constant resolves, and then falls back to a general status query. The first positive document
 * number found is returned. Errors and exceptions are logged and never propagate, and 0 is
 * returned when neither query yields a positive number.
 */
using System;

namespace EvvoDex.Services
{
    public static partial class FnCheckJsonExportService
    {

        private static int ReadLastDocumentNumber(AtolFptr10Service svc, Action<string> log)
        {
            dynamic F = svc.Fptr;
            // When the constant lookup yields null, this fixed numeric id is used as the data-type
            // parameter instead.
            int pDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE") ?? 65622;
            int? fndtLast = svc.TryGetConstInt("LIBFPTR_FNDT_LAST_DOCUMENT");
            int pDocNum = svc.GetConstInt("LIBFPTR_PARAM_DOCUMENT_NUMBER");

            // 1) Основной путь: FNDT_LAST_DOCUMENT
            if (fndtLast.HasValue)
            {
                try
                {
                    F.setParam(pDataType, fndtLast.Value);
                    // Only a zero return code counts as success; a zero or negative number read
                    // here falls through to the status query.
                    if ((int)F.fnQueryData() == 0)
                    {
                        int n = F.getParamInt(pDocNum);
                        if (n > 0) return n;
                    }
                    else
                    {
                        log($"FN EXPORT: FNDT_LAST_DOCUMENT fnQueryData: {F.errorCode()} {F.errorDescription()}");
                    }
                }
                catch (Exception ex)
                {
                    log("FN EXPORT: FNDT_LAST_DOCUMENT EX: " + ex.Message);
                }
            }

            // 2) Запасной путь: DT_STATUS
            try
            {
                F.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), svc.GetConstInt("LIBFPTR_DT_STATUS"));
                if (F.queryData() == 0)
                {
                    int n = F.getParamInt(pDocNum);
                    if (n > 0) return n;
                }
            }
            catch (Exception ex)
            {
                log("FN EXPORT: DT_STATUS fallback EX: " + ex.Message);
            }

            // A result of 0 covers query failures, exceptions and non-positive numbers alike.
            return 0;
        }
    }
}
