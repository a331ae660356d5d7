namespace EvvoDex.Views;

public enum FileStatusKind
{
    /// <summary>
    /// AllSent is 0, so default(FileStatusKind) is AllSent, not Empty.
    /// </summary>
    AllSent,
    Empty,
    /// <summary>Все чеки коррекции в файле уже были оформлены раньше.</summary>
    AlreadySent
}
