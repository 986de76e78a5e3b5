/*
 * Installs an offline runtime by getting a verified archive into a cache directory, extracting it
 * (ZIP, or otherwise gzip-compressed TAR) into a staging directory, writing a JSON receipt beside
 * the files and then swapping the staging directory into the destination. InstallAsync calls
 * DownloadAsync only when the cached archive fails its size and SHA-256 check, and ImportAsync
 * copies a local archive into that cache and then calls InstallAsync. IsInstalled is a quick check
 * of the receipt and file sizes. VerifyInstalledAsync re-hashes the cached archive, re-reads it
 * without writing to get the expected names and hashes, and requires the installed tree to match
 * them exactly. ExtractAsync and the path helpers reject unsafe names, duplicate entries, links
 * and archives that go over their entry or byte limits.
 */
using System.IO.Compression;
using System.Formats.Tar;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalteNor.Core.Translation;

public sealed partial class OfflineRuntimeInstaller(HttpClient client)
{
    private HttpClient client = client;
    /// <summary>
    /// Archive entries may not use this name, so an archive cannot supply its own receipt;
    /// VerifyInstalledAsync allows it as the only file in the tree that is not an archive entry.
    /// </summary>
    private const string ReceiptName = ".taltenor-runtime.json";
    /// <summary>
    /// Sha256 holds the uppercase hex produced by Convert.ToHexString; all comparisons against
    /// package hashes ignore case.
    /// </summary>
    private sealed record InstalledFile(string Name, long Size, string Sha256);
    /// <summary>
    /// ArchivePath is the full path of the cached archive at install time, and VerifyInstalledAsync
    /// re-extracts from it later.
    /// </summary>
    private sealed record Receipt(string Id, string Version, string ArchiveHash, string ArchivePath,
        InstalledFile[] Files);

    /// <summary>
    /// Reads only the receipt (refused above 1 MiB) and file metadata. It requires a matching id,
    /// version and archive hash, a listed entry for every required file, and, for each listed file,
    /// an existing non-link file of the recorded size with no linked ancestor directory. The listed
    /// exceptions make it return false rather than throw.
    /// </summary>
    public static bool IsInstalled(OfflineRuntimePackage package, string directory)
    {
        try
        {
            if (!Directory.Exists(directory) || IsLink(directory)) return false;
            var path = Path.Combine(directory, ReceiptName);
            if (!File.Exists(path) || new FileInfo(path).Length > 1_048_576 || IsLink(path)) return false;
            var receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(path));
            // Elements are null-checked because the JSON may contain null entries.
            return receipt is not null && receipt.Id == package.Id && receipt.Version == package.Version
                   && string.Equals(receipt.ArchiveHash, package.Sha256, StringComparison.OrdinalIgnoreCase)
                   && receipt.Files is { Length: > 0 }
                   && package.RequiredFiles.All(required =>
                       receipt.Files.Any(file => file is not null && file.Name == required))
                   && receipt.Files.All(file => file is not null && SafeAncestors(directory, file.Name)
                                                               && File.Exists(Inside(directory, file.Name))
                                                               && !IsLink(Inside(directory, file.Name))
                                                               && new FileInfo(Inside(directory, file.Name)).Length == file.Size);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                   or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Does not trust the hashes in the receipt: it re-checks the archive and derives the expected
    /// files by extracting it with write set to false.
    /// </summary>
    public static async Task<bool> VerifyInstalledAsync(OfflineRuntimePackage package, string directory,
        CancellationToken token)
    {
        if (!IsInstalled(package, directory)) return false;
        try
        {
            var receipt = JsonSerializer.Deserialize<Receipt>(
                await File.ReadAllTextAsync(Path.Combine(directory, ReceiptName), token).ConfigureAwait(false))!;
            // The receipt's ArchivePath must still hold the exact archive, or the expected file
            // list below cannot be derived.
            if (!await HasHashAsync(receipt.ArchivePath, package.Size, package.Sha256, token).ConfigureAwait(false))
                return false;
            var authenticated = await ExtractAsync(package, receipt.ArchivePath, directory, token, false)
                .ConfigureAwait(false);
            if (package.RequiredFiles.Any(required => !authenticated.Any(file => file.Name == required))) return false;
            // Separators are converted so the names compare with GetRelativePath results; for
            // example "bin/model.onnx" becomes "bin\model.onnx" on Windows.
            var allowed = authenticated.Select(file => file.Name.Replace('/', Path.DirectorySeparatorChar))
                .Append(ReceiptName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Any extra file fails verification; RuntimeFiles throws InvalidDataException on links
            // or more than 8192 entries, and the catch turns that into false.
            if (RuntimeFiles(directory).Any(path => !allowed.Contains(Path.GetRelativePath(directory, path))))
                return false;
            foreach (var file in authenticated)
                if (!await HasHashAsync(Inside(directory, file.Name), file.Size, file.Sha256, token)
                        .ConfigureAwait(false)) return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                   or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Order matters: validate the catalog entry, take the per-package lock, get and re-verify the
    /// archive, return early if the current install verifies, otherwise extract to staging and
    /// swap.
    /// </summary>
    public async Task<string> InstallAsync(OfflineRuntimePackage package, string cacheDirectory,
        string destinationDirectory, IProgress<OfflineRuntimeDownloadProgress>? progress, CancellationToken token)
    {
        Validate(package);
        // Trimming the separator makes "/opt/rt/" give "/opt/rt" with parent "/opt", so the lock,
        // staging and backup paths sit beside the runtime directory and not inside it.
        var destination = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(destination) ?? throw new ArgumentException("Invalid runtime destination.");
        Directory.CreateDirectory(parent);
        if (Directory.Exists(destination) && IsLink(destination))
            throw new InvalidDataException("Runtime destination is a link.");
        // The lock file lives in the parent, is named per package id and is held by the using
        // declaration until the method returns, so concurrent installs of one package run one
        // after another.
        using var ownership = await LockAsync(Path.Combine(parent, "." + package.Id + ".install.lock"), token)
            .ConfigureAwait(false);
        Directory.CreateDirectory(cacheDirectory);
        var archive = Inside(cacheDirectory, package.FileName);
        // A download happens only when the cached file is missing or mismatched; the second check
        // below applies to the downloaded file as well.
        if (!await HasHashAsync(archive, package.Size, package.Sha256, token).ConfigureAwait(false))
            await DownloadAsync(package, archive, progress, token).ConfigureAwait(false);
        progress?.Report(new(OfflineRuntimeDownloadPhase.Verifying, package.Size, package.Size));
        if (!await HasHashAsync(archive, package.Size, package.Sha256, token).ConfigureAwait(false))
            throw new InvalidDataException("Runtime archive size or SHA-256 verification failed.");
        if (await VerifyInstalledAsync(package, destination, token).ConfigureAwait(false))
        {
            progress?.Report(new(OfflineRuntimeDownloadPhase.Ready, package.Size, package.Size));
            return destination;
        }
        // Staging and backup are GUID-named siblings of the destination, so Directory.Move between
        // them stays within one parent directory.
        var staging = destination + ".pending-" + Guid.NewGuid().ToString("N");
        var backup = destination + ".previous-" + Guid.NewGuid().ToString("N");
        var committed = false;
        try
        {
            Directory.CreateDirectory(staging);
            progress?.Report(new(OfflineRuntimeDownloadPhase.Extracting, package.Size, package.Size));
            var files = await ExtractAsync(package, archive, staging, token, true).ConfigureAwait(false);
            // Each required file must be present and non-empty; an empty required file fails here,
            // unlike in IsInstalled.
            if (package.RequiredFiles.Any(required => !files.Any(file => file.Name == required && file.Size > 0)))
                throw new InvalidDataException("Runtime archive is missing required components.");
            // Final witness: bind the verified archive to its metadata and content.
            await File.WriteAllTextAsync(Path.Combine(staging, ReceiptName),
                JsonSerializer.Serialize(new Receipt(package.Id, package.Version, package.Sha256,
                    Path.GetFullPath(archive), [.. files])), token).ConfigureAwait(false);
            // This is the last cancellation point; once the directories start moving, the swap
            // runs to completion or rolls back.
            token.ThrowIfCancellationRequested();
            if (Directory.Exists(destination)) Directory.Move(destination, backup);
            // If the new directory cannot be moved in, the previous install is moved back before
            // the exception propagates.
            try { Directory.Move(staging, destination); }
            catch
            {
                if (Directory.Exists(backup)) Directory.Move(backup, destination);
                throw;
            }
            committed = true;
            progress?.Report(new(OfflineRuntimeDownloadPhase.Ready, package.Size, package.Size));
            return destination;
        }
        finally
        {
            // Staging still exists only if the method failed before the swap. The backup is
            // removed only after a commit, so a failed swap never loses the old install.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (committed && Directory.Exists(backup) && !IsLink(backup)) Directory.Delete(backup, true);
        }
    }

    /// <summary>
    /// The source is hashed before copying and the copy is hashed again, because the source could
    /// change between the two reads.
    /// </summary>
    public async Task<string> ImportAsync(OfflineRuntimePackage package, string sourceArchive,
        string cacheDirectory, string destinationDirectory, IProgress<OfflineRuntimeDownloadProgress>? progress,
        CancellationToken token)
    {
        Validate(package);
        progress?.Report(new(OfflineRuntimeDownloadPhase.Verifying, 0, package.Size));
        if (!await HasHashAsync(sourceArchive, package.Size, package.Sha256, token).ConfigureAwait(false))
            throw new InvalidDataException("Runtime import size or SHA-256 verification failed.");
        Directory.CreateDirectory(cacheDirectory);
        var destination = Inside(cacheDirectory, package.FileName);
        // Importing the cache file itself skips the copy; the path comparison ignores case only on
        // Windows.
        if (!Path.GetFullPath(sourceArchive).Equals(destination, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            var pending = destination + ".import-" + Guid.NewGuid().ToString("N");
            try
            {
                // The copy goes to a unique pending name opened with CreateNew and replaces the
                // cache file only after its hash matches, so a partial copy never becomes the
                // cached archive.
                await using (var input = File.OpenRead(sourceArchive))
                await using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write,
                                 FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                    await input.CopyToAsync(output, token).ConfigureAwait(false);
                if (!await HasHashAsync(pending, package.Size, package.Sha256, token).ConfigureAwait(false))
                    throw new InvalidDataException("Runtime import changed during copying.");
                token.ThrowIfCancellationRequested();
                File.Move(pending, destination, true);
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }
        return await InstallAsync(package, cacheDirectory, destinationDirectory, progress, token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// With write set to false every entry is streamed into Stream.Null, so the method only counts
    /// and hashes. The returned list is in archive order, with link aliases appended after regular
    /// files.
    /// </summary>
    private static async Task<List<InstalledFile>> ExtractAsync(OfflineRuntimePackage package, string archivePath,
        string root, CancellationToken token, bool write = true)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<InstalledFile>();
        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        long total = 0;
        var entryCount = 0;
        async Task WriteEntryAsync(string name, long size, Stream input, UnixFileMode? mode = null)
        {
            name = Normalize(name);
            // The budget test is written as size > limit - total so the sum cannot overflow; for
            // example, a limit of 100, total 90 and size 20 gives 20 > 10 and throws.
            if (!names.Add(name) || name == ReceiptName || size < 0 || size > package.MaximumExtractedBytes - total)
                throw new InvalidDataException("Runtime archive contains duplicate entries or exceeds its extraction budget.");
            total += size;
            var path = Inside(root, name);
            if (write) Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = write ? new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                128 * 1024, FileOptions.Asynchronous) : Stream.Null)
            {
                var buffer = new byte[128 * 1024];
                long written = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                    if (read == 0) break;
                    // Stops a stream that yields more bytes than its declared length before the
                    // extra bytes are written.
                    if (read > size - written) throw new InvalidDataException("Runtime archive entry exceeded its declared size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    written += read;
                }
                if (written != size) throw new InvalidDataException("Runtime archive entry size is invalid.");
            }
            // Only the nine permission bits are kept, so setuid, setgid and sticky bits from the
            // archive are dropped.
            if (write && !OperatingSystem.IsWindows() && mode is not null)
                File.SetUnixFileMode(path,
                    mode.Value & (UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead
                        | UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead
                        | UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead));
            files.Add(new InstalledFile(name, size, Convert.ToHexString(hash.GetHashAndReset())));
        }
        await using var archive = File.OpenRead(archivePath);
        if (package.ArchiveKind == OfflineRuntimeArchiveKind.Zip)
        {
            using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                if (++entryCount > 4096) throw new InvalidDataException("Runtime archive has too many entries.");
                // ZIP directory entries (empty Name) are only path-checked through Inside;
                // WriteEntryAsync creates parent directories on demand.
                if (string.IsNullOrEmpty(entry.Name)) { Inside(root, entry.FullName.TrimEnd('/')); continue; }
                // The high 16 bits of ExternalAttributes carry a Unix mode: 0x81ED0000 shifts to
                // 0x81ED, whose file type 0x8000 is regular and permissions 0x1ED are 0755; type
                // 0xA000 is a symlink. Permissions of zero mean none were recorded, so mode is
                // null.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                    throw new InvalidDataException("Runtime ZIP contains a symbolic link.");
                await using var input = entry.Open();
                await WriteEntryAsync(entry.FullName, entry.Length, input,
                    (entry.ExternalAttributes >> 16 & 0x1FF) == 0 ? null
                        : (UnixFileMode)(entry.ExternalAttributes >> 16 & 0x1FF)).ConfigureAwait(false);
            }
        }
        else
        {
            await using var gzip = new GZipStream(archive, CompressionMode.Decompress, leaveOpen: true);
            using var tar = new TarReader(gzip, leaveOpen: true);
            // Entries are read in stream order with copyData false, so each data stream is
            // consumed by WriteEntryAsync before the next entry is fetched.
            while (await tar.GetNextEntryAsync(false, token).ConfigureAwait(false) is { } entry)
            {
                token.ThrowIfCancellationRequested();
                if (++entryCount > 4096) throw new InvalidDataException("Runtime archive has too many entries.");
                if (entry.EntryType == TarEntryType.Directory)
                {
                    // Entries such as "./" are skipped; other directory entries are only
                    // path-checked.
                    if (entry.Name.Trim('.', '/') != "") Inside(root, entry.Name.TrimEnd('/'));
                    continue;
                }
                if (entry.EntryType is TarEntryType.V7RegularFile or TarEntryType.RegularFile)
                {
                    await WriteEntryAsync(entry.Name, entry.Length, entry.DataStream ?? Stream.Null, entry.Mode)
                        .ConfigureAwait(false);
                    continue;
                }
                // Only directories, regular files, symbolic links and hard links are accepted;
                // other types throw.
                if (entry.EntryType is not TarEntryType.SymbolicLink and not TarEntryType.HardLink)
                    throw new InvalidDataException("Runtime TAR contains an unsupported entry type.");
                var link = Normalize(entry.Name);
                if (!names.Add(link)) throw new InvalidDataException("Runtime TAR contains a duplicate link.");
                // Hard-link targets are already archive-relative. Symlink targets are relative to
                // the link's directory, so link "lib/a.so" pointing at "b.so" becomes "lib/b.so",
                // and a target that climbs above the root yields ".." segments that Normalize
                // rejects.
                var originalTarget = entry.EntryType == TarEntryType.HardLink ? entry.LinkName
                    : Path.GetRelativePath(root, Path.GetFullPath(Path.Combine(
                        Path.GetDirectoryName(Inside(root, link))!, entry.LinkName)));
                links.Add(link, Normalize(originalTarget));
                Inside(root, links[link]);
            }
            // Targets may be added by a hostile stream after a link. Resolve through the
            // complete parsed manifest and bound each chain before publication.
            foreach (var alias in links)
            {
                var target = alias.Value;
                var chain = new HashSet<string>(StringComparer.Ordinal) { alias.Key };
                // Follows link-to-link chains; re-adding a name already in the chain throws on a
                // cycle.
                while (links.TryGetValue(target, out var next))
                {
                    if (!chain.Add(target)) throw new InvalidDataException("Runtime TAR contains a link cycle.");
                    target = next;
                }
                // The end of each chain must be a regular file entry, so links to directories or
                // to missing names throw.
                var targetFile = files.FirstOrDefault(file => file.Name == target)
                    ?? throw new InvalidDataException("Runtime TAR link target is not a regular file.");
                // Verification records the alias with its target's size and hash and charges the
                // same budget, so both modes list the same names and hashes.
                if (!write)
                {
                    // No staging destination exists in verification; reserve exact budget
                    // without re-spilling the finite authenticated target.
                    if (targetFile.Size > package.MaximumExtractedBytes - total)
                        throw new InvalidDataException("Runtime links exceed extraction budget.");
                    total += targetFile.Size;
                    files.Add(new InstalledFile(alias.Key, targetFile.Size, targetFile.Sha256));
                }
                else
                {
                    // The alias name was reserved when the link was parsed and is released so
                    // WriteEntryAsync accepts it. The target's bytes are then copied as an
                    // ordinary file, so the installed tree contains no links.
                    names.Remove(alias.Key);
                    await using var input = File.OpenRead(Inside(root, targetFile.Name));
                    await WriteEntryAsync(alias.Key, targetFile.Size, input,
                        OperatingSystem.IsWindows() ? null : File.GetUnixFileMode(Inside(root, targetFile.Name)))
                        .ConfigureAwait(false);
                }
            }
        }
        return files;
    }

    /// <summary>
    /// Turns backslashes into slashes and strips leading "./", then rejects absolute paths,
    /// anything with a colon, and empty, "." or ".." segments; for example "./bin//x" becomes
    /// "bin//x" and throws on the empty segment.
    /// </summary>
    private static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Runtime archive contains an empty path.");
        name = name.Replace('\\', '/');
        while (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..];
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('/') || name.Contains(':')
            || name.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("Runtime archive contains an unsafe path.");
        return name;
    }

    /// <summary>
    /// A second check after full-path resolution: the result must start with the root plus a
    /// trailing separator, so a sibling such as "/rt-other" cannot pass as inside "/rt".
    /// </summary>
    private static string Inside(string root, string name)
    {
        name = Normalize(name);
        var ancestor = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(ancestor, name));
        if (!path.StartsWith(ancestor, OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Runtime archive path escapes its directory.");
        return path;
    }

    /// <summary>
    /// GetAttributes throws on a missing path, so callers check existence first or catch the
    /// exception.
    /// </summary>
    private static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Walks from the file's directory up to and including the root, and fails if any existing
    /// directory on the way is a link.
    /// </summary>
    private static bool SafeAncestors(string root, string name)
    {
        for (var parent = Path.GetDirectoryName(Inside(root, name));
             parent is not null && parent.Length >= Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length;
             parent = Path.GetDirectoryName(parent))
        {
            if (Directory.Exists(parent) && IsLink(parent)) return false;
            if (parent == Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)) break;
        }
        return true;
    }

    /// <summary>
    /// Iterative depth-first walk that yields only files. It is lazy, so its exceptions surface
    /// while the caller enumerates.
    /// </summary>
    private static IEnumerable<string> RuntimeFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        var count = 0;
        while (pending.TryPop(out var directory))
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++count > 8192 || IsLink(path))
                    throw new InvalidDataException("Runtime directory contains unexpected links or entries.");
                if (Directory.Exists(path)) pending.Push(path);
                else yield return path;
            }
    }

    /// <summary>
    /// The cheap existence, link and length checks come before reading the whole file to hash it.
    /// </summary>
    private static async Task<bool> HasHashAsync(string path, long size, string hash, CancellationToken token)
    {
        if (!File.Exists(path) || IsLink(path) || new FileInfo(path).Length != size) return false;
        await using var input = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(input, token).ConfigureAwait(false);
        return Convert.ToHexString(digest).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Id and FileName must each be one safe path segment. Size and extraction limit must be
    /// positive, the hash 64 hex digits, at least one required file listed, and every download URL
    /// absolute HTTPS.
    /// </summary>
    private static void Validate(OfflineRuntimePackage package)
    {
        Normalize(package.FileName);
        Normalize(package.Id);
        if (package.Id.Contains('/') || package.FileName.Contains('/') || package.Size <= 0
            || package.MaximumExtractedBytes <= 0
            || package.Sha256.Length != 64 || !package.Sha256.All(Uri.IsHexDigit) || package.RequiredFiles.Count == 0
            || package.DownloadUrls.Any(url => !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                                               || uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Runtime catalog entry is invalid.");
    }

    /// <summary>
    /// Exclusive FileShare.None acts as the lock. An IOException is retried after 100 ms for
    /// attempts 0 to 99, about ten seconds, and the next failure propagates. The lock file is
    /// closed on dispose but not deleted.
    /// </summary>
    private static async Task<FileStream> LockAsync(string path, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 100) { await Task.Delay(100, token).ConfigureAwait(false); }
        }
    }
}
