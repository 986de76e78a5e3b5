/*
 * Writes the selected backup files and a JSON manifest into a zip archive, publishing it under the
 * destination name only when every step succeeds. ExportAsync first runs Plan on the thread pool
 * to expand explicit files and directory roots into a fixed list with sizes and write times,
 * checking each path and its ancestors for reparse points. It then copies each file into its own
 * entry of a uniquely named .partial file, hashing while copying and rechecking size and write
 * time around the copy, appends the manifest and moves the file into place; the finally block
 * returns the pooled buffer and deletes any leftover partial file.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteNor.Core.Backups;

/// <summary>
/// Captures a consistent snapshot of explicit files and resolves directory roots before opening
/// the output. Partial data is never published and linked sources are rejected.
/// </summary>
public static class BackupArchive
{
    public const string Extension = ".taltenor-backup.zip";
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static async Task<BackupExportResult> ExportAsync(
        string destination,
        BackupExportPlan plan,
        IProgress<BackupExportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(plan);
        string final = Path.GetFullPath(destination);
        // The temporary file sits beside the destination, so the final step is a rename within one
        // directory.
        string temporary = final + "." + Guid.NewGuid().ToString("N") + ".partial";

        BackupCategory[] categories = plan.Categories.Distinct().ToArray();
        // Repeated categories are collapsed first; an empty list or a value outside the enum fails
        // as InvalidPlan before anything is read.
        if (categories.Length == 0 || categories.Any(c => !Enum.IsDefined(c))) throw new BackupExportException(BackupExportFailure.InvalidPlan, null);
        progress?.Report(new BackupExportProgress(BackupExportStage.Preparing, 0, 0, 0, 0));
        // Plan does blocking disk work, so it runs off the calling thread.
        List<Planned> files = await Task.Run(() => Plan(plan, categories, final, cancellationToken), cancellationToken).ConfigureAwait(false);
        long total = files.Sum(static file => file.Length);
        int completed = 0;
        long copied = 0;
        List<Inventory> inventory = new(files.Count);
        // The pool may return a larger array than requested; buffer.Length is used for reads and
        // stream buffer sizes, and the array goes back to the pool in finally.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        long lastReport = Stopwatch.GetTimestamp();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // CreateNew refuses an existing file, and FileShare.None keeps other processes out
            // while the archive is written.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, buffer.Length, FileOptions.Asynchronous))
            {
                // leaveOpen lets disposing the archive write its central directory and still leave
                // output open for the flush below.
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (Planned item in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await using var source = new FileStream(item.File.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.Asynchronous | FileOptions.SequentialScan);
                        // Compares the opened length with the planned one; the second check after
                        // copying also catches a changed write time or a file removed mid-copy.
                        EnsureUnchanged(item, source.Length);
                        // Settings entries use fast compression and all other categories are
                        // stored uncompressed.
                        ZipArchiveEntry entry = archive.CreateEntry(item.File.ArchivePath, item.File.Category == BackupCategory.Settings ? CompressionLevel.Fastest : CompressionLevel.NoCompression);
                        // Zip entry timestamps cover a limited range, so write times outside it
                        // are clamped to the nearest bound.
                        entry.LastWriteTime = new DateTimeOffset(ClampZipDate(item.LastWriteUtc), TimeSpan.Zero);
                        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        long readBytes = 0;
                        await using (Stream target = entry.Open())
                        {
                            while (true)
                            {
                                int read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                                if (read == 0) break;
                                hasher.AppendData(buffer, 0, read);
                                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                                // checked makes an overflowing byte count throw instead of
                                // wrapping.
                                readBytes = checked(readBytes + read);
                                copied = checked(copied + read);
                                // Byte progress is reported at most every 100 ms, while a report
                                // after each finished file is always sent.
                                if (Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds >= 100) { progress?.Report(new BackupExportProgress(BackupExportStage.Copying, completed, files.Count, copied, total)); lastReport = Stopwatch.GetTimestamp(); }
                            }
                        }
                        EnsureUnchanged(item, readBytes);
                        // The manifest records upper-case SHA-256 hex, the copied size and the
                        // planned write time for each file.
                        inventory.Add(new Inventory(item.File.Category, item.File.ArchivePath, readBytes, Convert.ToHexString(hasher.GetHashAndReset()), item.LastWriteUtc));
                        completed++;
                        progress?.Report(new BackupExportProgress(BackupExportStage.Copying, completed, files.Count, copied, total));
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report(new BackupExportProgress(BackupExportStage.Finalizing, completed, files.Count, copied, total));
                    // Written last, so it can list every copied file; NormalizeArchivePath refuses
                    // this name for data files.
                    ZipArchiveEntry manifest = archive.CreateEntry("TalteNor-Backup.json", CompressionLevel.Fastest);
                    await using (Stream manifestStream = manifest.Open())
                        await JsonSerializer.SerializeAsync(manifestStream, new
                        {
                            kind = "TalteNor.Backup",
                            schemaVersion = 1,
                            platform = plan.Platform,
                            appVersion = plan.AppVersion,
                            createdAtUtc = DateTimeOffset.UtcNow,
                            categories,
                            files = inventory,
                            clipboardNote = "Clipboard file records retain their original paths; external referenced files are not copied.",
                            restoreNote = "Extract the .taltenor-settings.json file and use Import configuration on the original platform."
                        }, Json, cancellationToken).ConfigureAwait(false);
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // overwrite false makes an existing destination throw, and finally then deletes the
            // partial file.
            File.Move(temporary, final, overwrite: false);
            return new BackupExportResult(completed, total, new FileInfo(final).Length);
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static List<Planned> Plan(BackupExportPlan plan, BackupCategory[] categories, string destination, CancellationToken token)
    {
        var result = new List<Planned>();
        // Archive paths must be unique ignoring case; a repeat or more than 100,000 files fails
        // the whole plan.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects every path already checked for links, so ancestors shared by many files are
        // examined once.
        var checkedPaths = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        void AddPlannedFile(BackupFile file)
        {
            token.ThrowIfCancellationRequested();
            if (!categories.Contains(file.Category)) return;
            string archivePath = NormalizeArchivePath(file.ArchivePath);
            string source = Path.GetFullPath(file.SourcePath);
            // Skips a source that is the output itself, compared without regard to case.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
            CheckLink(source, checkedPaths);
            var info = new FileInfo(source);
            // A missing explicit file is an error, while a missing directory root is skipped
            // below.
            if (!info.Exists) throw new FileNotFoundException(null, source);
            if (!names.Add(archivePath) || result.Count >= 100_000) throw new BackupExportException(BackupExportFailure.InvalidPlan, archivePath);
            result.Add(new Planned(file with { ArchivePath = archivePath, SourcePath = source }, info.Length, info.LastWriteTimeUtc));
        }

        bool HasSelectedCategory(BackupDirectory root) => categories.Contains(root.Category);

        // Explicit files are added before directory contents, so a directory file that repeats an
        // explicit archive path is the one that fails.
        foreach (BackupFile file in plan.Files) AddPlannedFile(file);
        foreach (BackupDirectory directory in plan.Directories.Where(HasSelectedCategory))
        {
            token.ThrowIfCancellationRequested();
            string sourceDirectory = Path.GetFullPath(directory.SourceDirectory);
            if (!Directory.Exists(sourceDirectory)) continue;
            CheckLink(sourceDirectory, checkedPaths);
            var stack = new Stack<string>();
            stack.Push(sourceDirectory);
            while (stack.TryPop(out string? current))
            {
                token.ThrowIfCancellationRequested();
                // Entries are sorted ordinally so the plan order does not depend on the file
                // system's listing order.
                foreach (string entry in Directory.EnumerateFileSystemEntries(current).Order(StringComparer.Ordinal))
                {
                    token.ThrowIfCancellationRequested();
                    CheckLink(entry, checkedPaths);
                    if (Directory.Exists(entry))
                    {
                        if (directory.Recursive) stack.Push(entry);
                        continue;
                    }
                    // Skips other backups and names that look temporary or in progress.
                    if (IsIncomplete(entry)) continue;
                    // A null Extensions list takes every file; entries in the list must include
                    // the dot, as Path.GetExtension returns it.
                    if (directory.Extensions is not null && !directory.Extensions.Contains(Path.GetExtension(entry), StringComparer.OrdinalIgnoreCase)) continue;
                    // With prefix "Data/" and a file at a\b.txt under the root, trimming and
                    // joining give "Data/a/b.txt".
                    string relative = Path.GetRelativePath(sourceDirectory, entry).Replace('\\', '/');
                    AddPlannedFile(new BackupFile(directory.Category, directory.ArchivePrefix.TrimEnd('/') + "/" + relative, entry));
                }
            }
        }
        return result;
    }
    private static string NormalizeArchivePath(string path)
    {
        string value = path.Replace('\\', '/');
        // Refuses rooted paths, empty, "." or ".." segments, any segment with a colon and the
        // manifest's own name, so "a//b" and "a/../b" fail as InvalidPlan.
        if (Path.IsPathRooted(value) || value.StartsWith('/') || value.Split('/').Any(part => part is "" or "." or ".." || part.Contains(':')) || value.Equals("TalteNor-Backup.json", StringComparison.OrdinalIgnoreCase)) throw new BackupExportException(BackupExportFailure.InvalidPlan, path);
        return value;
    }
    private static void CheckLink(string path, HashSet<string> checkedPaths)
    {
        string? current = path;
        // Walks from the path up through its parents and stops at the first one already in the
        // set, so a reparse point anywhere above the source is found once.
        while (current is not null && checkedPaths.Add(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new BackupExportException(BackupExportFailure.LinkedSource, current);
            current = Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// Also matches files ending in this archive's own extension, so an earlier backup inside a
    /// backed-up folder is left out.
    /// </summary>
    private static bool IsIncomplete(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) || new[] { ".tmp", ".part", ".partial", ".download", ".lock" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    private static DateTime ClampZipDate(DateTime value) => value < new DateTime(1980, 1, 1) ? new DateTime(1980, 1, 1) : value > new DateTime(2107, 12, 31) ? new DateTime(2107, 12, 31) : value;
    private static void EnsureUnchanged(Planned item, long length)
    {
        var info = new FileInfo(item.File.SourcePath);
        // Any difference from the planned length or write time, or a file that has disappeared,
        // aborts the export as SourceChanged.
        if (!info.Exists || length != item.Length || info.LastWriteTimeUtc != item.LastWriteUtc) throw new BackupExportException(BackupExportFailure.SourceChanged, item.File.SourcePath);
    }
    /// <summary>
    /// Holds the normalized file with the length and write time seen while planning, which
    /// EnsureUnchanged compares against.
    /// </summary>
    private sealed record Planned(BackupFile File, long Length, DateTime LastWriteUtc);
    private sealed record Inventory(BackupCategory Category, string Path, long Size, string Sha256, DateTime LastWriteUtc);
}
