// Stand-in for Windows' media sessions (Windows.Media.Control and the thumbnail stream of
// Windows.Storage.Streams), a Windows host that is not here: the types and members that
// MediaWatcher calls, same names and shapes, async members as Task. The sessions come from the
// JSON file named by OBSTRACK_MEDIA, read again on every call: an array of
// { appId, title, artist, album, playing, position, duration (seconds), cover (an image file,
// relative to the JSON file), current }. TryPause/TryPlay write the new status back into the file.
// No variable or no file: no sessions.
using System.Text.Json.Nodes;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() =>
            MediaFile.Read() is { } file
                ? file.Sessions.OfType<JsonObject>().Select(s => new GlobalSystemMediaTransportControlsSession(s, file.Written)).ToList()
                : [];

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => GetSessions().FirstOrDefault(s => s.Current);
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly JsonObject data;
        private readonly DateTimeOffset written;

        internal GlobalSystemMediaTransportControlsSession(JsonObject data, DateTimeOffset written)
        {
            this.data = data;
            this.written = written;
        }

        internal bool Current => (bool?)data["current"] == true;

        public string SourceAppUserModelId => (string?)data["appId"] ?? "";

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(
                (string?)data["title"] ?? "", (string?)data["artist"] ?? "", (string?)data["album"] ?? "",
                (string?)data["cover"] is { Length: > 0 } cover ? new FileStreamReference(MediaFile.Beside(cover)) : null));

        /// <summary>
        /// Gives only Playing or Paused, from the JSON "playing" flag; a Windows session can also
        /// report Closed, Opened, Changing or Stopped.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new(MediaFile.Playing(data)
            ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
            : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused);

        /// <summary>
        /// LastUpdatedTime here is the JSON file's last write time, shared by every session in the
        /// file, not when the player last reported its position.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => new(
            TimeSpan.FromSeconds((double?)data["position"] ?? 0), TimeSpan.FromSeconds((double?)data["duration"] ?? 0), written);

        /// <summary>
        /// Acts on the first session in the file with this appId, not necessarily this object, and
        /// gives false when none matches or the file is gone.
        /// </summary>
        public Task<bool> TryPauseAsync() => Task.FromResult(MediaFile.SetPlaying(SourceAppUserModelId, false));

        public Task<bool> TryPlayAsync() => Task.FromResult(MediaFile.SetPlaying(SourceAppUserModelId, true));
    }

    public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title, string Artist, string AlbumTitle, IRandomAccessStreamReference? Thumbnail);

    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus);

    public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan Position, TimeSpan EndTime, DateTimeOffset LastUpdatedTime);

    internal static class MediaFile
    {
        private static string? FilePath => Environment.GetEnvironmentVariable("OBSTRACK_MEDIA");

        public static (JsonArray Sessions, DateTimeOffset Written)? Read() =>
            FilePath is { Length: > 0 } path && File.Exists(path)
                ? (JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? [], File.GetLastWriteTimeUtc(path))
                : null;

        public static string Beside(string file) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath!))!, file);

        public static bool Playing(JsonObject session) => (bool?)session["playing"] == true;

        /// <summary>Pausing keeps the position reached, as the host's timeline does.</summary>
        public static bool SetPlaying(string appId, bool playing)
        {
            if (Read() is not { } file) return false;
            var session = file.Sessions.OfType<JsonObject>().FirstOrDefault(s => (string?)s["appId"] == appId);
            if (session is null) return false;
            if (Playing(session) && !playing)
            {
                var reached = ((double?)session["position"] ?? 0) + (DateTimeOffset.UtcNow - file.Written).TotalSeconds;
                session["position"] = (int)Math.Min(reached, (double?)session["duration"] ?? 0);
            }
            session["playing"] = playing;
            File.WriteAllText(FilePath + ".tmp", file.Sessions.ToJsonString(new() { WriteIndented = true }));
            File.Move(FilePath + ".tmp", FilePath!, overwrite: true);
            return true;
        }
    }

    internal sealed class FileStreamReference(string path) : IRandomAccessStreamReference
    {
        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() => Task.FromResult<IRandomAccessStreamWithContentType>(new FileStreamWithContentType(path));
    }

    internal sealed class FileStreamWithContentType(string path) : IRandomAccessStreamWithContentType
    {
        private readonly FileStream stream = File.OpenRead(path);

        /// <summary>
        /// The content type comes from the file extension alone, not from the stream as in Windows.
        /// </summary>
        public string ContentType => Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            var extension => "image/" + extension,
        };

        public Stream AsStreamForRead() => stream;

        public void Dispose() => stream.Dispose();
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    /// <summary>AsStreamForRead stands for System.IO's extension of the same name.</summary>
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        string ContentType { get; }

        Stream AsStreamForRead();
    }
}
