using System.Text.RegularExpressions;

namespace TalteNor.Core.Markdown;

/// <summary>
/// Compiled regex patterns used by the HTML-to-Markdown converter components.
/// </summary>
internal static partial class ShellSessionDetector
{
    /// <summary>
    /// Detects shell/system-administration commands at the start of an inline code span.
    /// Covers sudo systemctl, curl, apt/dnf/yum, chmod, mkdir, cp, etc.
    /// </summary>
    [GeneratedRegex(@"^(?:sudo\s+(?:-\S+\s+)*)?(?:systemctl\s+(?:status|start|stop|restart|reload|enable|disable|mask|unmask|daemon-reload|list-units|is-active|is-enabled)(?:\s|$)|curl\s+(?:-\S+|https?://\S+)(?:\s|$)|(?:apt(?:-get)?|dnf|yum)\s+(?:update|upgrade|install|remove|search)(?:\s|$)|(?:chmod|chown|mkdir|cp|mv|rm|tee)\s+\S)")]
    public static partial Regex AllowedCommandRegex();
}

internal static partial class HtmlTableParser
{
    /// <summary>
    /// Matches a complete HTML table element including content.
    /// </summary>
    [GeneratedRegex(@"<table\b[^>]*>(.*?)</table\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase, 200)]
    public static partial Regex HtmlTableRegex();

    /// <summary>
    /// Matches a table row.
    /// </summary>
    [GeneratedRegex(@"<tr\b[^>]*>(.*?)</tr\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    public static partial Regex HtmlRowRegex();

    /// <summary>
    /// Matches table cell (td or th). Group 1 = attrs, Group 2 = content.
    /// </summary>
    [GeneratedRegex(@"<t[dh]\b([^>]*)>(.*?)</t[dh]\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    public static partial Regex HtmlCellRegex();

    /// <summary>
    /// Extracts rowspan/colspan from attributes.
    /// </summary>
    [GeneratedRegex(@"\b(rowspan|colspan)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    public static partial Regex SpanAttributeRegex();
}

internal static partial class HtmlCleanup
{
    /// <summary>
    /// Matches script and style elements including contents.
    /// </summary>
    [GeneratedRegex(@"<(?:script|style)\b[^>]*>.*?</(?:script|style)\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    public static partial Regex ScriptStyleRegex();

    /// <summary>
    /// Matches &lt;br&gt;, &lt;br/&gt;, &lt;br /&gt; tags.
    /// </summary>
    [GeneratedRegex(@"<br\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    public static partial Regex LineBreakRegex();

    /// <summary>Matches any HTML tag.</summary>
    [GeneratedRegex(@"<[^>]*>", RegexOptions.NonBacktracking, 200)]
    public static partial Regex HtmlTagRegex();

    /// <summary>Detects HTML table elements.</summary>
    [GeneratedRegex(@"<table\b", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    public static partial Regex TableOpenRegex();
}
