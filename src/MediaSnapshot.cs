/*
 * Immutable records carry media session state: a full track snapshot with cover bytes and hash, a
 * brief session summary, and a paused session reference.
 */
using Windows.Media.Control;

namespace OBSTrackDesktop;

internal sealed record MediaSnapshot(
    string Title,
    string Artist,
    string Album,
    string PlayerId,
    string PlayerName,
    bool Playing,
    int Position,
    int Duration,
    byte[] Cover,
    string CoverType,
    string CoverHash);

internal sealed record SessionInfo(string AppId, string Name, bool Playing);
/// <summary>
/// Keeps the live Windows media session object itself, so the caller can act on that session later.
/// </summary>
internal sealed record PausedMedia(GlobalSystemMediaTransportControlsSession Session, string AppId);
