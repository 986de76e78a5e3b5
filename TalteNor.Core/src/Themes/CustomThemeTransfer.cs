/*
 * Moves custom theme lists in and out of a JSON settings object under a single "customThemes"
 * property. Read checks the raw JSON strictly before deserializing. Export, Merge and
 * RequireUnchanged all pass themes through Validate, which normalizes each theme, rejects
 * duplicate ids and enforces the 64-theme cap. RequireUnchanged compares exported forms so that
 * only normalized content counts. Every failure surfaces as a CustomThemeTransferException
 * carrying a failure kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalteNor.Core.Themes;

public static class CustomThemeTransfer {
    public const string PropertyName="customThemes";
    public const int MaximumThemes=64;
    /// <summary>
    /// Case-insensitive binding means "Id" and "id" would fill the same property, which is why Read
    /// rejects keys that differ only by case.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true};
    private static readonly HashSet<string> Fields=new(["id","name","isDark","accentHex","colors"],StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Roles=new(CustomThemeColors.Roles,StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This can still throw UnsupportedFields when several case variants of the property exist.
    /// </summary>
    public static bool ContainsThemes(JsonObject settings)=>TryGetThemeNode(settings,out _);

    public static JsonObject Export(IEnumerable<CustomThemeDefinition> themes)
        =>new(){[PropertyName]=JsonSerializer.SerializeToNode(Validate(themes),Json)};

    public static CustomThemeDefinition[] Read(JsonObject settings) {
        if(!TryGetThemeNode(settings,out var node))throw new CustomThemeTransferException(CustomThemeTransferFailure.MissingThemes);
        if(node is not JsonArray array)throw new CustomThemeTransferException(CustomThemeTransferFailure.InvalidTheme);
        // This early count check avoids deserializing an oversized array; Validate enforces the
        // same cap again.
        if(array.Count>MaximumThemes)throw new CustomThemeTransferException(CustomThemeTransferFailure.TooManyThemes);
        var themes=new List<CustomThemeDefinition>();
        foreach(var item in array) {
            if(item is not JsonObject theme)throw new CustomThemeTransferException(CustomThemeTransferFailure.InvalidTheme);
            // The second test catches keys that differ only by case, such as "name" and "Name",
            // which would otherwise bind to one property.
            if(theme.Any(pair=>!Fields.Contains(pair.Key))
                ||theme.Select(pair=>pair.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=theme.Count)
                throw new CustomThemeTransferException(CustomThemeTransferFailure.UnsupportedFields);
            // Only "colors" is optional; a theme missing any of these four keys is rejected.
            foreach(var required in new[]{"id","name","isDark","accentHex"})
                if(!theme.Any(pair=>pair.Key.Equals(required,StringComparison.OrdinalIgnoreCase)))throw new CustomThemeTransferException(CustomThemeTransferFailure.InvalidTheme);
            // A non-object "colors" value yields null here, skips the role check and is left for
            // deserialization to reject.
            var colors=theme.FirstOrDefault(pair=>pair.Key.Equals("colors",StringComparison.OrdinalIgnoreCase)).Value as JsonObject;
            if(colors!=null&&(colors.Any(pair=>!Roles.Contains(pair.Key))
                ||colors.Select(pair=>pair.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=colors.Count))
                throw new CustomThemeTransferException(CustomThemeTransferFailure.UnsupportedFields);
            // Deserializer and format errors all collapse into InvalidTheme, so callers see a
            // single failure kind.
            try{themes.Add(JsonSerializer.Deserialize<CustomThemeDefinition>(theme,Json)??throw new CustomThemeTransferException(CustomThemeTransferFailure.InvalidTheme));}
            catch(Exception ex)when(ex is JsonException or InvalidOperationException or FormatException)
            {throw new CustomThemeTransferException(CustomThemeTransferFailure.InvalidTheme);}
        }
        return Validate(themes);
    }

    public static CustomThemeImportPlan Merge(IEnumerable<CustomThemeDefinition> current,
        IEnumerable<CustomThemeDefinition> incoming) {
        // Existing themes keep their order. Incoming themes replace a match in place, and new ones
        // are appended.
        var imported=Validate(incoming);var result=current.ToList();var added=0;var replaced=0;
        foreach(var theme in imported) {
            // Ids match case-insensitively here, while Validate treats ids that differ only by
            // case as distinct.
            var index=result.FindIndex(value=>value.Id.Equals(theme.Id,StringComparison.OrdinalIgnoreCase));
            if(index<0){result.Add(theme);added++;}else{result[index]=theme;replaced++;}
        }
        // With 63 current themes and 2 new ones, the result holds 65, which exceeds the cap and
        // throws.
        if(result.Count>MaximumThemes)throw new CustomThemeTransferException(CustomThemeTransferFailure.TooManyThemes);
        return new(result.ToArray(),added,replaced);
    }

    public static void RequireUnchanged(IEnumerable<CustomThemeDefinition> expected,
        IEnumerable<CustomThemeDefinition> actual) {
        // Export validates both lists first, so an invalid theme on either side throws before any
        // comparison.
        if(!JsonNode.DeepEquals(Export(expected),Export(actual)))
            throw new CustomThemeTransferException(CustomThemeTransferFailure.ConcurrentChange);
    }

    private static CustomThemeDefinition[] Validate(IEnumerable<CustomThemeDefinition> themes) {
        var result=new List<CustomThemeDefinition>();var ids=new HashSet<string>(StringComparer.Ordinal);
        foreach(var value in themes) {
            // Reaching this with 64 themes already accepted means a 65th exists, so the loop
            // throws without reading further.
            if(result.Count==MaximumThemes)throw new CustomThemeTransferException(CustomThemeTransferFailure.TooManyThemes);
            if(!CustomThemeDefinition.TryNormalize(value,out var theme,out _))
                throw new CustomThemeTransferException(CustomThemeTransferFailure.InvalidTheme);
            // The id check runs on the normalized theme, not on the raw input.
            if(!ids.Add(theme.Id))throw new CustomThemeTransferException(CustomThemeTransferFailure.DuplicateId);
            result.Add(theme);
        }
        return result.ToArray();
    }

    private static bool TryGetThemeNode(JsonObject settings,out JsonNode? node) {
        var matches=settings.Where(pair=>pair.Key.Equals(PropertyName,StringComparison.OrdinalIgnoreCase)).ToArray();
        // Several case variants of "customThemes" make it ambiguous which one to read, so the
        // lookup fails instead of picking one.
        if(matches.Length>1)throw new CustomThemeTransferException(CustomThemeTransferFailure.UnsupportedFields);
        node=matches.Length==1?matches[0].Value:null;return matches.Length==1;
    }
}
