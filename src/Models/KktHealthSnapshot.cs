using System.Collections.Generic;
using EvvoDex.Utils;

namespace EvvoDex.Models;

/// <summary>
/// Снимок состояния ККТ.
/// </summary>
public sealed class KktHealthSnapshot
{
    /// <summary>Сколько дней до конца срока действия фискального накопителя.</summary>
    public int?            FnDaysLeft               { get; set; }
    /// <summary>
    /// The nullable fields are null when the value was not obtained. This is different from false
    /// or zero.
    /// </summary>
    public bool?           OfdHasUnsent              { get; set; }
    public int?            OfdUnsentDocumentsCount   { get; set; }
    public bool            ShiftExpired             { get; set; }

    /// <summary>
    /// IsBlocked is set separately and is not derived from BlockReasons.
    /// </summary>
    public bool            IsBlocked                { get; set; }
    /// <summary>
    /// Причины блокировки ККТ.
    /// </summary>
    public List<BlockReason> BlockReasons       { get; set; } = new();
    /// <summary>Признак наличия подписки на чеки коррекции.</summary>
    public bool            HasCorrectionsSubscription { get; set; }
}
