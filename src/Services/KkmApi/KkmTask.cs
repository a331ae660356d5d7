using System.Text.Json;

namespace EvvoDex.Services.KkmApi;

/// <summary>Назначенная задача: номер, тип, аргументы и исходный текст входа.</summary>
public sealed class KkmTask
{
    /// <summary>
    /// Left as default (ValueKind Undefined) when the task carries no args.
    /// </summary>
    public JsonElement Args { get; init; }
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public string RawInput { get; init; } = "";
}
