namespace EvvoDex.Services;

/// <summary>
/// Доступное обновление из манифеста: версия, что нового, размер пакета,
/// а также адрес пакета и его SHA-256 для проверки после скачивания.
/// </summary>
public sealed record UpdateInfo(Version NewVersion, string Changelog, long SizeBytes, Uri PackageUri, string Sha256);

/// <summary>Итог подробной проверки: состояние, найденное обновление и причина отказа/сбоя.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateInfo? Info = null, string Message = "")
{
    public bool IsRejected => Status == UpdateCheckStatus.Rejected;
}
