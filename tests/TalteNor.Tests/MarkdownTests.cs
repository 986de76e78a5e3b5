/*
 * Tests TalteNor.Core.Markdown. The converter turns recognised text, optionally with per-line
 * geometry, into Markdown, and further tests cover plain-text escaping, TSV pipe tables, the AI
 * enhancer, the content guard, Markdig-based preview and statistics, math normalisation, preview
 * budgets and the clipboard table document. The AI tests share one Basic conversion result and
 * send it through ChatServer, which records each request and returns a canned reply. They then
 * check that every failure falls back to the Basic Markdown with a notice instead of throwing.
 */
using System.Net;
using System.Text.Json;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using TalteNor.Core.Diagnostics;
using TalteNor.Core.Markdown;

namespace TalteNor.Tests;

public class MarkdownTests
{
    /// <summary>
    /// Places every line at the same left edge and width, so only the vertical position and the
    /// size argument differ between lines.
    /// </summary>
    private static MarkdownTextLine Line(string text, double y, double size) => new(text, 0, y, 200, size, size);

    [Fact]
    public void Convert_UsesLineGeometryForHeadingsBulletsAndCode()
    {
        // Line sizes of 30 and 20 become the # and ## headings. Bullet lines become "-" items, and
        // the fenced block is kept verbatim, so its asterisk is not escaped. The last two lines
        // have no geometry and are wrapped in a new fence as code.
        var text = "Report\nDetails\nprice 5 * 3\n• apples\n• pears\n```\na*b\n```\nvar x = 1;\nreturn x;";
        MarkdownTextLine[] lines =
        [
            Line("Report", 0, 30), Line("Details", 40, 20), Line("price 5 * 3", 70, 12),
            Line("• apples", 90, 12), Line("• pears", 110, 12)
        ];

        var result = MarkdownConverter.Convert(text, lines);

        Assert.Equal(
            "# Report\n\n## Details\n\nprice 5 \\* 3\n- apples\n- pears\n```\na*b\n```\n\n```\nvar x = 1;\nreturn x;\n```",
            result.Markdown);
        Assert.Equal([MarkdownNotice.InferredStructure], result.Notices);
        Assert.Equal(MarkdownConversionMode.Basic, result.ConversionMode);
    }

    [Theory]
    [InlineData(20, 0, true)]
    [InlineData(20, 50, false)]
    [InlineData(60, 0, false)]
    public void Convert_MiddleDotsBecomeAListOnlyWhenAligned(double y, double x, bool list)
    {
        // Only the second line's position varies: directly below at x 0 it forms a list, while an
        // indent of 50 or a gap down to y 60 keeps the dots as text.
        MarkdownTextLine[] lines = [Line("· one", 0, 12), new("· two", x, y, 200, 12, 12)];
        var markdown = MarkdownConverter.Convert("· one\n· two", lines).Markdown;
        Assert.Equal(list ? "- one\n- two" : "· one\n· two", markdown);
    }

    [Fact]
    public void Convert_KeepsAuthoredMarkdownAndEscapesPlainText()
    {
        const string authored = "# Title\n- item *x* and a_b";
        // Text that already parses as Markdown is returned unchanged and produces no notices.
        Assert.Equal(authored, MarkdownConverter.Convert(authored).Markdown);
        Assert.Empty(MarkdownConverter.Convert(authored).Notices);

        // Without geometry, two consecutive middle-dot lines still become a list, while a single
        // dot line stays as text and yields the PlainTextStructure notice.
        var plain = MarkdownConverter.Convert("a_b [c]\n· one\n· two");
        Assert.Equal("a\\_b \\[c\\]\n- one\n- two", plain.Markdown);
        var single = MarkdownConverter.Convert("a_b\n· lonely dot");
        Assert.Equal("a\\_b\n· lonely dot", single.Markdown);
        Assert.Equal([MarkdownNotice.PlainTextStructure], single.Notices);
    }

    [Fact]
    public void ConvertTsv_BuildsPipeTable()
    {
        // CRLF tab-separated text becomes a pipe table. The pipe inside a cell is escaped, and the
        // trailing line break adds no empty row.
        var result = MarkdownConverter.Convert("名称\t数量\r\n苹果|红\t3\r\n");
        Assert.Equal("| 名称 | 数量 |\n| --- | --- |\n| 苹果\\|红 | 3 |", result.Markdown);
        Assert.Equal([MarkdownNotice.TableStructure], result.Notices);

        // Rows with different cell counts do not form a table, so tabs are shown as four spaces
        // while OriginalText keeps the tabs.
        var ragged = MarkdownConverter.ConvertTsv("a\tb\nc");
        Assert.Equal("a    b\nc", ragged.Markdown);
        Assert.Equal("a\tb\nc", ragged.OriginalText);
    }

    [Theory]
    [InlineData("# not heading", "\\# not heading")]
    [InlineData("  - x + y", "  \\- x + y")]
    [InlineData("12) x 3.5", "12\\) x 3.5")]
    [InlineData("1. x", "1\\. x")]
    [InlineData("a_b*c`d\\e", "a\\_b\\*c\\`d\\\\e")]
    [InlineData("$5 | <b> [x]", "\\$5 \\| \\<b\\> \\[x\\]")]
    public void EscapePlainText_EscapesMarkdownSyntax(string text, string expected)
        => Assert.Equal(expected, MarkdownConverter.EscapePlainText(text));

    /// <summary>
    /// Records the URI, Authorization header and body of every request before calling reply. A
    /// reply that throws therefore simulates a transport failure after the request was seen.
    /// </summary>
    private sealed class ChatServer(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<(Uri Uri, string? Auth, string Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Sent.Add((request.RequestUri!, request.Headers.Authorization?.ToString(), await request.Content!.ReadAsStringAsync(token)));
            return reply();
        }
    }

    /// <summary>
    /// Builds a chat-completions style body, with the answer in choices[0].message.content and the
    /// finish reason beside it. A null content serialises as JSON null.
    /// </summary>
    private static HttpResponseMessage Reply(string? content, string finish = "stop") => new(HttpStatusCode.OK)
    {
        Content = new StringContent(JsonSerializer.Serialize(new
        {
            choices = new[] { new { index = 0, finish_reason = finish, message = new { role = "assistant", content } } }
        }))
    };

    /// <summary>
    /// Computed once and shared by every enhancer test, and its Markdown is pinned at the start of
    /// the URL theory.
    /// </summary>
    private static readonly MarkdownConversionResult Basic = MarkdownConverter.Convert("Shopping\n• milk\n• eggs");

    private static async Task<(MarkdownConversionResult Result, ChatServer Server)> Enhance(
        Func<HttpResponseMessage> reply, string url = "http://127.0.0.1:8080/v1", string key = "sk-test")
    {
        var server = new ChatServer(reply);
        using var client = new HttpClient(server);
        // Every call uses model "m1", which the tests read back from the request body and from
        // ModelName.
        var result = await MarkdownAiEnhancer.EnhanceAsync(Basic, new MarkdownAiConfiguration(url, "m1", key), client);
        return (result, server);
    }

    [Theory]
    [InlineData("http://127.0.0.1:8080/v1", "http://127.0.0.1:8080/v1/chat/completions")]
    [InlineData("http://localhost:1234", "http://localhost:1234/v1/chat/completions")]
    [InlineData("http://[::1]:9/v1/models/?a=1#f", "http://[::1]:9/v1/chat/completions")]
    [InlineData("http://127.0.0.1:8080/api/chat/completions", "http://127.0.0.1:8080/api/chat/completions")]
    [InlineData("https://api.deepseek.com", "https://api.deepseek.com/chat/completions")]
    public async Task EnhanceAsync_AcceptsAnswerThatKeepsTheText(string url, string sentTo)
    {
        Assert.Equal("Shopping\n- milk\n- eggs", Basic.Markdown);
        // The answer arrives inside a markdown code fence, and the accepted result has that fence
        // stripped.
        var (result, server) = await Enhance(() => Reply("```markdown\n## Shopping\n\n- milk\n- eggs\n```"), url);

        var (uri, auth, body) = Assert.Single(server.Sent);
        Assert.Equal(sentTo, uri.AbsoluteUri);
        Assert.Equal("Bearer sk-test", auth);
        using var json = JsonDocument.Parse(body);
        Assert.Equal("m1", json.RootElement.GetProperty("model").GetString());
        // The second message carries the Basic Markdown exactly as converted.
        Assert.Equal(Basic.Markdown, json.RootElement.GetProperty("messages")[1].GetProperty("content").GetString());

        Assert.True(result.UsedAi);
        Assert.Equal("## Shopping\n\n- milk\n- eggs", result.Markdown);
        Assert.Equal(MarkdownConversionMode.Enhanced, result.ConversionMode);
        Assert.Equal(MarkdownAiFailure.None, result.AiFailure);
        Assert.Equal("m1", result.ModelName);
        // The first value is the character count of the accepted answer: 11 + 2 + 6 + 1 + 6 = 26.
        Assert.Equal(new MarkdownStatistics(26, 3, 1, 2, 0, 0), result.Statistics);
        Assert.Equal([MarkdownNotice.InferredStructure, MarkdownNotice.AiEnhanced], result.Notices);
    }

    [Fact]
    public void Statistics_CountWhatMarkdigParses()
    {
        var markdown = "# Title\n#tag\n\n1) one\n2) two\n\n| a | b |\n| --- | --- |\n| 1 | 2 |\n\n```\ncode\n```\n\n$$\nx\n$$\n";

        // "#tag" has no space after the hash, so CommonMark reads it as paragraph text, not a
        // heading. The first value again counts characters, 86 for this source.
        Assert.Equal(new MarkdownStatistics(86, 13, 1, 2, 2, 1), MarkdownStatistics.Compute(markdown));
    }

    [Fact]
    public async Task EnhanceAsync_RefusesAnswerThatChangesTheText()
    {
        // Replacing "eggs" with "bread" changes the text, so the answer is discarded, Basic is
        // kept and no statistics are produced.
        var (result, _) = await Enhance(() => Reply("## Shopping\n\n- milk\n- bread"));

        Assert.False(result.UsedAi);
        Assert.Equal(MarkdownAiFailure.ContentChanged, result.AiFailure);
        Assert.Equal(Basic.Markdown, result.Markdown);
        Assert.Equal(MarkdownConversionMode.Basic, result.ConversionMode);
        Assert.Null(result.Statistics);
        Assert.Equal([MarkdownNotice.InferredStructure, MarkdownNotice.AiContentChanged], result.Notices);
    }

    [Theory]
    [InlineData("status", MarkdownAiFailure.Network, 503)]
    [InlineData("length", MarkdownAiFailure.LimitReached, null)]
    [InlineData("empty", MarkdownAiFailure.EmptyResponse, null)]
    [InlineData("null", MarkdownAiFailure.EmptyResponse, null)]
    [InlineData("json", MarkdownAiFailure.InvalidResponse, null)]
    [InlineData("refused", MarkdownAiFailure.Network, null)]
    [InlineData("timeout", MarkdownAiFailure.Timeout, null)]
    [InlineData("huge", MarkdownAiFailure.InvalidResponse, null)]
    [InlineData("nochoices", MarkdownAiFailure.Request, null)]
    public async Task EnhanceAsync_ReportsFailedAnswers(string kind, MarkdownAiFailure failure, int? status)
    {
        // A 503 maps to Network with its status kept, and a "length" finish maps to LimitReached.
        // Blank or null content gives EmptyResponse. Non-JSON or an oversized blank body gives
        // InvalidResponse. A thrown HttpRequestException gives Network, a TaskCanceledException
        // gives Timeout, and JSON without choices gives Request.
        var (result, server) = await Enhance(() => kind switch
        {
            "status" => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("busy") },
            "length" => Reply("## Shopping\n\n- milk\n- eggs", "length"),
            "empty" => Reply("  \n "),
            "null" => Reply(null),
            "json" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>") },
            "refused" => throw new HttpRequestException("refused"),
            "huge" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new string(' ', 1_000_001)) },
            "nochoices" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"error\":{}}") },
            _ => throw new TaskCanceledException()
        });

        // Each failure still produces exactly one request, so the enhancer does not retry.
        Assert.Single(server.Sent);
        Assert.Equal(failure, result.AiFailure);
        Assert.Equal(status, result.AiHttpStatusCode);
        Assert.False(result.UsedAi);
        Assert.Equal(Basic.Markdown, result.Markdown);
        Assert.Equal([MarkdownNotice.InferredStructure, MarkdownNotice.AiUnavailable], result.Notices);
        if (failure == MarkdownAiFailure.Request)
        {
            // A Request failure also leaves an entry in RuntimeDiagnostics.Recent from source
            // MarkdownAiEnhancer tagged background-ai.
            Assert.Contains(RuntimeDiagnostics.Recent, r => r.Source == "MarkdownAiEnhancer" && r.Tags.Contains("background-ai"));
        }
    }

    [Theory]
    [InlineData("http://192.168.1.5:8080/v1", "sk-test")]
    [InlineData("ftp://127.0.0.1/v1", "sk-test")]
    [InlineData("127.0.0.1:8080", "sk-test")]
    [InlineData("http://127.0.0.1:8080/v1", "")]
    [InlineData("http://127.0.0.1:8080/v1", "   ")]
    public async Task EnhanceAsync_RefusesUnsafeRequestWithoutSending(string url, string key)
    {
        var (result, server) = await Enhance(() => Reply("## Shopping\n\n- milk\n- eggs"), url, key);

        Assert.Empty(server.Sent);
        Assert.Equal(MarkdownAiFailure.Request, result.AiFailure);
        Assert.False(result.UsedAi);
    }

    [Theory]
    [InlineData("Title\nmilk", "# Title\n\n- milk", true)]
    [InlineData("1. a\n2. b", "1) a\n2) b", true)]
    [InlineData("Title\nmilk", "# Title\n\n- milk\n- eggs", false)]
    [InlineData("Title\nmilk", "[Title](https://x.test)\nmilk", false)]
    [InlineData("1. a\n2. b", "1. a\n3. b", false)]
    [InlineData("Title", " \n", false)]
    public void ContentGuard_AcceptsOnlyTheSameTextLinksAndNumbers(string original, string candidate, bool preserved)
        => Assert.Equal(preserved, MarkdownContentGuard.PreservesContent(original, candidate));

    [Fact]
    public void Preview_ParsesTablesTasksMathAndLinksButNoHtml()
    {
        // The parse must yield one table, one checked task item, one inline math span and one
        // autolink, but no HtmlInline. ToPlainText keeps the raw tag as text, drops emphasis and
        // code markers, and turns null into an empty string.
        const string source = "| a | b |\n|---|---|\n| 1 | 2 |\n\n- [x] done\n\n$x^2$ see https://a.test <b>bold</b>";
        var document = MarkdownPreview.Parse(source);

        Assert.Single(document.Descendants<Table>());
        Assert.True(Assert.Single(document.Descendants<TaskList>()).Checked);
        Assert.Equal("x^2", Assert.Single(document.Descendants<MathInline>()).Content.ToString());
        Assert.Equal("https://a.test", Assert.Single(document.Descendants<LinkInline>()).Url);
        Assert.Empty(document.Descendants<HtmlInline>());
        Assert.Contains("<b>bold</b>", MarkdownPreview.ToPlainText(source));
        Assert.Equal("a b\n", MarkdownPreview.ToPlainText("**a** `b`"));
        Assert.Equal(string.Empty, MarkdownPreview.ToPlainText(null));
    }

    [Theory]
    [InlineData("$$ \\begin{bmatrix}a & b\\end{bmatrix} $$", "\\left[\\matrix{a & b}\\right]")]
    [InlineData("\\[\\begin{cases}x\\end{cases}\\]", "\\cases{x}")]
    [InlineData("\\begin{aligned}a\\end{aligned}", "\\begin{align}a\\end{align}")]
    [InlineData("$a−b$", "a-b")]
    [InlineData("\\alpha−1 \\{−\\text{a−b} \\operatorname*{x−y}−2", "\\alpha-1 \\{-\\text{a−b} \\operatorname*{x−y}-2")]
    public void MathCompatibility_NormalizesDelimitersEnvironmentsAndMinus(string source, string expected)
        => Assert.Equal(expected, MathPreviewCompatibility.Normalize(source));

    [Fact]
    public void PreviewBudget_ScalesWithMemoryAndRejectsLargeDocuments()
    {
        // Zero gives 4,096, while the smallest positive input hits the 512 floor and the largest
        // hits the 16,384 ceiling. Between them, 262,144 × 1,000 gives 1,000, so the limit grows
        // in proportion to its argument.
        Assert.Equal(4_096, StructuredPreviewBudget.Limit(0));
        Assert.Equal(512, StructuredPreviewBudget.Limit(1));
        Assert.Equal(1_000, StructuredPreviewBudget.Limit(262_144L * 1_000));
        Assert.Equal(16_384, StructuredPreviewBudget.Limit(long.MaxValue));

        // With the same second argument, an 11×11 grid passes and 12×12 fails, 170 paragraphs pass
        // and 171 fail, and a 40-row table fails. These pairs pin the cost each kind of content
        // adds.
        StructuredPreviewBudget.Ensure(Grid(11, 11), 1);
        Assert.Throws<StructuredPreviewSizeException>(() => StructuredPreviewBudget.Ensure(Grid(12, 12), 1));

        StructuredPreviewBudget.Ensure(MarkdownPreview.Parse(string.Concat(Enumerable.Repeat("a\n\n", 170))), 1);
        Assert.Throws<StructuredPreviewSizeException>(() =>
            StructuredPreviewBudget.Ensure(MarkdownPreview.Parse(string.Concat(Enumerable.Repeat("a\n\n", 171))), 1));
        var table = "|a|b|\n|-|-|\n" + string.Concat(Enumerable.Repeat("|1|2|\n", 40));
        Assert.Throws<StructuredPreviewSizeException>(() => StructuredPreviewBudget.Ensure(MarkdownPreview.Parse(table), 1));
    }

    /// <summary>
    /// Passes no HTML, so the document is built from a rows × columns TSV filled with "x".
    /// </summary>
    private static TablePreviewDocument Grid(int rows, int columns) => TablePreviewDocument.FromClipboardHtml(
        null, string.Join('\n', Enumerable.Repeat(string.Join('\t', Enumerable.Repeat("x", columns)), rows)));

    /// <summary>
    /// The HTML carries a clipboard version header, a colspan, a rowspan, an entity, a &lt;br&gt;,
    /// a th, inline style and a script. The TSV shows merged positions as empty fields, the
    /// &lt;br&gt; as a space and the formula with a leading apostrophe.
    /// </summary>
    private const string MergedHtml = "Version:0.9\r\n<html><body><table><tr><td colspan=2>A</td><td>B &amp; C</td></tr>" +
        "<tr><th>c<br>2</th><td rowspan=\"2\" style=\"x\">d</td><td>=1</td></tr><tr><td>f<script>x</script></td><td>g</td></tr></table>";
    private const string MergedTsv = "A\t\tB & C\nc 2\td\t'=1\nf\t\tg\n";

    [Fact]
    public void TableDocument_ReadsMergedCellsAndWritesThemBack()
    {
        var table = TablePreviewDocument.FromClipboardHtml(MergedHtml, MergedTsv);

        Assert.True(table.UsedHtmlStructure);
        Assert.True(table.HasMergedCells);
        Assert.Equal((3, 3), (table.RowCount, table.ColumnCount));
        // Positions covered by a merge have no cell of their own. The <br> becomes a newline, the
        // entity is decoded, and the script body is dropped from "f".
        Assert.Equal(
            ["0,0 1x2 A", "0,2 1x1 B & C", "1,0 1x1 c\n2", "1,1 2x1 d", "1,2 1x1 =1", "2,0 1x1 f", "2,2 1x1 g"],
            table.Cells.Select(c => $"{c.Row},{c.Column} {c.RowSpan}x{c.ColumnSpan} {c.Text}"));

        var html = table.ToClipboardHtml();
        Assert.Contains("colspan=\"2\">A</td>", html);
        Assert.Contains("rowspan=\"2\">d</td>", html);
        Assert.Contains(">B &amp; C</td>", html);
        Assert.Contains(">c<br>2</td>", html);
        // Writing the cells back as HTML and reading them again must give equal cells.
        Assert.Equal(table.Cells, TablePreviewDocument.FromClipboardHtml(html, MergedTsv).Cells);

        // The HTML must agree with the TSV, and a merged cell may not hide TSV text.
        Assert.False(TablePreviewDocument.FromClipboardHtml(MergedHtml, MergedTsv.Replace("g", "h")).UsedHtmlStructure);
        // Text "z" in a position the rowspan covers makes the HTML disagree with the TSV, so the
        // document falls back to a plain 3×3 grid.
        var hidden = TablePreviewDocument.FromClipboardHtml(MergedHtml, MergedTsv.Replace("f\t\tg", "f\tz\tg"));
        Assert.False(hidden.UsedHtmlStructure);
        Assert.Equal(9, hidden.Cells.Count);
        // A TSV that lacks the HTML's last row also forces the fallback.
        Assert.False(TablePreviewDocument.FromClipboardHtml(MergedHtml, "A\t\tB & C\nc 2\td\t'=1\n").UsedHtmlStructure);
    }

    [Fact]
    public void TableDocument_WithTsvKeepsMergesUnlessTheEditBreaksThem()
    {
        var table = TablePreviewDocument.FromClipboardHtml(MergedHtml, MergedTsv);

        // Changing only the text of a merge's anchor cell keeps the merges. Cells whose TSV text
        // is unchanged keep the HTML form, such as the newline and the formula without an
        // apostrophe.
        var edited = table.WithTsv("A2\t\tB & C\nc 2\td\t'=1\nf\t\tg");
        Assert.False(edited.StructureChanged);
        Assert.True(edited.HasMergedCells);
        Assert.Equal("A2", edited.Cells[0].Text);
        Assert.Equal("c\n2", edited.Cells[2].Text);
        Assert.Equal("=1", edited.Cells[4].Text);

        // Text typed into a covered position breaks the merges, and the text becomes an ordinary
        // cell.
        var intoCovered = table.WithTsv("A\tX\tB & C\nc 2\td\t'=1\nf\t\tg");
        Assert.True(intoCovered.StructureChanged);
        Assert.False(intoCovered.HasMergedCells);
        Assert.Equal("X", intoCovered.Cells[1].Text);
        Assert.True(table.WithTsv("a\tb").StructureChanged);
        // A row with fewer tabs than the widest row is padded, so unchanged text keeps its merge.
        var ragged = TablePreviewDocument.FromClipboardHtml("<table><tr><td colspan=2>A</td></tr><tr><td>b</td><td>c</td></tr></table>", "A\nb\tc").WithTsv("A\nb\tc");
        Assert.False(ragged.StructureChanged);
        Assert.True(ragged.HasMergedCells);
    }

    [Fact]
    public void TableDocument_RejectsTablesPastTheSizeLimit()
    {
        // 4,096 rows are accepted and 4,097 throw. A 300×334 grid and a TSV over two million
        // characters also throw, while oversized HTML is only ignored in favour of the TSV.
        Assert.Equal(4_096, TablePreviewDocument.FromClipboardHtml(null, string.Concat(Enumerable.Repeat("a\n", 4_096))).RowCount);
        Assert.Throws<TablePreviewSizeException>(() => TablePreviewDocument.FromClipboardHtml(null, string.Concat(Enumerable.Repeat("a\n", 4_097))));
        Assert.Throws<TablePreviewSizeException>(() => Grid(300, 334));
        Assert.Throws<TablePreviewSizeException>(() => TablePreviewDocument.FromClipboardHtml("<table>", new string('a', 2_000_001)));
        Assert.False(TablePreviewDocument.FromClipboardHtml(new string(' ', 2_000_001) + MergedHtml, MergedTsv).UsedHtmlStructure);
    }
}
