/*
 * Pairs an IOException with a typed failure reason and optional source, so callers branch on
 * codes.
 */
namespace TalteNor.Core;

/// <summary>A User Emoji Sticker failure. The UI never needs to parse English error text.</summary>
public sealed class UserEmojiStickerException(UserEmojiStickerFailure reason, string? source = null, Exception? inner = null)
    : IOException(source is null ? $"User emoji sticker failure: {reason}" : $"User emoji sticker failure: {reason} ({source})", inner)
{
    public UserEmojiStickerFailure Reason { get; } = reason;
    public new string? Source { get; } = source;
}
