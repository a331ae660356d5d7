using System.Text.Json.Nodes;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Папка чеков в «Документах» пользователя: по папке на РНМ, в ней копии дней архива ФН
/// (ChecksUploadTask) с чеками и файл за сегодня.
/// </summary>
public static class DocumentsChecksExport
{
    public sealed record Summary(string Folder, int DaysWithChecks, int FilesWritten);

    public static string BaseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
        AppIdentity.DataFolder + " - чеки ФН");

    public static string DirFor(string rnm) => Path.Combine(BaseDir, ChecksUploadTask.SafeRnm(rnm));

    /// <summary>
    /// Копирует в DirFor(rnm) завершённые дни архива, в которых есть чеки (прочитанные или
    /// в "unread"), — только новые и изменившиеся.
    /// </summary>
    public static Summary MirrorArchive(string rnm, Action<string> log)
    {
        var dir = DirFor(rnm);
        int days = 0, written = 0;
        foreach (var (_, path) in ChecksUploadTask.DayFiles(ChecksUploadTask.ArchiveDir(rnm)))
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                var root = JsonNode.Parse(bytes);
                if ((root?["Checks"] as JsonArray)?.Count is not > 0 && (root?["unread"] as JsonArray)?.Count is not > 0)
                    continue;
                days++;
                var target = Path.Combine(dir, Path.GetFileName(path));
                if (File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
                    continue;
                Directory.CreateDirectory(dir);
                ChecksUploadTask.WriteWhole(target, bytes);
                written++;
            }
            catch (Exception ex)
            {
                log($"Выгрузка в Документы: {Path.GetFileName(path)} не скопирован: {ex.Message}");
            }
        }
        log($"Выгрузка в Документы: дней с чеками {days}, записано файлов {written} → {dir}");
        return new Summary(dir, days, written);
    }
}
