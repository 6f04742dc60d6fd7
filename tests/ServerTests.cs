/*
 * Runs TrackSender, BgmClient and BgmDucker against StandInServer: sending tracks and idle,
 * telling an unknown uuid from an unreachable server, ping and room lookups, and joining the BGM
 * room so posted start and end commands pause and resume the player in the sessions file.
 */
using Xunit;

namespace OBSTrackDesktop.Tests;

[Collection("stand-in")]
public sealed class ServerTests(StandInServer server)
{
    private readonly TrackSender sender = new();

    private static MediaSnapshot Track(string title, byte[] cover, string hash) =>
        new(title, "歌手", "專輯", "Spotify.exe", "Spotify", true, 42, 200, cover, "image/png", hash);

    [Fact]
    public async Task TrackReachesTheServerAndTheCoverIsUploadedOnce()
    {
        var (uuid, room) = await server.NewAccountAsync();
        var cover = File.ReadAllBytes(Path.Combine(StandInServer.Repo, "stubs", "cover.png"));
        // A fresh random hash each run, so no earlier run's cover shares it; sending twice with
        // the same hash must upload the cover only once.
        var hash = Guid.NewGuid().ToString("N");

        Assert.Equal(SendResult.Ok, await sender.SendAsync(server.Url, uuid, Track("第一首", cover, hash), default));
        Assert.Equal(SendResult.Ok, await sender.SendAsync(server.Url, uuid, Track("第二首", cover, hash), default));

        var page = await server.TrackAsync(room);
        // The page shows the latest track at 42 of 200 seconds, with the cover inlined as a data
        // URL.
        Assert.Contains("播放中：第二首 - 歌手（專輯）Spotify 42/200", page);
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(cover), page);
        Assert.Equal(1, await server.CountAsync("POST /desktop/cover/" + uuid));

        // Sending null, no track, turns the page to idle.
        Assert.Equal(SendResult.Ok, await sender.SendAsync(server.Url, uuid, null, default));
        Assert.Contains("idle", await server.TrackAsync(room));
    }

    [Fact]
    public async Task UnknownUuidAndClosedPortAreTold()
    {
        var unknown = Guid.NewGuid().ToString();
        Assert.Equal(SendResult.InvalidUuid, await sender.SendAsync(server.Url, unknown, null, default));
        // Nothing is expected to listen on loopback port 1, which must give Offline rather than
        // InvalidUuid.
        Assert.Equal(SendResult.Offline, await sender.SendAsync("http://127.0.0.1:1", unknown, null, default));
    }

    [Fact]
    public async Task PingAndRoomLookUps()
    {
        var (uuid, room) = await server.NewAccountAsync();
        var unknown = Guid.NewGuid().ToString();

        Assert.Equal("streamer", await sender.PingAsync(server.Url, uuid, default));
        Assert.Equal(room, await sender.BgmRoomAsync(server.Url, uuid, default));
        Assert.Null(await sender.PingAsync(server.Url, unknown, default));
        Assert.Null(await sender.BgmRoomAsync(server.Url, unknown, default));
    }

    [Fact]
    public async Task BgmClientJoinsTheRoomAndDucksThePlayer()
    {
        var (uuid, room) = await server.NewAccountAsync();
        MediaFile.Write(new { appId = "Spotify.exe", title = "歌", playing = true, position = 10, duration = 200 });
        var watcher = new MediaWatcher();
        await watcher.StartAsync();
        var ducker = new BgmDucker(watcher, () => PlayerNames.Auto);
        // The room comes from the same BgmRoomAsync call checked above, and each BGM command goes
        // to the ducker, which acts on the Spotify session in the file.
        var client = new BgmClient(server.BgmEndpoint, token => sender.BgmRoomAsync(server.Url, uuid, token)!, ducker.HandleAsync);
        using var stop = new CancellationTokenSource();
        var run = client.RunAsync(stop.Token);

        await StandInServer.Eventually(() => Task.FromResult(client.Connected));
        Assert.Equal(room, client.Room);
        await server.PostBgmAsync(room, """{ "state": "start", "mode": "pause" }""");
        await StandInServer.Eventually(() => Task.FromResult(!MediaFile.Playing("Spotify.exe")));
        await server.PostBgmAsync(room, """{ "state": "end", "delay": 0 }""");
        await StandInServer.Eventually(() => Task.FromResult(MediaFile.Playing("Spotify.exe")));

        // Cancelling must end RunAsync without throwing, which awaiting run checks.
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task UnknownRoomIsNotJoined()
    {
        var room = Guid.NewGuid().ToString();
        var client = new BgmClient(server.BgmEndpoint, _ => Task.FromResult(room), _ => Task.CompletedTask);
        using var stop = new CancellationTokenSource();
        var run = client.RunAsync(stop.Token);

        // A room the server never issued: after 1.5 seconds the client holds it as its Room but is
        // still not connected.
        await Task.Delay(1500);
        Assert.Equal(room, client.Room);
        Assert.False(client.Connected);

        stop.Cancel();
        await run;
    }
}
