/*
 * Names values shared across the core: user emoji sticker failure reasons, GIF size presets,
 * mosaic patterns, text pixel edit kinds, scroll capture directions, cardinal rotation alignments
 * and capture UI detection modes.
 */
namespace TalteNor.Core;

public enum UserEmojiStickerFailure
{
    InvalidImage,
    UnsupportedFormat,
    TooLarge,
    InvalidArchive,
    InvalidManifest,
    Busy,
    LinkedPath,
}

public enum StickerGifSizePreset
{
    Original,
    Chat,
}

public enum MosaicPattern
{
    Pixels,
    Texture,
}

public enum TextPixelEditKind
{
    Erase,
    Obscure,
}

public enum ScrollCaptureDirection
{
    Down,
    Up,
}

public enum RotationCardinalAlignment
{
    None,
    Degrees90,
    Degrees180,
    Degrees270,
    Degrees360,
}

public enum CaptureUiDetectionMode
{
    Windows,
}
