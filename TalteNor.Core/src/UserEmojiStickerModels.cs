/*
 * Defines the JSON index record for a stored sticker and a lease over its original and preview
 * files. Computed members are excluded from serialization, and extension data carries unrecognized
 * fields through a read-and-rewrite cycle.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteNor.Core;

/// <summary>Index record. Unknown properties are preserved on rewrite.</summary>
public sealed record UserEmojiSticker(
    string Id,
    string Name,
    string Format,
    int Width,
    int Height,
    int FrameCount,
    IReadOnlyList<int> FrameDurationsMilliseconds,
    int RepeatCount,
    long OriginalBytes,
    string PreviewSha256,
    long PreviewBytes,
    int PreviewWidth = 0,
    int PreviewHeight = 0)
{
    [JsonIgnore]
    public string Token => "sticker:" + Id;

    [JsonIgnore]
    public bool IsAnimated => FrameCount > 1;

    /// <summary>
    /// Sums as long so that many large frame durations cannot overflow int; for example, frames of
    /// 100, 100 and 50 give 250.
    /// </summary>
    [JsonIgnore]
    public long DurationMilliseconds =>
        FrameDurationsMilliseconds.Sum(value => (long)value);

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Additional { get; init; }
}

/// <summary>A referenced immutable asset. Dispose releases the reference.</summary>
public sealed class UserEmojiStickerLease : IDisposable
{
    private Action? _release;

    internal UserEmojiStickerLease(
        UserEmojiSticker entry,
        string original,
        string preview,
        Action release)
    {
        Entry = entry;
        OriginalPath = original;
        PreviewPath = preview;
        _release = release;
    }

    public UserEmojiSticker Entry { get; }
    public string OriginalPath { get; }
    public string PreviewPath { get; }

    /// <summary>
    /// Interlocked.Exchange clears the callback atomically, so repeated or concurrent Dispose calls
    /// run the release at most once.
    /// </summary>
    public void Dispose() =>
        Interlocked.Exchange(ref _release, null)?.Invoke();
}
