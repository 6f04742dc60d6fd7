using System.Security.Cryptography;
using Windows.Media.Control;

namespace OBSTrackDesktop;

/// <summary>
/// 讀 Windows 的媒體工作階段：哪個播放器在播什麼、播到哪，也替【BGM】暫停與繼續播放。
/// </summary>
internal sealed class MediaWatcher
{
    /// <summary>Released at most once by Poke, as BgmClient's wake is.</summary>
    private readonly SemaphoreSlim wake = new(0);
    private GlobalSystemMediaTransportControlsSessionManager? manager;
    // The cover of the last track, read again only when the track changes.
    private string coverKey = "";
    private (byte[] Bytes, string Type, string Hash) cover = ([], "", "");

    /// <summary>Throws when the system has no media session manager (before Windows 10 1809).</summary>
    public async Task StartAsync() => manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();

    public async Task<MediaSnapshot?> ReadAsync(string filter)
    {
        var session = Pick(filter);
        if (session is null) return null;
        var properties = await session.TryGetMediaPropertiesAsync();
        if (properties is null || string.IsNullOrEmpty(properties.Title)) return null;

        var appId = session.SourceAppUserModelId ?? "";
        var playing = IsPlaying(session);
        var timeline = session.GetTimelineProperties();
        var duration = (int)timeline.EndTime.TotalSeconds;
        var position = timeline.Position;
        // The timeline is as of LastUpdatedTime; while playing, the time since has been played too.
        if (playing) position += DateTimeOffset.Now - timeline.LastUpdatedTime;
        var seconds = Math.Max(0, (int)position.TotalSeconds);
        if (duration > 0) seconds = Math.Min(seconds, duration);

        var key = string.Join("\n", appId, properties.Title, properties.Artist, properties.AlbumTitle);
        if (key != coverKey)
        {
            cover = await ReadCoverAsync(properties);
            coverKey = key;
        }

        return new MediaSnapshot(properties.Title, properties.Artist ?? "", properties.AlbumTitle ?? "", appId,
            PlayerNames.Friendly(appId), playing, seconds, Math.Max(0, duration), cover.Bytes, cover.Type, cover.Hash);
    }

    public List<SessionInfo> ListSessions() => Sessions()
        .GroupBy(s => s.SourceAppUserModelId ?? "", StringComparer.OrdinalIgnoreCase)
        .Select(g => new SessionInfo(g.Key, PlayerNames.Friendly(g.Key), g.Any(IsPlaying)))
        .ToList();

    public string? PlayingAppId(string filter) => Pick(filter) is { } session && IsPlaying(session) ? session.SourceAppUserModelId : null;

    public async Task<PausedMedia?> PauseAsync(string filter)
    {
        if (Pick(filter) is not { } session || !IsPlaying(session)) return null;
        return await session.TryPauseAsync() ? new PausedMedia(session, session.SourceAppUserModelId) : null;
    }

    public async Task ResumeAsync(PausedMedia media) => await media.Session.TryPlayAsync();

    /// <summary>Waits up to the delay, or until Poke.</summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken token) => wake.WaitAsync(delay, token);

    public void Poke()
    {
        if (wake.CurrentCount == 0) wake.Release();
    }

    private IReadOnlyList<GlobalSystemMediaTransportControlsSession> Sessions() => manager?.GetSessions() ?? [];

    /// <summary>The session the filter picks: a playing one first, then the system's current one.</summary>
    private GlobalSystemMediaTransportControlsSession? Pick(string filter)
    {
        var current = manager?.GetCurrentSession()?.SourceAppUserModelId;
        return Sessions()
            .Where(s => PlayerNames.Matches(s.SourceAppUserModelId, filter))
            .OrderByDescending(IsPlaying)
            .ThenByDescending(s => s.SourceAppUserModelId == current)
            .FirstOrDefault();
    }

    private static bool IsPlaying(GlobalSystemMediaTransportControlsSession session) =>
        session.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

    /// <summary>The cover's bytes, content type and hex SHA-256 digest; empty when there is none.</summary>
    private static async Task<(byte[], string, string)> ReadCoverAsync(GlobalSystemMediaTransportControlsSessionMediaProperties properties)
    {
        if (properties.Thumbnail is null) return ([], "", "");
        try
        {
            using var stream = await properties.Thumbnail.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.AsStreamForRead().CopyToAsync(memory);
            var bytes = memory.ToArray();
            if (bytes.Length == 0) return ([], "", "");
            using var sha = SHA256.Create();
            return (bytes, stream.ContentType ?? "", Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant());
        }
        catch (Exception) { return ([], "", ""); }
    }
}
