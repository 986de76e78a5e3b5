using System.Collections.Concurrent;

namespace TalteNor.Core.Diagnostics;

public sealed record RuntimeDiagnosticRecord(DateTimeOffset At, string Source, string ExceptionType, string Message, IReadOnlyList<string> Tags);

/// <summary>Keeps the most recent unexpected failures in memory, where a settings page or a report can read them.</summary>
public static class RuntimeDiagnostics
{
    private const int Capacity = 100;
    private static readonly ConcurrentQueue<RuntimeDiagnosticRecord> Records = new();

    public static IReadOnlyList<RuntimeDiagnosticRecord> Recent => Records.ToArray();

    public static void RecordException(string source, Exception exception, string[]? tags = null)
    {
        try
        {
            Records.Enqueue(new(DateTimeOffset.UtcNow, source, exception.GetType().FullName ?? exception.GetType().Name, exception.Message, tags ?? []));
            while (Records.Count > Capacity && Records.TryDequeue(out _))
            {
            }
        }
        catch
        {
            // Diagnostics never take the caller down with them.
        }
    }
}
