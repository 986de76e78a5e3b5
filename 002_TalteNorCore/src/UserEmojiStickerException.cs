/*
 * Pairs an IOException with a typed failure reason and optional source, so callers branch on
 * codes.
 */
namespace TalteNor.Core;

/// <summary>A User Emoji Sticker failure. The UI never needs to parse English error text.</summary>
public sealed class UserEmojiStickerException : IOException
{
    public UserEmojiStickerFailure Reason { get; }
    public string? Source { get; }
}
