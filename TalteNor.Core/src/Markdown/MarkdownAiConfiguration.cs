/*
 * Groups an API URL, model name and key into one immutable record.
 */
namespace TalteNor.Core.Markdown;

public sealed record MarkdownAiConfiguration(
    string ApiUrl,
    string ModelName,
    string ApiKey);
