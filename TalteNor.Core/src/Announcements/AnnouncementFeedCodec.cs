/*
 * Validates and decodes a JSON announcement feed into an AnnouncementFeed, then filters and
 * localizes its entries for one client. Parse checks each object against a fixed set of allowed
 * names, reads each entry through Entry and the small value helpers, rejects repeated platform, id
 * and revision triples, and rebuilds the feed as canonical JSON whose SHA-256 becomes the
 * fingerprint. Select later takes a parsed feed, drops entries outside the platform, time window,
 * version range or link rules, picks a translation for the locale, and marks items read by looking
 * up a hashed identity in the caller's set. Each identity helper goes through HashIdentity, so
 * equal inputs give the same GUID text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalteNor.Core.Announcements;

// Feed document (UTF-8 JSON, no comments, no trailing commas, no unknown or repeated names):
// { "sequence": 1, "generatedAt": "2026-01-01T00:00:00Z", "feedId": "...", "entries": [
//   { "id": "...", "revision": 1, "platform": "windows" | "macos", "importance": "normal" | "important",
//     "publishedAt": "...", "notBefore": "...", "expiresAt": "...", "minimumVersion": "1.2.0",
//     "maximumVersion": "1.9", "link": "https://...", "publicationId": "...",
//     "translations": { "en": { "title": "...", "body": "...", "linkText": "..." } } } ] }
// feedId, notBefore, expiresAt, minimumVersion, maximumVersion, link and publicationId may be left out.
internal static class AnnouncementFeedCodec
{
    /// <summary>
    /// Applies to feed ids and publication ids as well as entry ids, through ValidId.
    /// </summary>
    private const int MaximumIdLength = 128;
    private const int MaximumEntries = 256;
    private const int MaximumTranslations = 64;
    /// <summary>
    /// Counts UTF-16 characters, not bytes, and Text applies it to every string value, including
    /// dates, links and versions.
    /// </summary>
    private const int MaximumTextLength = 16 * 1024;
    /// <summary>
    /// Used by Translate only after the exact locale and its bare language have both missed.
    /// </summary>
    private const string FallbackLocale = "en";

    private static readonly string[] FeedNames = ["sequence", "generatedAt", "feedId", "entries"];
    private static readonly string[] EntryNames =
    [
        "id", "revision", "platform", "importance", "publishedAt", "notBefore", "expiresAt",
        "minimumVersion", "maximumVersion", "link", "publicationId", "translations"
    ];
    private static readonly string[] ContentNames = ["title", "body", "linkText"];
    /// <summary>
    /// A host equal to one of these, or ending in a dot plus one of them, is refused for
    /// announcement links but allowed for the feed download through allowAssets.
    /// </summary>
    private static readonly string[] AssetDomains = ["githubusercontent.com", "giteeusercontent.com"];

    internal static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    internal static string PlatformKey(AnnouncementPlatform platform) => platform switch
    {
        AnnouncementPlatform.Windows => "windows",
        AnnouncementPlatform.MacOS => "macos",
        _ => throw new ArgumentOutOfRangeException(nameof(platform))
    };

    /// <summary>
    /// Joins platform, id and revision with colons, as in windows:news:3; ValidId forbids ':' in
    /// ids and the other parts contain none, so distinct triples cannot produce the same key.
    /// </summary>
    internal static string ReadKey(AnnouncementPlatform platform, string id, int revision)
        => PlatformKey(platform) + ":" + id + ":" + revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts 1 to 128 characters with no colon, control or whitespace character, so values such
    /// as "a b" or "x:y" are refused.
    /// </summary>
    internal static bool ValidId(string id)
        => !string.IsNullOrEmpty(id) &&
           id.Length <= MaximumIdLength &&
           !id.Any(static character => character == ':' || char.IsControl(character) || char.IsWhiteSpace(character));

    /// <summary>
    /// The "read" purpose prefix keeps this separate from EntryReadIdentity, so the same entry
    /// yields two different GUIDs under the two schemes.
    /// </summary>
    internal static string LegacyReadIdentity(AnnouncementPlatform platform, string id, int revision)
        => HashIdentity("read", ReadKey(platform, id, revision));

    /// <summary>
    /// Appends the publication id after a newline, so a new publicationId changes the identity and
    /// an earlier read mark no longer matches; a null id adds nothing after the newline.
    /// </summary>
    internal static string EntryReadIdentity(AnnouncementEntry entry)
        => HashIdentity("entry", ReadKey(entry.Platform, entry.Id, entry.Revision) + "\n" + entry.PublicationId);

    /// <summary>
    /// Without a feedId, any change to the canonical content yields a new identity; with one, the
    /// identity stays fixed across content changes.
    /// </summary>
    internal static string Identity(AnnouncementFeed feed)
        => feed.FeedId is null
            ? HashIdentity("feed-content", feed.Fingerprint)
            : HashIdentity("feed", feed.FeedId);

    /// <summary>
    /// Returns null when the entry has no publicationId, so callers must handle a missing batch
    /// identity.
    /// </summary>
    internal static string? LegacyBatchIdentity(AnnouncementEntry entry)
        => entry.PublicationId is null
            ? null
            : HashIdentity("batch", PlatformKey(entry.Platform) + ":" + entry.PublicationId);

    internal static AnnouncementFeed Parse(byte[] utf8)
    {
        ArgumentNullException.ThrowIfNull(utf8);
        // Depth 8 leaves room for the deepest expected nesting of root, entries array, entry,
        // translations and locale object, so deeper documents fail to parse.
        using var document = JsonDocument.Parse(utf8, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8,
            AllowDuplicateProperties = false
        });
        JsonElement root = document.RootElement;
        Expect(root, JsonValueKind.Object, FeedNames);
        // GetProperty throws KeyNotFoundException for a missing required name, and GetInt64 throws
        // when the value is not an integer in range; FetchAsync catches both as an invalid feed.
        long sequence = root.GetProperty("sequence").GetInt64();
        if (sequence < 0)
        {
            throw new FormatException("Invalid announcement sequence.");
        }
        DateTimeOffset generatedAt = Date(root.GetProperty("generatedAt"));
        string? feedId = root.TryGetProperty("feedId", out JsonElement feedIdElement)
            ? Id(feedIdElement)
            : null;
        JsonElement entriesElement = root.GetProperty("entries");
        Expect(entriesElement, JsonValueKind.Array);
        // The count is checked before any entry is decoded, so an oversized array is refused
        // without reading it.
        if (entriesElement.GetArrayLength() > MaximumEntries)
        {
            throw new FormatException("Too many announcement entries.");
        }
        var entries = new List<AnnouncementEntry>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonElement element in entriesElement.EnumerateArray())
        {
            AnnouncementEntry entry = Entry(element);
            // Repeats are judged on platform, id and revision together, so one id may appear once
            // per platform and once per revision.
            if (!keys.Add(ReadKey(entry.Platform, entry.Id, entry.Revision)))
            {
                throw new FormatException("Repeated announcement entry.");
            }
            entries.Add(entry);
        }
        // Hashes the parsed values rather than the received bytes, so whitespace, property order
        // and translation order in the source do not change the fingerprint.
        string canonical = Canonical(sequence, generatedAt, feedId, entries);
        // Gives 64 lower-case hex characters of SHA-256 over the canonical UTF-8 text.
        string fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return new AnnouncementFeed(sequence, generatedAt, entries, canonical, fingerprint, feedId);
    }

    internal static bool TrySafeLink(string absoluteUri, out Uri? link, bool allowAssets)
    {
        link = null;
        // Requires an absolute https URI with no user info and a non-empty host; link stays null
        // on every false return.
        if (!Uri.TryCreate(absoluteUri, UriKind.Absolute, out Uri? candidate) ||
            candidate.Scheme != Uri.UriSchemeHttps ||
            candidate.UserInfo.Length != 0 ||
            candidate.Host.Length == 0)
        {
            return false;
        }
        // The leading dot matches subdomains only, so a host that ends in the same letters without
        // a dot before them is not caught.
        if (!allowAssets && AssetDomains.Any(domain =>
            candidate.Host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
            candidate.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        link = candidate;
        return true;
    }

    internal static IReadOnlyList<AnnouncementItem> Select(
        AnnouncementFeed? feed,
        string locale,
        Version version,
        AnnouncementPlatform platform,
        DateTimeOffset now,
        IReadOnlySet<string> readKeys)
    {
        if (feed is null)
        {
            // A feed that was never loaded simply yields no items.
            return [];
        }
        Version current = Normalize(version);
        var items = new List<AnnouncementItem>();
        foreach (AnnouncementEntry entry in feed.Entries)
        {
            // NotBefore is inclusive and ExpiresAt exclusive, so at now equal to expiresAt the
            // entry is already hidden; entries with no link, or whose link fails TrySafeLink with
            // asset hosts refused, are skipped even though Parse accepted them.
            if (entry.Platform != platform ||
                entry.NotBefore is { } notBefore && now < notBefore ||
                entry.ExpiresAt is { } expiresAt && now >= expiresAt ||
                entry.MinimumVersion is { } minimum && current < Normalize(minimum) ||
                entry.MaximumVersion is { } maximum && current > Normalize(maximum) ||
                entry.Link is null ||
                !TrySafeLink(entry.Link.AbsoluteUri, out Uri? link, allowAssets: false))
            {
                continue;
            }
            AnnouncementContent content = Translate(entry.Translations, locale);
            // Read state comes from this hash being present in readKeys, so the caller must store
            // the same acknowledgement string it receives on the item.
            string acknowledgement = EntryReadIdentity(entry);
            items.Add(new AnnouncementItem(
                entry.Id,
                entry.Revision,
                entry.Importance,
                content.Title,
                content.Body,
                content.LinkText,
                link!,
                entry.PublishedAt,
                entry.ExpiresAt,
                readKeys.Contains(acknowledgement),
                acknowledgement));
        }
        // Newest first; at equal times Important sorts before Normal because its enum value is
        // larger, and remaining ties fall to ordinal id order, so the output order is
        // deterministic.
        return items
            .OrderByDescending(item => item.PublishedAt)
            .ThenByDescending(item => item.Importance)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
    }

    private static AnnouncementEntry Entry(JsonElement element)
    {
        Expect(element, JsonValueKind.Object, EntryNames);
        string id = Id(element.GetProperty("id"));
        int revision = element.GetProperty("revision").GetInt32();
        // Revisions must lie in 1 to 1,000,000; zero and negative values are refused.
        if (revision is < 1 or > 1_000_000)
        {
            throw new FormatException("Invalid announcement revision.");
        }
        AnnouncementPlatform platform = Text(element.GetProperty("platform")) switch
        {
            "windows" => AnnouncementPlatform.Windows,
            "macos" => AnnouncementPlatform.MacOS,
            _ => throw new FormatException("Invalid announcement platform.")
        };
        AnnouncementImportance importance = Text(element.GetProperty("importance")) switch
        {
            "normal" => AnnouncementImportance.Normal,
            "important" => AnnouncementImportance.Important,
            _ => throw new FormatException("Invalid announcement importance.")
        };
        DateTimeOffset publishedAt = Date(element.GetProperty("publishedAt"));
        DateTimeOffset? notBefore = element.TryGetProperty("notBefore", out JsonElement value) ? Date(value) : null;
        DateTimeOffset? expiresAt = element.TryGetProperty("expiresAt", out value) ? Date(value) : null;
        Version? minimumVersion = element.TryGetProperty("minimumVersion", out value) ? VersionValue(value) : null;
        Version? maximumVersion = element.TryGetProperty("maximumVersion", out value) ? VersionValue(value) : null;
        Uri? link = null;
        // Only checks that the text is an absolute URI; the scheme and host rules are applied in
        // Select, so an entry with an http link parses but is never shown.
        if (element.TryGetProperty("link", out value) &&
            !Uri.TryCreate(Text(value), UriKind.Absolute, out link))
        {
            throw new FormatException("Invalid announcement link.");
        }
        string? publicationId = element.TryGetProperty("publicationId", out value) ? Id(value) : null;
        JsonElement translationsElement = element.GetProperty("translations");
        Expect(translationsElement, JsonValueKind.Object);
        // Keys compare case-insensitively, so "en" and "EN" in one entry count as a repeat; the
        // count check before each Add caps an entry at 64 translations.
        var translations = new Dictionary<string, AnnouncementContent>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty translation in translationsElement.EnumerateObject())
        {
            if (!ValidLocale(translation.Name) ||
                translations.ContainsKey(translation.Name) ||
                translations.Count >= MaximumTranslations)
            {
                throw new FormatException("Invalid announcement translation.");
            }
            Expect(translation.Value, JsonValueKind.Object, ContentNames);
            string title = Text(translation.Value.GetProperty("title"));
            // Only the title must be non-empty; body and linkText may be empty strings but must be
            // present.
            if (title.Length == 0)
            {
                throw new FormatException("Empty announcement title.");
            }
            translations.Add(translation.Name, new AnnouncementContent(
                title,
                Text(translation.Value.GetProperty("body")),
                Text(translation.Value.GetProperty("linkText"))));
        }
        // Guarantees at least one translation, which the final fallback in Translate relies on.
        if (translations.Count == 0)
        {
            throw new FormatException("Announcement without translations.");
        }
        return new AnnouncementEntry(
            id,
            revision,
            platform,
            importance,
            publishedAt,
            notBefore,
            expiresAt,
            minimumVersion,
            maximumVersion,
            link,
            translations,
            publicationId);
    }

    /// <summary>
    /// Writes fields in a fixed order, optional ones only when present, dates as UTC text from
    /// DateText and translations sorted ordinally by locale; Parse hashes this string and keeps it
    /// on the feed.
    /// </summary>
    private static string Canonical(
        long sequence,
        DateTimeOffset generatedAt,
        string? feedId,
        IReadOnlyList<AnnouncementEntry> entries)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("sequence", sequence);
            writer.WriteString("generatedAt", DateText(generatedAt));
            if (feedId is not null)
            {
                writer.WriteString("feedId", feedId);
            }
            writer.WriteStartArray("entries");
            foreach (AnnouncementEntry entry in entries)
            {
                writer.WriteStartObject();
                writer.WriteString("id", entry.Id);
                writer.WriteNumber("revision", entry.Revision);
                writer.WriteString("platform", PlatformKey(entry.Platform));
                writer.WriteString("importance", entry.Importance == AnnouncementImportance.Important ? "important" : "normal");
                writer.WriteString("publishedAt", DateText(entry.PublishedAt));
                if (entry.NotBefore is { } notBefore)
                {
                    writer.WriteString("notBefore", DateText(notBefore));
                }
                if (entry.ExpiresAt is { } expiresAt)
                {
                    writer.WriteString("expiresAt", DateText(expiresAt));
                }
                if (entry.MinimumVersion is not null)
                {
                    // Version.ToString prints only the components that were given, so "1.9" stays
                    // "1.9" in the canonical text.
                    writer.WriteString("minimumVersion", entry.MinimumVersion.ToString());
                }
                if (entry.MaximumVersion is not null)
                {
                    writer.WriteString("maximumVersion", entry.MaximumVersion.ToString());
                }
                if (entry.Link is not null)
                {
                    writer.WriteString("link", entry.Link.AbsoluteUri);
                }
                if (entry.PublicationId is not null)
                {
                    writer.WriteString("publicationId", entry.PublicationId);
                }
                writer.WriteStartObject("translations");
                foreach (var (locale, content) in entry.Translations.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    writer.WriteStartObject(locale);
                    writer.WriteString("title", content.Title);
                    writer.WriteString("body", content.Body);
                    writer.WriteString("linkText", content.LinkText);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer is disposed before ToArray, so all buffered output has reached the stream.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static AnnouncementContent Translate(IReadOnlyDictionary<string, AnnouncementContent> translations, string locale)
    {
        // Tries the full tag with underscores turned into hyphens, then the part before the first
        // hyphen, then English, then the ordinally first locale; for "pt_BR" the order is pt-BR,
        // pt, en.
        string name = locale.Replace('_', '-');
        int separator = name.IndexOf('-');
        string language = separator < 0 ? name : name[..separator];
        if (translations.TryGetValue(name, out AnnouncementContent? content) ||
            translations.TryGetValue(language, out content) ||
            translations.TryGetValue(FallbackLocale, out content))
        {
            return content;
        }
        return translations.OrderBy(pair => pair.Key, StringComparer.Ordinal).First().Value;
    }

    private static void Expect(JsonElement element, JsonValueKind kind, string[]? names = null)
    {
        if (element.ValueKind != kind)
        {
            throw new JsonException("Unexpected announcement value.");
        }
        // With names given, every field must be in the list; missing required fields are found
        // later, when GetProperty throws.
        if (names is not null && element.EnumerateObject().Any(property => !names.Contains(property.Name, StringComparer.Ordinal)))
        {
            throw new JsonException("Unknown announcement field.");
        }
    }

    private static string Text(JsonElement element)
    {
        // GetString throws InvalidOperationException for a value that is not a string, and a JSON
        // null is turned into the same exception type.
        string text = element.GetString() ?? throw new InvalidOperationException("Announcement text is null.");
        if (text.Length > MaximumTextLength)
        {
            throw new FormatException("Announcement text is too long.");
        }
        return text;
    }

    private static string Id(JsonElement element)
    {
        string id = Text(element);
        return ValidId(id) ? id : throw new FormatException("Invalid announcement id.");
    }

    private static DateTimeOffset Date(JsonElement element)
    {
        string text = Text(element);
        // Requires an explicit zone before parsing: a trailing Z, or a sign six characters from
        // the end as in "+08:00".
        if (!text.EndsWith('Z') && !(text.Length > 6 && text[^6] is '+' or '-'))
        {
            throw new FormatException("Announcement time needs an offset.");
        }
        // Accepts whole seconds or a fraction of up to seven digits, with a literal T between date
        // and time.
        return DateTimeOffset.ParseExact(
            text,
            ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None);
    }

    /// <summary>
    /// Converts to UTC so equal instants with different offsets give the same text, e.g.
    /// 10:00:00+02:00 becomes 08:00:00Z.
    /// </summary>
    private static string DateText(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);

    private static Version VersionValue(JsonElement element)
        => Version.TryParse(Text(element), out Version? version) && version.Revision < 0
            ? version
            : throw new FormatException("Invalid announcement version.");

    /// <summary>
    /// Fills a missing build with 0 and drops the revision, so bounds and running versions compare
    /// on three parts.
    /// </summary>
    private static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(0, version.Build));

    /// <summary>
    /// Allows 1 to 35 ASCII letters, digits or hyphens; underscores are refused here, although
    /// Translate accepts them in the requested locale.
    /// </summary>
    private static bool ValidLocale(string locale)
        => locale.Length is > 0 and <= 35 &&
           locale.All(static character => char.IsAsciiLetterOrDigit(character) || character == '-');

    /// <summary>
    /// Keeps the first 16 bytes of SHA-256 over purpose, newline and value, then sets the version
    /// nibble to 8 and the variant bits to binary 10; bigEndian makes the text follow the hash byte
    /// order.
    /// </summary>
    private static string HashIdentity(string purpose, string value)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(purpose + "\n" + value));
        Span<byte> bytes = hash.AsSpan(0, 16);
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes, bigEndian: true).ToString("D");
    }
}
