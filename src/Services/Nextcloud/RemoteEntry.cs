using System;

namespace EvvoDex.Services.Nextcloud;

/// <summary>Элемент удалённого дерева: папка или файл.</summary>
public sealed record RemoteEntry(
    string Path,
    string Name,
    bool IsFolder,
    long? Size,
    DateTimeOffset? Modified,
    string? ETag,
    string? FileId,
    string? ContentType);
