/*
 * Keeps one token per register RNM as a generic Windows credential under a fixed target prefix.
 * Write copies the UTF-8 bytes into unmanaged memory, calls CredWrite, frees the buffer, and then
 * confirms the record by reading it back through TryRead. TryRead copies the blob out of the
 * buffer that CredRead returns and always releases it with CredFree. Delete also treats a missing
 * record as deleted.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Хранилище токенов сервиса ККМ в Windows Credential Manager.
/// Ключ записи — РНМ кассы. Запись сохраняется с машинной областью (LocalMachine).
/// </summary>
public static class KkmTokenVault
{
    /// <summary>
    /// NotFound also covers a record whose blob is empty or holds only whitespace.
    /// </summary>
    public enum ReadResult
    {
        /// <summary>Токен найден.</summary>
        Found,
        /// <summary>Записи нет.</summary>
        NotFound,
        /// <summary>Сам CredRead упал (права/повреждение) — это не то же, что «записи нет».</summary>
        Error,
    }

    /// <summary>Читает токен по РНМ. Отличает «нет записи» от ошибки чтения.</summary>
    public static ReadResult TryRead(string rnm, out string? token, out string? error)
    {
        token = null;
        error = null;
        var pCred = IntPtr.Zero;
        try
        {
            if (!CredRead(Target(rnm), CRED_TYPE_GENERIC, flags: 0, out pCred))
            {
                // This value is valid only because the import sets SetLastError and nothing runs
                // between the call and this read.
                var err = Marshal.GetLastWin32Error();
                // ERROR_NOT_FOUND = 1168 — записи нет, это legit.
                if (err == ERROR_NOT_FOUND) return ReadResult.NotFound;
                error = $"CredRead: ошибка Windows {err}";
                return ReadResult.Error;
            }
            var cred = Marshal.PtrToStructure<CREDENTIAL>(pCred);
            // A record with no blob is reported as absent rather than as an error.
            if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero) return ReadResult.NotFound;

            var blob = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
            // Trimming here means a token stored with leading or trailing spaces comes back
            // changed, so Write's read-back comparison fails for such a token.
            var text = Encoding.UTF8.GetString(blob).Trim();
            if (text.Length == 0) return ReadResult.NotFound;
            token = text;
            return ReadResult.Found;
        }
        catch (Exception ex)
        {
            error = "CredRead: " + ex.Message;
            return ReadResult.Error;
        }
        finally
        {
            // pCred is non-zero only after a successful CredRead, so the buffer is freed exactly
            // once, whether the method returns or throws.
            if (pCred != IntPtr.Zero) CredFree(pCred);
        }
    }

    /// <summary>Записывает токен в Windows Credential Manager (машинная область)
    /// и проверяет запись обратным чтением.</summary>
    public static bool Write(string rnm, string token, out string? error)
    {
        error = null;
        var blob = Encoding.UTF8.GetBytes(token);
        var pBlob = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, pBlob, blob.Length);
            // Fields not set here, such as Flags and Attributes, stay zero.
            var cred = new CREDENTIAL
            {
                Type               = CRED_TYPE_GENERIC,
                TargetName         = Target(rnm),
                Comment            = "Токен сервиса ККМ (EvvoDex). Не удалять: по нему сервис узнаёт кассу.",
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob     = pBlob,
                Persist            = CRED_PERSIST_LOCAL_MACHINE,
                UserName           = rnm,
            };
            if (!CredWrite(ref cred, 0))
            {
                error = $"CredWrite: ошибка Windows {Marshal.GetLastWin32Error()}";
                return false;
            }
        }
        catch (Exception ex)
        {
            error = "CredWrite: " + ex.Message;
            return false;
        }
        finally
        {
            // The unmanaged copy is freed on every path, before the read-back runs.
            Marshal.FreeHGlobal(pBlob);
        }

        // Success needs exactly the same string back; a failed read passes its error on in the
        // message.
        var read = TryRead(rnm, out var readBack, out var rErr);
        if (read == ReadResult.Found && readBack == token)
            return true;
        error = "запись не подтвердилась при чтении" + (rErr != null ? ": " + rErr : "");
        return false;
    }

    public static bool Delete(string rnm)
    {
        try
        {
            // GetLastWin32Error is checked only when CredDelete fails, so deleting a missing
            // record still returns true.
            return CredDelete(Target(rnm), CRED_TYPE_GENERIC, 0) ||
                   Marshal.GetLastWin32Error() == ERROR_NOT_FOUND;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Changing this prefix orphans every record already saved. For PendingRnm the target is
    /// "EvvoDexLite/KkmApiToken/pending".
    /// </summary>
    private static string Target(string rnm) => "EvvoDexLite/KkmApiToken/" + rnm;

    /// <summary>Ключ записи для токена, пока РНМ кассы ещё не известен.</summary>
    public const string PendingRnm = "pending";

    // ===== Windows Credential Manager (advapi32) =====

    private const uint CRED_TYPE_GENERIC = 1;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>
    /// The sequential Unicode layout has to match the native credential structure field for field,
    /// so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
        [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);
}
