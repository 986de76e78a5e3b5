using System.Security.Cryptography;

namespace TalteNor.Core.Translation;

public sealed partial class OfflineRuntimeInstaller
{
    private async Task DownloadAsync(OfflineRuntimePackage package, string archivePath,
        IProgress<OfflineRuntimeDownloadProgress>? progress, CancellationToken token)
    {
        Exception? failure = null;
        foreach (var url in package.DownloadUrls)
        {
            var pending = archivePath + ".download-" + Guid.NewGuid().ToString("N");
            try
            {
                progress?.Report(new(OfflineRuntimeDownloadPhase.Downloading, 0, package.Size));
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long received = 0;
                await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                await using (var output = new FileStream(pending, FileMode.CreateNew, FileAccess.Write,
                                 FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                {
                    var buffer = new byte[128 * 1024];
                    while (true)
                    {
                        var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                        if (read == 0) break;
                        if (read > package.Size - received)
                            throw new InvalidDataException("Runtime download exceeded its declared size.");
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        hash.AppendData(buffer, 0, read);
                        received += read;
                        progress?.Report(new(OfflineRuntimeDownloadPhase.Downloading, received, package.Size));
                    }
                }
                if (received != package.Size || !Convert.ToHexString(hash.GetHashAndReset())
                        .Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Runtime download size or SHA-256 verification failed.");
                token.ThrowIfCancellationRequested();
                File.Move(pending, archivePath, true);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                           or UnauthorizedAccessException
                                       || ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                failure = ex;
            }
            finally { if (File.Exists(pending)) File.Delete(pending); }
        }
        throw new InvalidDataException("Runtime download failed from every source.", failure);
    }
}
