using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// Environment variables and the settings folder are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBSTrackDesktop.Tests;

/// <summary>stubs/server.js started for the test run, and what it logged.</summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process process;
    private readonly string home = Path.Combine(Path.GetTempPath(), "obstrack-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> log = [];
    /// <summary>
    /// Redirects are not followed, so NewAccountAsync can read the Location header of the link
    /// reply itself.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });

    public static string Repo { get; } = FindRepo();

    public string Url { get; }

    public string BgmEndpoint => Url.Replace("http:", "ws:") + "/socket.io/?EIO=4&transport=websocket";

    public StandInServer()
    {
        // Tests keep their settings and media files out of the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("OBSTRACK_MEDIA", Path.Combine(home, "media.json"));
        Directory.CreateDirectory(home);

        var port = FreePort();
        Url = "http://127.0.0.1:" + port;
        var ready = new TaskCompletionSource<bool>();
        // The port is the script's only argument, and WorkingDirectory makes the relative script
        // path resolve from the repository root.
        process = Process.Start(new ProcessStartInfo("node", $"stubs/server.js {port}")
        {
            WorkingDirectory = Repo,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Output lines arrive on another thread, hence the lock; the first line containing
        // "listening" completes ready, and TrySetResult ignores later matches.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (log) log.Add(e.Data);
            if (e.Data.Contains("listening")) ready.TrySetResult(true);
        };
        process.BeginOutputReadLine();
        // Blocks for up to 20 seconds, since the fixture is built in a synchronous constructor.
        if (!ready.Task.Wait(TimeSpan.FromSeconds(20))) throw new InvalidOperationException("stand-in server did not start");
    }

    /// <summary>A new account, made by the link page as a browser would reach it.</summary>
    public async Task<(string Uuid, string Room)> NewAccountAsync()
    {
        using var link = await http.GetAsync(Url + "/desktop/link?port=1&state=s");
        // The uuid is read from the query string of the redirect target.
        var uuid = System.Web.HttpUtility.ParseQueryString(link.Headers.Location!.Query)["uuid"]!;
        var room = (string)JsonNode.Parse(await http.GetStringAsync(Url + "/desktop/api/bgm/" + uuid))!["room"]!;
        return (uuid, room);
    }

    /// <summary>The settings page's part for the account with this room.</summary>
    public async Task<string> TrackAsync(string room)
    {
        var page = await http.GetStringAsync(Url + "/desktop");
        var at = page.IndexOf(room, StringComparison.Ordinal);
        // Returns the text from the room's first occurrence up to the next "</section>"; if the
        // room is absent, at is -1 and Substring throws ArgumentOutOfRangeException.
        return page.Substring(at, page.IndexOf("</section>", at, StringComparison.Ordinal) - at);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public Task PostBgmAsync(string room, string json) =>
        http.PostAsync(Url + "/bgm/" + room, new StringContent(json, Encoding.UTF8, "application/json"));

    /// <summary>How often the server logged this request, once the log has come through up to now.</summary>
    public async Task<int> CountAsync(string request)
    {
        // The log arrives through a pipe, behind the replies; a request of its own marks how far it has come.
        var marker = "/sync/" + Guid.NewGuid().ToString("N");
        using (await http.GetAsync(Url + marker)) { }
        // Once the marker's own GET shows up in the log, every line written before it has been
        // read too, so the count below includes all earlier requests.
        await Eventually(() => Task.FromResult(Logged("GET " + marker) == 1));
        return Logged(request);
    }

    private int Logged(string request)
    {
        // This is a prefix match, so "GET /a" also counts lines for "GET /ab".
        lock (log) return log.Count(l => l.StartsWith(request, StringComparison.Ordinal));
    }

    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is tried at least once, then every 100 ms until it holds or the deadline
        // has passed.
        while (!await condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in time");
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process has already exited, and deleting
        // the folder can throw IOException; both are ignored.
        try { process.Kill(); } catch (InvalidOperationException) { }
        http.Dispose();
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "server.js"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInServer>;

/// <summary>Writes the media session file that the Windows media stand-in reads.</summary>
public static class MediaFile
{
    public static string Path => Environment.GetEnvironmentVariable("OBSTRACK_MEDIA")!;

    public static void Write(params object[] sessions)
    {
        // The cover is copied into the folder holding the media file on every write.
        File.Copy(System.IO.Path.Combine(StandInServer.Repo, "stubs", "cover.png"),
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "cover.png"), overwrite: true);
        File.WriteAllText(Path, System.Text.Json.JsonSerializer.Serialize(sessions));
    }

    public static bool Playing(string appId) =>
        JsonNode.Parse(File.ReadAllText(Path))!.AsArray().Single(s => (string?)s!["appId"] == appId)!["playing"]!.GetValue<bool>();
}
