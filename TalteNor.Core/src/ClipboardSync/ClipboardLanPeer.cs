/*
 * Immutable record of one peer's id, name, address, port, certificate string, enabled flag and
 * pairing time, set only through initializers.
 */
namespace TalteNor.Core.ClipboardSync;

public sealed record ClipboardLanPeer
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Address { get; init; } = "";
    /// <summary>
    /// Falls back to the shared default listen port when an initializer omits it.
    /// </summary>
    public int Port { get; init; } = ClipboardSyncSettings.DefaultListenPort;
    public string CertificateSha256 { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public DateTimeOffset PairedAt { get; init; }
}
