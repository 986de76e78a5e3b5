namespace TalteNor.Core.Markdown;

public sealed record MarkdownAiConfiguration(
    string Endpoint,
    string Model,
    string ApiKey);
