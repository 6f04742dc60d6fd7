/*
 * Checks MediaWatcher against sessions written through MediaFile: snapshot fields, the cover and
 * its hash, the position advanced by the time since the file was written and clamped to the
 * duration, which session each filter picks, and pausing and resuming through BgmDucker.
 */
using System.Security.Cryptography;
using Xunit;

namespace OBSTrackDesktop.Tests;

[Collection("stand-in")]
public sealed class MediaWatcherTests
{
    private static async Task<MediaWatcher> StartedAsync()
    {
        var watcher = new MediaWatcher();
        await watcher.StartAsync();
        return watcher;
    }

    [Fact]
    public async Task PlayingSessionGivesItsSnapshot()
    {
        MediaFile.Write(new { appId = "Spotify.exe", title = "歌", artist = "歌手", album = "專輯", playing = true, position = 10, duration = 200, cover = "cover.png" });
        // Backdating the file by 5 seconds makes a playing session at 10 seconds read as about 15;
        // the range up to 17 leaves room for a slow run.
        File.SetLastWriteTimeUtc(MediaFile.Path, DateTime.UtcNow.AddSeconds(-5));
        var watcher = await StartedAsync();

        var snapshot = (await watcher.ReadAsync(PlayerNames.Auto))!;

        Assert.Equal(("歌", "歌手", "專輯", "Spotify.exe", "Spotify", true, 200), (snapshot.Title, snapshot.Artist, snapshot.Album, snapshot.PlayerId, snapshot.PlayerName, snapshot.Playing, snapshot.Duration));
        Assert.InRange(snapshot.Position, 15, 17);
        Assert.Equal("image/png", snapshot.CoverType);
        using var sha = SHA256.Create();
        // The hash must be the lowercase hex SHA-256 of the cover bytes.
        Assert.Equal(BitConverter.ToString(sha.ComputeHash(snapshot.Cover)).Replace("-", "").ToLowerInvariant(), snapshot.CoverHash);

        // Rewritten with no sessions, the file leaves ReadAsync nothing to read, so it gives null.
        MediaFile.Write();
        Assert.Null(await watcher.ReadAsync(PlayerNames.Auto));
    }

    [Fact]
    public async Task PositionStopsAtTheEndAndPausedPositionStays()
    {
        MediaFile.Write(
            new { appId = "Spotify.exe", title = "歌", playing = true, position = 190, duration = 200 },
            new { appId = "vlc.exe", title = "影片", playing = false, position = 30, duration = 100 });
        // Five minutes back: 190 plus 300 is 490, clamped to the 200 duration; the paused vlc
        // session keeps its 30 because no elapsed time is added, and with no cover the type and
        // hash are empty.
        File.SetLastWriteTimeUtc(MediaFile.Path, DateTime.UtcNow.AddMinutes(-5));
        var watcher = await StartedAsync();

        Assert.Equal(200, (await watcher.ReadAsync(PlayerNames.SpotifyOnly))!.Position);
        var paused = (await watcher.ReadAsync("vlc.exe"))!;
        Assert.Equal((30, "", ""), (paused.Position, paused.CoverType, paused.CoverHash));
    }

    [Fact]
    public async Task FilterPicksThePlayer()
    {
        // Auto picks the playing foobar2000 over the current but paused Spotify; the Spotify
        // filter still reads the paused Spotify, so PlayingAppId gives null; the uppercase filter
        // still matches; vlc plays but has an empty title, so it reads as null; ListSessions names
        // all three.
        MediaFile.Write(
            new { appId = "Spotify.exe", title = "Spotify 的歌", playing = false, current = true },
            new { appId = "foobar2000.exe", title = "foobar 的歌", playing = true },
            new { appId = "vlc.exe", title = "", playing = true });
        var watcher = await StartedAsync();

        Assert.Equal("foobar 的歌", (await watcher.ReadAsync(PlayerNames.Auto))!.Title);
        Assert.Equal("Spotify 的歌", (await watcher.ReadAsync(PlayerNames.SpotifyOnly))!.Title);
        Assert.Equal("foobar 的歌", (await watcher.ReadAsync("FOOBAR2000.EXE"))!.Title);
        Assert.Null(await watcher.ReadAsync("vlc.exe"));
        Assert.Null(await watcher.ReadAsync("aimp.exe"));
        Assert.Null(watcher.PlayingAppId(PlayerNames.SpotifyOnly));
        Assert.Equal(new[] { "Spotify", "foobar2000", "VLC" }, watcher.ListSessions().Select(s => s.Name));
    }

    [Fact]
    public async Task BgmStartPausesThePlayerAndEndResumesIt()
    {
        MediaFile.Write(new { appId = "Spotify.exe", title = "歌", playing = true, position = 10, duration = 200 });
        var ducker = new BgmDucker(await StartedAsync(), () => PlayerNames.Auto);

        await ducker.HandleAsync(new BgmCommand(true, "pause", 0, 0));
        Assert.False(MediaFile.Playing("Spotify.exe"));
        await ducker.HandleAsync(new BgmCommand(false, "", 0, 0));
        Assert.True(MediaFile.Playing("Spotify.exe"));

        // No audio session can be lowered here, so volume mode falls back to pausing.
        await ducker.HandleAsync(new BgmCommand(true, "volume", 30, 0));
        Assert.False(MediaFile.Playing("Spotify.exe"));
        await ducker.HandleAsync(new BgmCommand(false, "", 0, 0));
        Assert.True(MediaFile.Playing("Spotify.exe"));
    }
}
