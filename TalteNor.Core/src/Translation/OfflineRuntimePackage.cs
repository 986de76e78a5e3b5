/*
 * Describes one runtime archive: expected size and SHA-256, mirror URLs, extraction byte cap and
 * required files, as a zip by default.
 */
namespace TalteNor.Core.Translation;

public sealed record OfflineRuntimePackage(
    string Id,
    string Version,
    string FileName,
    long Size,
    string Sha256,
    IReadOnlyList<string> DownloadUrls,
    long MaximumExtractedBytes,
    IReadOnlyList<string> RequiredFiles,
    OfflineRuntimeArchiveKind ArchiveKind = OfflineRuntimeArchiveKind.Zip);
