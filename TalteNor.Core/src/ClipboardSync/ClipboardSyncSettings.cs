/*
 * Holds shared values for LAN clipboard sync: the default listen port, pairing failure reasons,
 * content kinds, and small records for peer status, collection flags and attachment descriptions.
 */
namespace TalteNor.Core.ClipboardSync;

public static class ClipboardSyncSettings
{
    public const int DefaultListenPort = 47_321;
}

public enum ClipboardLanPairingFailure
{
    InvalidInvitation,
    Expired,
    Rejected,
    Unreachable,
}

public enum ClipboardLanContentKind
{
    Text,
    Image,
    Files,
}

public sealed record LanSyncPeerStatus(string Id, string Name, string State);

public sealed record LanSyncCollections(bool Pinned, bool Tagged);

public sealed record LanSyncAttachment(string Name, ClipboardLanContentKind Kind, long Length);
