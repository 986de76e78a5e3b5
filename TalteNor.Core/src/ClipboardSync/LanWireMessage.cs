/*
 * Carries one LAN sync message as an immutable record whose properties are set through
 * initializers. Strings default to empty, Version to 1, Attachments to an empty array and
 * Collections to both flags false. ErrorCode is the only property declared nullable.
 */
namespace TalteNor.Core.ClipboardSync;

internal sealed record LanWireMessage
{
    public int Version { get; init; } = 1;
    public string Operation { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public int Port { get; init; }
    public string Secret { get; init; } = "";
    public string Id { get; init; } = "";
    public string OriginDeviceId { get; init; } = "";
    public ClipboardLanContentKind Kind { get; init; }
    public string Text { get; init; } = "";
    public IReadOnlyList<LanSyncAttachment> Attachments { get; init; } =
        Array.Empty<LanSyncAttachment>();
    public LanSyncCollections Collections { get; init; } = new(false, false);
    public string? ErrorCode { get; init; }
}
