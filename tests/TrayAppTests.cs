/*
 * Starts a TrayApp with settings saved for a fresh StandInServer account, clicks its menu entries
 * by their text and watches the server's track page and request counts. Covers pausing, resuming
 * while a send is still in flight, choosing a player, and exiting with or without an idle send.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Xunit;

namespace OBSTrackDesktop.Tests;

/// <summary>The menu jobs, through the entries TrayApp builds for its menu.</summary>
[Collection("stand-in")]
public sealed class TrayAppTests(StandInServer server)
{
    private async Task<(TrayApp App, string Uuid, string Room)> StartedAsync(bool paused = false, string? url = null)
    {
        var (uuid, room) = await server.NewAccountAsync();
        new AppSettings { Server = url ?? server.Url, Uuid = uuid, Username = "streamer", Paused = paused, BgmDuck = false }.Save();
        return (new TrayApp(), uuid, room);
    }

    private static MenuEntry Entry(TrayApp app, string text) =>
        ((List<MenuEntry>)typeof(TrayApp).GetMethod("BuildMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app, null))
        .Single(e => e.Text == text);

    private Task Shows(string room, string text) => StandInServer.Eventually(async () => (await server.TrackAsync(room)).Contains(text));

    [Fact]
    public async Task PauseSendsIdleOnceThenNothing()
    {
        MediaFile.Write(new { appId = "Spotify.exe", title = "第一首", playing = true, position = 10, duration = 200 });
        var (app, uuid, room) = await StartedAsync();
        await Shows(room, "第一首");

        Entry(app, "暫停傳送").Click!();
        await Shows(room, "idle");
        // The count after idle is the baseline: a new track written while paused must add no send
        // in the next 2.5 seconds, and the paused flag must be saved.
        var sent = await server.CountAsync("POST /desktop/send/" + uuid);
        MediaFile.Write(new { appId = "Spotify.exe", title = "第二首", playing = true, position = 10, duration = 200 });
        await Task.Delay(2500);
        app.ExitThread();

        Assert.Equal(sent, await server.CountAsync("POST /desktop/send/" + uuid));
        Assert.True(AppSettings.Load().Paused);
    }

    [Fact]
    public async Task ResumeDuringASendSendsTheTrackAgain()
    {
        // A server of the test's own, which holds the first track send while sending is paused and resumed.
        var url = "http://127.0.0.1:" + StandInServer.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        var held = new TaskCompletionSource<bool>();
        var release = new TaskCompletionSource<bool>();
        var tracks = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Only the first request whose body contains title is held until release; all
                // others, idle sends included, get {} at once.
                if (new StreamReader(context.Request.InputStream).ReadToEnd().Contains("title") && ++tracks == 1)
                {
                    held.SetResult(true);
                    await release.Task;
                }
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{}"), 0, 2);
                context.Response.Close();
            }
        });
        MediaFile.Write(new { appId = "Spotify.exe", title = "歌", playing = true, position = 10, duration = 200 });
        var (app, _, _) = await StartedAsync(url: url);
        Assert.True(await Task.WhenAny(held.Task, Task.Delay(10000)) == held.Task);

        // Pause, then resume while the first send is held; once released, a second track send must
        // reach this server within 5 seconds.
        Entry(app, "暫停傳送").Click!();
        Entry(app, "暫停傳送").Click!();
        release.SetResult(true);
        await StandInServer.Eventually(() => Task.FromResult(tracks == 2), seconds: 5);
        app.ExitThread();
    }

    [Fact]
    public async Task ChosenPlayerIsSavedAndRead()
    {
        MediaFile.Write(
            new { appId = "Spotify.exe", title = "Spotify 的歌", playing = true, position = 10, duration = 200 },
            new { appId = "foobar2000.exe", title = "foobar 的歌", playing = false, position = 10, duration = 200 });
        var (app, _, room) = await StartedAsync();
        await Shows(room, "Spotify 的歌");

        // Choosing the paused foobar2000 must show its song as paused and save its appId as
        // Player.
        Entry(app, "讀取的播放器").Children!.Single(e => e.Text == "foobar2000").Click!();
        await Shows(room, "已暫停：foobar 的歌");
        app.ExitThread();

        Assert.Equal("foobar2000.exe", AppSettings.Load().Player);
    }

    [Fact]
    public async Task ExitSendsIdleUnlessPaused()
    {
        MediaFile.Write(new { appId = "Spotify.exe", title = "歌", playing = true, position = 10, duration = 200 });
        var (app, _, room) = await StartedAsync();
        await Shows(room, "歌");

        // Idle must already be on the page when Click returns, since the page is read once without
        // waiting.
        Entry(app, "結束").Click!();
        Assert.Contains("idle", await server.TrackAsync(room));

        (app, var uuid, _) = await StartedAsync(paused: true);
        await Task.Delay(1500);
        app.ExitThread();
        Assert.Equal(0, await server.CountAsync("POST /desktop/send/" + uuid));
    }
}
