namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Учётные данные для заголовка authorization сервиса ККМ: «РНМ ИНН токен» —
/// всё в одном заголовке через пробелы.
/// </summary>
public sealed record KkmApiCredentials(string Rnm, string Inn, string Token)
{
    /// <summary>Значение заголовка authorization: «РНМ ИНН токен».</summary>
    public string HeaderValue => $"{Rnm} {Inn} {Token}";

    /// <summary>
    /// Подпись ККМ для журнала и экрана: «РНМ 1234567890, ИНН 0987654321».
    /// Без токена — он секретный и в журнал не попадает.
    /// </summary>
    public override string ToString() => $"РНМ {Rnm}, ИНН {Inn}";
}
