/*
 * Checks that an emoji resolves to a bundled PNG under Assets/Emoji in the base directory, named
 * by lower-case hex code point. The U+FE0F selector is optional, and an unbundled emoji gives
 * null.
 */
using TalteNor.Core;

namespace TalteNor.Tests;

public class EmojiAssetTests
{
    [Fact]
    public void FindPathFindsBundledEmojiWithOrWithoutVariationSelector()
    {
        string? heart = EmojiStickerAssets.FindPath("\u2764\uFE0F");
        Assert.NotNull(heart);
        Assert.True(File.Exists(heart));
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Assets", "Emoji", "2764.png"), heart);
        Assert.Equal(heart, EmojiStickerAssets.FindPath("\u2764"));
        Assert.EndsWith("1f600.png", EmojiStickerAssets.FindPath("\U0001F600"));
        Assert.Null(EmojiStickerAssets.FindPath("\U0001F984"));
    }
}
