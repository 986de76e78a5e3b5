/*
 * Reports a download phase with the bytes received so far and the expected total.
 */
namespace TalteNor.Core.Translation;

public sealed record OfflineRuntimeDownloadProgress(
    OfflineRuntimeDownloadPhase Phase,
    long DownloadedBytes,
    long TotalBytes);
