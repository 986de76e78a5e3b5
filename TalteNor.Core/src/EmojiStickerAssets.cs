/*
 * Maps emoji character sequences to bundled PNG sticker files, reading the sticker list once from
 * an embedded JSON manifest when the class is first used. Lookups turn a sequence into a key of
 * hex code points that leaves out U+FE0F, so a sequence finds the same sticker with or without it.
 * Tokens recognised by UserEmojiStickerStore go to the current user store instead.
 */
using System.Text.Json;
namespace TalteNor.Core;

public static class EmojiStickerAssets
{
    public sealed record Sticker(string Emoji, string Id, string Category);

    private static readonly Sticker[] Stickers = ReadManifest();
    /// <summary>
    /// Two manifest entries that give the same key make ToDictionary throw during type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<string, Sticker> BySequence = Stickers.ToDictionary(s => Key(s.Emoji), StringComparer.Ordinal);

    public static IReadOnlyList<Sticker> All { get; } = Stickers;
    public static UserEmojiStickerStore? UserStore
    {
        get => UserEmojiStickerStore.Current;
        set => UserEmojiStickerStore.Current = value;
    }

    public static string? FindPath(string sequence)
    {
        if (UserEmojiStickerStore.IsToken(sequence)) return UserStore?.FindPreviewPath(sequence);
        if (!BySequence.TryGetValue(Key(sequence), out var sticker)) return null;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Emoji", sticker.Id + ".png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// For example, U+2764 U+FE0F becomes "2764", and U+1F44D U+1F3FD becomes "1f44d-1f3fd".
    /// </summary>
    private static string Key(string sequence)
        => string.Join("-", sequence.EnumerateRunes().Where(r => r.Value != 0xFE0F).Select(r => r.Value.ToString("x")));

    private static Sticker[] ReadManifest()
    {
        using var stream = typeof(EmojiStickerAssets).Assembly.GetManifestResourceStream("TalteNor.Emoji.Manifest")
            ?? throw new InvalidOperationException("Missing bundled emoji manifest.");
        using var doc = JsonDocument.Parse(stream);
        return doc.RootElement.GetProperty("items").EnumerateArray()
            .Select(x => new Sticker(x.GetProperty("emoji").GetString()!, x.GetProperty("id").GetString()!, x.GetProperty("category").GetString()!))
            .ToArray();
    }
}
