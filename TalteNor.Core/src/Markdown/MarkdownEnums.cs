/*
 * Names the notices, the AI failure reasons and the basic or enhanced conversion modes used by
 * Markdown conversion.
 */
namespace TalteNor.Core.Markdown;

public enum MarkdownNotice
{
    InferredStructure,
    PlainTextStructure,
    TableStructure,
    AiEnhanced,
    AiUnavailable,
    AiContentChanged,
}

public enum MarkdownAiFailure
{
    None,
    Request,
    Network,
    Timeout,
    InvalidResponse,
    EmptyResponse,
    LimitReached,
    ContentChanged,
}

public enum MarkdownConversionMode
{
    Basic,
    Enhanced,
}
