/*
 * Builds the settings window's navigation: a fixed per-platform catalog of pages, each with tabs
 * and localization keys, sorted into four groups, plus a user-stored order that is repaired
 * against that catalog. The catalog builds each platform's page list once in static fields and
 * derives its groups from it, so every lookup returns the same read-only lists.
 * SettingsNavigationOrder holds stored group and page orders. Normalize cleans them, drops pages
 * filed under the wrong group and appends anything missing; Resolve then keeps only what the
 * current platform offers.
 */
using System.Collections.ObjectModel;

namespace TalteNor.Core.SettingsPresentation;

public sealed record
    SettingsGroupDefinition(string Id, string TitleKey, IReadOnlyList<string> PageIds);

public static class SettingsNavigationCatalog
{
    /// <summary>
    /// This array sets the order of groups. A page whose group id is not listed here never appears
    /// in any group.
    /// </summary>
    private static readonly string[] GroupIds = ["operation", "content", "preferences", "community"];

    /// <summary>
    /// Static fields initialize in text order, so the page lists must stay above the group fields;
    /// otherwise CreateGroups would receive null.
    /// </summary>
    private static readonly IReadOnlyList<SettingsPageDefinition> WindowsPages = CreatePages(SettingsPlatform.Windows);
    private static readonly IReadOnlyList<SettingsPageDefinition> MacPages = CreatePages(SettingsPlatform.MacOS);
    private static readonly IReadOnlyList<SettingsGroupDefinition> WindowsGroups = CreateGroups(WindowsPages);
    private static readonly IReadOnlyList<SettingsGroupDefinition> MacGroups = CreateGroups(MacPages);

    public static IReadOnlyList<SettingsPageDefinition> GetPages(SettingsPlatform platform) => platform switch
    {
        SettingsPlatform.Windows => WindowsPages,
        SettingsPlatform.MacOS => MacPages,
        _ => throw new ArgumentOutOfRangeException(nameof(platform))
    };

    public static IReadOnlyList<SettingsGroupDefinition> GetGroups(SettingsPlatform platform) =>
        platform switch
        {
            SettingsPlatform.Windows => WindowsGroups,
            SettingsPlatform.MacOS => MacGroups,
            _ => throw new ArgumentOutOfRangeException(nameof(platform))
        };

    /// <summary>
    /// A null or unknown id matches nothing and returns false with page set to null; ids are
    /// compared case-sensitively.
    /// </summary>
    public static bool TryGetPage(SettingsPlatform platform, string id, out SettingsPageDefinition page)
    {
        page = GetPages(platform).FirstOrDefault(candidate =>
            string.Equals(candidate.Id, id, StringComparison.Ordinal))!;
        return page is not null;
    }

    /// <summary>
    /// This matches the tab chosen in CreatePages: Windows shows "mouse-passthrough" and macOS
    /// shows "mouse-actions".
    /// </summary>
    public static bool SupportsMousePassthrough(SettingsPlatform platform) => platform switch
    {
        SettingsPlatform.Windows => true,
        SettingsPlatform.MacOS => false,
        _ => throw new ArgumentOutOfRangeException(nameof(platform))
    };

    /// <summary>
    /// Windows yields 14 pages. macOS yields 15: it adds the "permissions" page and lacks the
    /// "system-permissions" tab on "general".
    /// </summary>
    private static ReadOnlyCollection<SettingsPageDefinition> CreatePages(SettingsPlatform platform)
    {
        var pages = new List<SettingsPageDefinition>
        {
            Page("general", "operation", "sliders",
            [
                "run-floating",
                ..platform == SettingsPlatform.Windows ? new[] { "system-permissions" } : Array.Empty<string>()
            ]),
            Page("capture", "operation", "capture",
            [
                "selection-snapping",
                "scroll-capture",
                "pin",
                "watermark"
            ]),
            Page("toolbar", "operation", "toolbar", ["layout-preview", "tool-shortcuts"]),
            Page("recording", "operation", "record",
                ["picture-encoding", "audio-devices", "input-display"]),
            Page("shortcuts", "operation", "keyboard",
            [
                "global-shortcuts",
                platform == SettingsPlatform.Windows ? "mouse-passthrough" : "mouse-actions"
            ]),
            Page("clipboard", "content", "clipboard",
                ["clipboard-basic", "retention-filter", "lan-sync", "clear-records"]),
            Page("recognition", "content", "ocr", ["ocr", "table", "markdown", "formula"]),
            Page("translation", "content", "translate", [
                "service-order",
                "online-models",
                "offline-translation",
                "public-services",
                "image-question",
                "realtime-translation"
            ]),
            Page("appearance", "preferences", "palette", ["themes", "language-fonts"]),
            Page("storage", "preferences", "folder",
                ["save-output", "history", "import-export"]),
            Page("automation", "preferences", "code", ["mcp", "system-integration"])
        };
        // The page is added before "about", so in the macOS preferences group it sits between
        // "automation" and "about".
        if (platform == SettingsPlatform.MacOS)
            pages.Add(Page("permissions", "preferences", "shield",
                ["permissions", "certificate"]));
        pages.AddRange([
            Page("about", "preferences", "info", ["updates", "announcements", "diagnostics"]),
            Page("support", "community", "heart", []),
            Page("contact", "community", "chat", [])
        ]);
        return pages.AsReadOnly();
    }

    /// <summary>
    /// Keys are derived from the ids. For example, "capture" gets "settings.page.capture" and
    /// "settings.description.capture", and tab "pin" gets "settings.tab.pin".
    /// </summary>
    private static SettingsPageDefinition Page(string id, string group, string glyph,
        params string[] tabs) =>
        new(
            id, group, "settings.page." + id, "settings.description." + id, glyph,
            Array.AsReadOnly(tabs.Select(tab => new SettingsTabDefinition(tab,
                "settings.tab." + tab)).ToArray()));

    /// <summary>
    /// Pages keep catalog order within each group. For example, macOS preferences becomes
    /// appearance, storage, automation, permissions, about.
    /// </summary>
    private static ReadOnlyCollection<SettingsGroupDefinition> CreateGroups(
        IReadOnlyList<SettingsPageDefinition> pages) =>
        Array.AsReadOnly(GroupIds.Select(id =>
            new SettingsGroupDefinition(id, "settings.group." + id,
                Array.AsReadOnly(pages.Where(page => page.GroupId == id).Select(page => page.Id)
                    .ToArray()))).ToArray());
}

public sealed record SettingsNavigationOrder
{
    public string[] Groups { get; init; } = Array.Empty<string>();
    public Dictionary<string, string[]> Pages { get; init; } =
        new(StringComparer.Ordinal);

    public SettingsNavigationOrder Normalize(SettingsPlatform platform)
    {
        var groups = SettingsNavigationCatalog.GetGroups(platform);
        // Known pages span both platforms. An order saved on Windows therefore keeps the
        // macOS-only "permissions" page under "preferences" rather than treating it as misplaced.
        var knownPages = SettingsNavigationCatalog.GetPages(SettingsPlatform.Windows)
            .Concat(SettingsNavigationCatalog.GetPages(SettingsPlatform.MacOS))
            .DistinctBy(page => page.Id)
            .ToDictionary(page => page.Id, page => page.GroupId, StringComparer.Ordinal);
        // Stored groups come first, then any catalog groups missing from them. Unknown group ids
        // are kept here and filtered out later by Resolve.
        var groupOrder = Clean(Groups).ToList();
        foreach (var group in groups)
            if (!groupOrder.Contains(group.Id, StringComparer.Ordinal)) groupOrder.Add(group.Id);
        var pages = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Deserialized data can leave Pages null despite its initializer, so null is treated as
        // empty.
        foreach (var pair in Pages ?? new Dictionary<string, string[]>())
        {
            // Keys that are empty, whitespace-only or longer than 64 characters are skipped, and
            // no more than 256 keys are accepted.
            if (!Valid(pair.Key) || pages.Count >= 256) continue;
            // Ids owned by a different group are dropped. Ids absent from both catalogs are kept.
            pages[pair.Key] = Clean(pair.Value)
                .Where(id => !knownPages.TryGetValue(id, out var owner) || owner == pair.Key)
                .ToArray();
        }
        foreach (var group in groups)
        {
            var ordered = pages.TryGetValue(group.Id, out var stored)
                ? stored.ToList() : [];
            // Missing catalog pages are appended in catalog order. For example, stored Windows
            // preferences ["about","appearance"] becomes
            // ["about","appearance","storage","automation"].
            foreach (var id in group.PageIds)
                if (!ordered.Contains(id, StringComparer.Ordinal)) ordered.Add(id);
            pages[group.Id] = ordered.ToArray();
        }
        return new SettingsNavigationOrder { Groups = groupOrder.ToArray(), Pages = pages };
    }

    public IReadOnlyList<SettingsGroupDefinition> Resolve(SettingsPlatform platform)
    {
        // Normalize writes an entry for every catalog group, so the indexer below cannot miss.
        var normalized = Normalize(platform);
        var catalog = SettingsNavigationCatalog.GetGroups(platform)
            .ToDictionary(group => group.Id, StringComparer.Ordinal);
        return normalized.Groups
            .Where(catalog.ContainsKey)
            .Select(id =>
            {
                var group = catalog[id];
                // Filtering by this set hides pages the platform lacks and unknown ids, while
                // leaving the stored order untouched.
                var available = group.PageIds.ToHashSet(StringComparer.Ordinal);
                return group with
                {
                    PageIds = Array.AsReadOnly(normalized.Pages[id]
                        .Where(available.Contains)
                        .ToArray())
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Each known id in stored is replaced, in turn, by the next entry of ordered; other ids stay
    /// in place. For example, stored [a,x,b] with known {a,b} and ordered [b,a] gives [b,x,a].
    /// Ordered needs at least as many entries as there are known ids in stored.
    /// </summary>
    private static string[] MergeKnownSlots(IEnumerable<string> stored,
        IReadOnlyList<string> ordered, IEnumerable<string> known)
    {
        var knownSet = known.ToHashSet(StringComparer.Ordinal);
        var index = 0;
        return stored.Select(id => knownSet.Contains(id) ? ordered[index++] : id).ToArray();
    }

    /// <summary>
    /// Accepts only 1 to 64 characters that are not all whitespace.
    /// </summary>
    private static bool Valid(string? id) => id is { Length: > 0 and <= 64 } &&
                                             !string.IsNullOrWhiteSpace(id);

    /// <summary>
    /// Null becomes empty, later duplicates are dropped and at most 256 ids survive.
    /// </summary>
    private static IEnumerable<string> Clean(IEnumerable<string>? values) =>
        (values ?? []).Where(Valid).Distinct(StringComparer.Ordinal).Take(256);
}
