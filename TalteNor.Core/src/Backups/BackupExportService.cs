/*
 * Holds the data of a backup export: a plan of platform, version, categories, files and
 * directories, progress counts per stage, a result with file count and byte sizes, and an
 * IOException subtype that keeps a failure reason and source.
 */
namespace TalteNor.Core.Backups;

public sealed record BackupExportPlan(
    string Platform,
    string AppVersion,
    IReadOnlyList<BackupCategory> Categories,
    IReadOnlyList<BackupFile> Files,
    IReadOnlyList<BackupDirectory> Directories);

public sealed record BackupExportProgress(
    BackupExportStage Stage,
    int CompletedFiles,
    int TotalFiles,
    long CopiedBytes,
    long TotalBytes);

public sealed record BackupExportResult(
    int Files,
    long SourceBytes,
    long ArchiveBytes);

/// <summary>
/// The message text is picked by reason with the source appended, and any reason not listed falls
/// to the generic last arm; handlers catching IOException also catch it.
/// </summary>
public sealed class BackupExportException(BackupExportFailure reason, string source) : IOException(
    reason switch
    {
        BackupExportFailure.RollbackConflict => $"个人录制配置检测到外部变更，已停止导出：{source}",
        BackupExportFailure.CategoryUnavailable => $"备份分类已不可用，已取消导出：{source}",
        BackupExportFailure.SourceDisappeared => $"备份源文件在导出过程中消失，已停止导出：{source}",
        BackupExportFailure.DestinationFailed => $"备份写入失败，请确认目标位置可写：{source}",
        BackupExportFailure.ArchiveInvalid => $"备份压缩包校验失败，未提供完整备份文件：{source}",
        BackupExportFailure.Cancelled => $"备份已取消：{source}",
        _ => $"备份导出失败：{source}"
    })
{
    public BackupExportFailure Reason { get; } = reason;
    public string Source { get; } = source;
}
