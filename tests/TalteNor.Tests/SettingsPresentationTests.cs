/*
 * Checks the settings presentation layer for each platform. It covers the catalog of navigation
 * groups, pages and tabs, and how a stored navigation order is normalized and then resolved
 * against that catalog. It also covers how the text catalog settles on a language, how themes pair
 * light with dark and copy their colours into a palette, and how toolbar features are ordered and
 * moved within categories. Every test calls the static catalogs directly with literal inputs and
 * compares the result with literal expected sequences, so any change to catalog contents or to an
 * ordering rule shows up as a sequence mismatch.
 */
using TalteNor.Core.SettingsPresentation;
using TalteNor.Core.Themes;

namespace TalteNor.Tests;

public sealed class SettingsPresentationTests
{
    /// <summary>
    /// Finds the group with Single, so it throws if the group id is missing or appears twice, and
    /// returns that group's page ids in their order.
    /// </summary>
    private static string[] PageIds(IReadOnlyList<SettingsGroupDefinition> groups, string group) => groups.Single(g => g.Id == group).PageIds.ToArray();

    [Fact]
    public void NavigationCatalogDiffersPerPlatformAndEveryKeyIsTranslated()
    {
        var windows = SettingsNavigationCatalog.GetPages(SettingsPlatform.Windows);
        var mac = SettingsNavigationCatalog.GetPages(SettingsPlatform.MacOS);

        // Only Windows has the system-permissions tab on the first page. macOS gets a separate
        // permissions page in the preferences group instead, as checked below.
        Assert.Equal(["run-floating", "system-permissions"], windows[0].Tabs.Select(t => t.Id));
        Assert.Equal(["run-floating"], mac[0].Tabs.Select(t => t.Id));
        // The last shortcuts tab differs by platform, matching what SupportsMousePassthrough
        // reports for each platform further down.
        Assert.Equal("mouse-passthrough", windows.Single(p => p.Id == "shortcuts").Tabs[^1].Id);
        Assert.Equal("mouse-actions", mac.Single(p => p.Id == "shortcuts").Tabs[^1].Id);
        Assert.False(SettingsNavigationCatalog.TryGetPage(SettingsPlatform.Windows, "permissions", out _));
        Assert.True(SettingsNavigationCatalog.TryGetPage(SettingsPlatform.MacOS, "permissions", out var permissions));
        Assert.Equal("settings.page.permissions", permissions.TitleKey);
        Assert.Equal(["appearance", "storage", "automation", "about"], PageIds(SettingsNavigationCatalog.GetGroups(SettingsPlatform.Windows), "preferences"));
        Assert.Equal(["appearance", "storage", "automation", "permissions", "about"], PageIds(SettingsNavigationCatalog.GetGroups(SettingsPlatform.MacOS), "preferences"));
        Assert.True(SettingsNavigationCatalog.SupportsMousePassthrough(SettingsPlatform.Windows));
        Assert.False(SettingsNavigationCatalog.SupportsMousePassthrough(SettingsPlatform.MacOS));
        // Loops over every enum value, so a newly added platform must also pass the group and
        // translation checks.
        foreach (SettingsPlatform platform in Enum.GetValues<SettingsPlatform>())
        {
            var groups = SettingsNavigationCatalog.GetGroups(platform);
            var pages = SettingsNavigationCatalog.GetPages(platform);
            // The four group ids and their order are the same on every platform. Only the pages
            // inside the groups differ.
            Assert.Equal(["operation", "content", "preferences", "community"], groups.Select(g => g.Id));
            // The group page ids, flattened, must equal GetPages in the same order. So each page
            // sits in exactly one group, and page order follows group order.
            Assert.Equal(pages.Select(p => p.Id), groups.SelectMany(g => g.PageIds));
            // Collects every group title key, tab title key, page title key and page description
            // key for the platform.
            string[] keys = [.. groups.Select(g => g.TitleKey), .. pages.SelectMany(p => p.Tabs.Select(t => t.TitleKey).Append(p.TitleKey).Append(p.DescriptionKey))];
            // A key counts as translated when the English lookup returns something other than the
            // key itself, because unknown keys come back unchanged.
            Assert.All(keys, key => Assert.NotEqual(key, SettingsTextCatalog.Get(key, "en")));
        }
    }

    [Fact]
    public void NavigationOrderKeepsStoredOrderDropsForeignPagesAndAppendsMissing()
    {
        // The stored order mixes valid entries with cases that must be repaired: an unknown group,
        // an empty id, a repeated group, a page stored under the wrong group (clipboard), a
        // macOS-only page, an unknown page, a repeated page and a blank page id.
        var order = new SettingsNavigationOrder
        {
            Groups = ["preferences", "retired", "", "preferences"],
            Pages = new() { ["preferences"] = ["about", "clipboard", "permissions", "future", "about"], ["content"] = ["translation", " "] }
        };

        SettingsNavigationOrder normalized = order.Normalize(SettingsPlatform.Windows);
        // Traced: the first preferences is kept, the unknown retired is kept, the empty id and the
        // second preferences are dropped, and the missing catalog groups are appended in catalog
        // order.
        Assert.Equal(["preferences", "retired", "operation", "content", "community"], normalized.Groups);
        // Clipboard leaves preferences because the catalog puts it in content. Permissions and
        // future survive Normalize even on Windows, the second about is dropped, and the missing
        // pages are appended.
        Assert.Equal(["about", "permissions", "future", "appearance", "storage", "automation"], normalized.Pages["preferences"]);
        // The blank id is dropped, translation keeps its stored first place, and clipboard and
        // recognition are appended after it.
        Assert.Equal(["translation", "clipboard", "recognition"], normalized.Pages["content"]);

        // Unlike Normalize, Resolve filters to the platform. The retired group disappears, and on
        // Windows so do permissions and future.
        var windows = order.Resolve(SettingsPlatform.Windows);
        Assert.Equal(["preferences", "operation", "content", "community"], windows.Select(g => g.Id));
        Assert.Equal(["about", "appearance", "storage", "automation"], PageIds(windows, "preferences"));
        Assert.Equal("settings.group.preferences", windows[0].TitleKey);
        // The same stored order on macOS keeps permissions right after about, because that page
        // exists there.
        Assert.Equal(["about", "permissions", "appearance", "storage", "automation"], PageIds(order.Resolve(SettingsPlatform.MacOS), "preferences"));
        // An empty order resolves to the catalog defaults. Groups are compared as tuples of id and
        // comma-joined page ids.
        Assert.Equal(SettingsNavigationCatalog.GetGroups(SettingsPlatform.MacOS).Select(g => (g.Id, string.Join(",", g.PageIds))),
            new SettingsNavigationOrder().Resolve(SettingsPlatform.MacOS).Select(g => (g.Id, string.Join(",", g.PageIds))));
    }

    /// <summary>
    /// The cases cover a null language, underscore and script/region forms of one language, a
    /// region that maps like null, surrounding whitespace, a language with no entry of its own, and
    /// one right-to-left language.
    /// </summary>
    [Theory]
    [InlineData(null, "设置")]
    [InlineData("zh_TW", "設定")]
    [InlineData("zh-Hant-HK", "設定")]
    [InlineData("zh-SG", "设置")]
    [InlineData(" fr-CA ", "Réglages")]
    [InlineData("pt-BR", "Settings")]
    [InlineData("ar-EG", "الإعدادات")]
    public void TextCatalogFallsBackToNearestLanguage(string? language, string title)
    {
        // The null-forgiving operator lets a null language reach the catalog without a compiler
        // warning.
        Assert.Equal(title, SettingsTextCatalog.Get("settings.title", language!));
        Assert.Equal(title, SettingsTextCatalog.GetTranslations(language!)["settings.title"]);
        // Among these inputs, only ar-EG is right to left.
        Assert.Equal(language == "ar-EG", SettingsTextCatalog.IsRightToLeft(language!));
        // An unknown key comes back unchanged for every language, including null.
        Assert.Equal("settings.unknown", SettingsTextCatalog.Get("settings.unknown", language!));
    }

    [Fact]
    public void TextCatalogSourceAndEveryLanguageCoverTheSameKeys()
    {
        // The source text for the title equals the result for a null language in the theory above.
        Assert.Equal("设置", SettingsTextCatalog.GetSource("settings.title"));
        Assert.False(SettingsTextCatalog.TryGetSource("settings.unknown", out _));
        // Sorting both sides means only the key sets must match, not their order.
        foreach (string language in SettingsTextCatalog.Languages)
            Assert.Equal(SettingsTextCatalog.Keys.Order(), SettingsTextCatalog.GetTranslations(language).Keys.Order());
    }

    [Fact]
    public void ThemesComeInLightDarkPairsAndKeepTheirColorsInThePalette()
    {
        // The second argument asks for the dark or light member of the family. Asking for the
        // darkness the theme already has returns the theme itself.
        Assert.Equal("celadon-dark", SettingsThemeCatalog.GetPairedTheme("celadon-light", true)!.Id);
        Assert.Equal("stone-light", SettingsThemeCatalog.GetPairedTheme("stone-light", false)!.Id);
        Assert.Null(SettingsThemeCatalog.GetPairedTheme("missing", true));
        // For every theme, the pair keeps FamilyId and flips IsDark, the name key has source text,
        // and ToPalette copies each colour into the matching palette field.
        foreach (SettingsThemeDefinition theme in SettingsThemeCatalog.All)
        {
            SettingsThemeDefinition paired = SettingsThemeCatalog.GetPairedTheme(theme.Id, !theme.IsDark)!;
            Assert.Equal((theme.FamilyId, !theme.IsDark), (paired.FamilyId, paired.IsDark));
            Assert.True(SettingsTextCatalog.TryGetSource(theme.NameKey, out _), theme.NameKey);
            CustomThemePalette p = theme.ToPalette();
            Assert.Equal(
                (theme.IsDark, theme.Window, theme.Sidebar, theme.Panel, theme.Input, theme.Border, theme.Text, theme.SecondaryText, theme.Accent, theme.AccentForeground, theme.Hover, theme.Separator, theme.Selected),
                (p.IsDark, p.WindowStart, p.SidebarStart, p.PanelStart, p.InputStart, p.Border, p.TextPrimary, p.TextSecondary, p.AccentStart, p.AccentForeground, p.Hover, p.Separator, p.SelectedBackground));
        }
    }

    [Fact]
    public void ToolbarOrderGroupsByCategoryAndMovesStayInCategory()
    {
        // The second Save is dropped and items are regrouped by category, keeping first-seen order
        // inside each category. Arrow before Text and Save before PinImage come from their input
        // order.
        string[] order = ToolbarFeatureLayout.NormalizeOrder(["Plugin", "Save", "UndoRedo", "Arrow", "Save", "PinImage", "Text"]);
        Assert.Equal(["Arrow", "Text", "Save", "PinImage", "UndoRedo", "Plugin"], order);

        // The target index counts from the start of the item's category, not from the start of the
        // whole list.
        Assert.Equal(["Text", "Arrow", "Save", "PinImage", "UndoRedo", "Plugin"], ToolbarFeatureLayout.MoveWithinCategory(order, "Text", 0));
        // Index 0 within its category puts PinImage ahead of Save, which shows the two share a
        // category.
        Assert.Equal(["Arrow", "Text", "PinImage", "Save", "UndoRedo", "Plugin"], ToolbarFeatureLayout.MoveWithinCategory(order, "PinImage", 0));
        // An index past the end of the category, here 99, places the item last in that category.
        Assert.Equal(["Arrow", "Text", "PinImage", "Save", "UndoRedo", "Plugin"], ToolbarFeatureLayout.MoveWithinCategory(order, "Save", 99));
        // Moving an item to the place it already holds returns the order unchanged. An unknown id
        // also leaves the order unchanged.
        Assert.Equal(order, ToolbarFeatureLayout.MoveWithinCategory(order, "UndoRedo", 0));
        Assert.Equal(order, ToolbarFeatureLayout.MoveWithinCategory(order, "Missing", 0));
    }
}
