/*
 * Maps raw media-session app ids to display names and decides whether an id passes the player
 * filter. Friendly looks for known substrings first and otherwise derives a name from the id
 * itself; Matches treats an empty filter as no filter.
 */
namespace OBSTrackDesktop;

/// <summary>
/// 播放器識別碼對照。把同一支程式的不同 AUMID 壓成一個名稱。
/// </summary>
internal static class PlayerNames
{
    /// <summary>空字串代表「誰在播就抓誰」。</summary>
    public const string Auto = "";

    /// <summary>只釘 Spotify。以部分比對。</summary>
    public const string SpotifyOnly = "spotify";

    /// <summary>
    /// Checked in order against the lower-cased id, and the first contained part wins, so a looser
    /// part placed earlier would shadow later entries.
    /// </summary>
    private static readonly (string Part, string Name)[] Known =
    [
        ("spotify", "Spotify"),
        ("applemusic", "Apple Music"),
        ("zunemusic", "媒體播放器"),
        ("zunevideo", "電影與電視"),

        ("msedge", "Microsoft Edge"),
        ("chrome", "Google Chrome"),
        ("firefox", "Firefox"),
        ("308046b0af4a39cb", "Firefox"),
        ("opera", "Opera"),
        ("brave", "Brave"),
        ("vivaldi", "Vivaldi"),

        ("foobar2000", "foobar2000"),
        ("musicbee", "MusicBee"),
        ("aimp", "AIMP"),
        ("vlc", "VLC"),
        ("itunes", "iTunes"),
        ("tidal", "TIDAL"),
        ("deezer", "Deezer"),
        ("kkbox", "KKBOX"),
    ];

    public static string Friendly(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return "未知的播放器";
        var lower = appId.ToLowerInvariant();
        foreach (var (part, name) in Known)
            if (lower.Contains(part)) return name;

        // 未知的應用程式：取最後一截、去掉副檔名。
        var tail = appId;
        // The fallback keeps the text after the last '!' unless '!' ends the id, then drops a
        // trailing .exe: "Vendor.App!Player.exe" gives "Player", while "tool!" stays "tool!".
        var bang = tail.LastIndexOf('!');
        if (bang >= 0 && bang < tail.Length - 1) tail = tail[(bang + 1)..];
        if (tail.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) tail = tail[..^4];
        return tail;
    }

    /// <summary>filter 為空代表不過濾。為 SpotifyOnly 時以「包含 spotify」
    /// 比對，Spotify 在商店來源與官網安裝器下的識別碼不同。</summary>
    public static bool Matches(string appId, string filter)
    {
        if (string.IsNullOrEmpty(filter)) return true;
        if (string.IsNullOrEmpty(appId)) return false;
        if (filter == SpotifyOnly)
            return appId.Contains(SpotifyOnly, StringComparison.OrdinalIgnoreCase);
        // Any other filter must equal the id, ignoring case; no substring match is tried.
        return string.Equals(appId, filter, StringComparison.OrdinalIgnoreCase);
    }
}
