/*
 * Record types describe LAN clipboard sync state, pairing invitations and outgoing items, and a
 * pairing exception carries a failure reason. Only outgoing blobs hold logic: each blob supplies
 * its content as a read-only stream, taken from a file path or from in-memory bytes.
 */
using System.Text.Json.Serialization;

namespace TalteNor.Core.ClipboardSync;

public sealed record LanSyncInvitationStatus(
    string Id,
    DateTimeOffset ExpiresAt,
    string State,
    ClipboardLanPeer? PairedPeer = null);

public sealed record LanSyncStatus(
    string DeviceId,
    string State,
    int PendingItems,
    long ReceivedBytes,
    long SentBytes,
    IReadOnlyList<LanSyncPeerStatus> Peers,
    string? ErrorCode = null,
    LanSyncInvitationStatus? Invitation = null);

public sealed record LanSyncInvitation(
    int Version,
    string DeviceId,
    string Name,
    string Address,
    int Port,
    string CertificateSha256,
    string Secret,
    DateTimeOffset ExpiresAt)
{
    public string? InvitationId { get; init; }
}

public sealed class ClipboardLanPairingException : InvalidOperationException
{
    public ClipboardLanPairingFailure Reason { get; }
}

public sealed record LanSyncOutgoingBlob(string Name, ClipboardLanContentKind Kind, string? FilePath = null, byte[]? Bytes = null)
{
    /// <summary>
    /// When both are set, FilePath wins over Bytes; with neither set, an empty read-only stream is
    /// returned.
    /// </summary>
    public Stream OpenRead()
    {
        if (FilePath is not null)
        {
            // Directories and reparse points, such as symbolic links, are rejected before opening,
            // so only a regular file's own content is read.
            if ((File.GetAttributes(FilePath) &
                 (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new IOException("unsupported-file");
            }

            // The stream is opened for asynchronous sequential reading with a 128 KiB buffer, and
            // the caller must dispose it.
            return new FileStream(
                FilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
        }

        return new MemoryStream(Bytes ?? [], writable: false);
    }
}

public sealed record LanSyncOutgoingItem(
    string Id,
    ClipboardLanContentKind Kind,
    string Text,
    IReadOnlyList<LanSyncOutgoingBlob> Blobs,
    LanSyncCollections? Collections = null);
