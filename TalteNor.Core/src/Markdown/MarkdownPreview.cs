using Markdig;
using Markdig.Syntax;

namespace TalteNor.Core.Markdown;

/// <summary>提供复用的 Markdown 解析服务。</summary>
public static class MarkdownPreview
{
    /// <summary>包含表格、任务列表、自动链接和数学公式的解析管道，禁用 HTML。</summary>
    public static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseTaskLists()
        .UseAutoLinks()
        .UseMathematics()
        .DisableHtml()
        .Build();

    /// <summary>解析 Markdown。</summary>
    public static MarkdownDocument Parse(string? markdown) => Markdig.Markdown.Parse(markdown ?? string.Empty, Pipeline);

    /// <summary>返回 Markdown 的纯文本近似内容；公式保留语法形式。</summary>
    public static string ToPlainText(string? markdown) => Markdig.Markdown.ToPlainText(markdown ?? string.Empty, Pipeline);
}
