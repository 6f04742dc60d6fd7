/*
 * Checks how AppSettings saves and loads under XDG_CONFIG_HOME, which server URLs ServerUrl keeps,
 * and that Autostart turns on and off.
 */
using Xunit;

namespace OBSTrackDesktop.Tests;

[Collection("stand-in")]
public sealed class SettingsTests
{
    private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "OBSTrackDesktop", "settings.json");

    [Fact]
    public void UuidIsSavedProtectedAndLoadedBack()
    {
        var uuid = Guid.NewGuid().ToString();
        new AppSettings { Uuid = uuid, Username = "streamer" }.Save();

        var text = File.ReadAllText(FilePath);
        // The uuid must not appear in plain text, only under UuidProtected, yet still load back.
        Assert.DoesNotContain(uuid, text);
        Assert.Contains("UuidProtected", text);
        var loaded = AppSettings.Load();
        Assert.Equal(uuid, loaded.Uuid);
        Assert.True(loaded.IsLinked);
    }

    [Fact]
    public void LegacyPlainUuidIsMigratedOnLoad()
    {
        var uuid = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // An older file with a plain Uuid: the first load reads it and rewrites the file without
        // it in plain text, and a second load still gets it.
        File.WriteAllText(FilePath, $$"""{ "Server": "https://track.example", "Uuid": "{{uuid}}" }""");

        Assert.Equal(uuid, AppSettings.Load().Uuid);
        Assert.DoesNotContain(uuid, File.ReadAllText(FilePath));
        Assert.Equal(uuid, AppSettings.Load().Uuid);
    }

    [Fact]
    public void ServerUrlKeepsHttpsAndLoopbackHttpOnly()
    {
        string Url(string server) => new AppSettings { Server = server }.ServerUrl;

        Assert.Equal("https://my.track", Url(" https://my.track/ "));
        Assert.Equal("http://127.0.0.1:8787", Url("http://127.0.0.1:8787/"));
        Assert.Equal("http://localhost:8787", Url("http://localhost:8787"));
        Assert.Equal(AppSettings.DefaultServer, Url("http://track.example.org"));
        Assert.Equal(AppSettings.DefaultServer, Url("ftp://127.0.0.1"));
        Assert.Equal(AppSettings.DefaultServer, Url(""));
    }

    [Fact]
    public void AutostartSetsAndClearsTheRunKey()
    {
        // The earlier state is put back in finally, leaving autostart as it was found.
        var was = Autostart.IsEnabled();
        try
        {
            Assert.True(Autostart.Set(true));
            Assert.True(Autostart.IsEnabled());
            Assert.True(Autostart.Set(false));
            Assert.False(Autostart.IsEnabled());
        }
        finally { Autostart.Set(was); }
    }
}
