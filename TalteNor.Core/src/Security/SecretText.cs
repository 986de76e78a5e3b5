namespace TalteNor.Core.Security;

public static class SecretText
{
    /// <summary>Hands a stored key out as memory so callers copy it only where it is sent.</summary>
    public static bool TryAsSpan(this string? secret, out ReadOnlyMemory<char> key)
    {
        key = string.IsNullOrWhiteSpace(secret) ? ReadOnlyMemory<char>.Empty : secret.AsMemory();
        return !key.IsEmpty;
    }
}
