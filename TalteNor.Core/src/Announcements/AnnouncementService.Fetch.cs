/*
 * Downloads the announcement feed and parses it, reporting a 404 separately as missing and turning
 * the listed failures into an empty FetchResult.
 */
using System.Net;
using System.Text.Json;

namespace TalteNor.Core.Announcements;

public sealed partial class AnnouncementService
{
    private const int MaximumFeedBytes = 512 * 1024;

    private async Task<FetchResult> FetchAsync(Uri source, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            // Reading only the headers first lets the size limits apply before the body is
            // downloaded.
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // Checks the URI the response came from, which can differ from source after redirects;
            // it must be https without user info and pass TrustedAssetHost.
            var final = response.RequestMessage?.RequestUri ?? source;
            if (!final.IsAbsoluteUri ||
                !AnnouncementFeedCodec.TrySafeLink(final.AbsoluteUri, out _, allowAssets: true) ||
                !TrustedAssetHost(final.Host))
                return new FetchResult(null);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new FetchResult(null, Missing: true);
            // The declared length is checked early, but the copy loop enforces the same 512 KiB
            // cap because the header may be absent.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaximumFeedBytes)
                return new FetchResult(null);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                if (body.Length + read > MaximumFeedBytes)
                    return new FetchResult(null);
                body.Write(buffer, 0, read);
            }
            return new FetchResult(AnnouncementFeedCodec.Parse(body.ToArray()));
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or JsonException or InvalidOperationException or
                KeyNotFoundException or FormatException or OverflowException ||
            exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller still propagates; other cancellations, such as
            // a timeout, count as a failed fetch.
            return new FetchResult(null);
        }
    }
}
