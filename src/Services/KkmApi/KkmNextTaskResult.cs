namespace EvvoDex.Services.KkmApi;

/// <summary>Итог запроса следующей задачи: состояние, номер задачи, HTTP-код и текст ошибки.</summary>
public sealed record KkmNextTaskResult(KkmNextTaskStatus Status, string? TaskId = null, int HttpCode = 0, string? Error = null);
