/*
 * Drives LinkFlow against StandInServer, once with the repo's browser script and once with a shell
 * script that only records the URL, so the test can call the loopback callback itself and check
 * which requests finish the flow.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace OBSTrackDesktop.Tests;

[Collection("stand-in")]
public sealed class LinkFlowTests(StandInServer server)
{
    [Fact]
    public async Task BrowserLinksTheAccount()
    {
        // The result's uuid must then be accepted by PingAsync, which answers with the same
        // username.
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(StandInServer.Repo, "stubs", "browser"));

        var result = (await LinkFlow.RunAsync(server.Url, default))!;

        Assert.Equal("streamer", result.Username);
        Assert.Equal(result.Username, await new TrackSender().PingAsync(server.Url, result.Uuid, default));
    }

    [Fact]
    public async Task CallbackTakesOnlyItsOwnState()
    {
        // A browser that only writes down the URL it was given.
        var dir = Path.GetDirectoryName(MediaFile.Path)!;
        var browser = Path.Combine(dir, "browser.sh");
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > '{dir}/url.txt'\n");
        // The script needs the execute bit; the old url.txt is deleted so the wait below ends only
        // on this run's URL.
        Process("chmod", $"+x '{browser}'");
        File.Delete(Path.Combine(dir, "url.txt"));
        Environment.SetEnvironmentVariable("BROWSER", browser);

        var flow = LinkFlow.RunAsync(server.Url, default);
        await StandInServer.Eventually(() => Task.FromResult(File.Exists(Path.Combine(dir, "url.txt"))));
        var asked = new Uri(File.ReadAllText(Path.Combine(dir, "url.txt")).Trim());
        var query = System.Web.HttpUtility.ParseQueryString(asked.Query);
        // The callback listens on loopback at the port named in the opened URL's query, and the
        // state from that query is what it must get back.
        var callback = $"http://127.0.0.1:{query["port"]}";
        var uuid = Guid.NewGuid();
        using var http = new HttpClient();

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"{callback}/other?state={query["state"]}&uuid={uuid}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"{callback}/callback?state=wrong&uuid={uuid}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"{callback}/callback?state={query["state"]}&uuid=not-a-guid")).StatusCode);
        Assert.False(flow.IsCompleted);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"{callback}/callback?state={query["state"]}&uuid={uuid}&name=streamer")).StatusCode);

        Assert.Equal(new LinkResult(uuid.ToString(), "streamer"), await flow);
    }

    private static void Process(string file, string arguments) =>
        System.Diagnostics.Process.Start(file, arguments)!.WaitForExit();
}
