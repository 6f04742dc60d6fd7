/*
 * Talks to the server over one shared HttpClient with a 10-second timeout. SendAsync posts either
 * the current track or an idle marker and, when the reply asks for it, uploads the cover bytes
 * separately; PingAsync and BgmRoomAsync fetch the user name and room code. Failures become
 * Offline or null rather than exceptions, except cancellation through the caller's token, which
 * SendAsync and BgmRoomAsync rethrow.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace OBSTrackDesktop;

/// <summary>
/// 把目前播放的歌曲送到伺服器：歌曲欄位放 JSON 包在裡面，不在播時只送 { idle: true }。
/// </summary>
internal sealed class TrackSender : IDisposable
{
    private readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    public TrackSender()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "OBSTrackDesktop/" + (typeof(TrackSender).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
    }

    /// <summary>傳回 InvalidUuid 代表伺服器不認這組 UUID，該停下來讓使用者知道。</summary>
    public async Task<SendResult> SendAsync(string server, string uuid, MediaSnapshot? snapshot, CancellationToken token)
    {
        try
        {
            // Progress is sent as 0 when the duration is not positive, and Paused is the inverse
            // of Playing; the JSON helpers use web defaults, so property names go out in
            // camelCase, e.g. { "idle": true }.
            object body = snapshot is null
                ? new IdleBody(true)
                : new TrackBody(snapshot.Title, snapshot.Artist, snapshot.Album,
                    snapshot.Duration > 0 ? snapshot.Position : 0, snapshot.Duration,
                    !snapshot.Playing, snapshot.PlayerName, snapshot.CoverHash);

            using var response = await http.PostAsJsonAsync($"{server}/desktop/send/{uuid}", body, token).ConfigureAwait(false);
            // Only 404 means the UUID is rejected; any other failure status, like any exception,
            // counts as Offline.
            if (response.StatusCode == HttpStatusCode.NotFound) return SendResult.InvalidUuid;
            if (!response.IsSuccessStatusCode) return SendResult.Offline;

            // 伺服器要封面時，補傳封面圖。
            var reply = await response.Content.ReadFromJsonAsync<SendReply>(token).ConfigureAwait(false);
            // A cover upload needs the reply's request, cover bytes and a non-empty content type;
            // the hash goes in the query, and an upload that fails with anything other than 404
            // still returns Ok.
            if (reply?.NeedCover == true && snapshot?.Cover is { } cover
                && snapshot.CoverType.Length > 0)
            {
                using var content = new ByteArrayContent(cover);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(snapshot.CoverType);
                using var coverReply = await http.PostAsync(
                    $"{server}/desktop/cover/{uuid}?hash={snapshot.CoverHash}", content, token).ConfigureAwait(false);
                if (coverReply.StatusCode == HttpStatusCode.NotFound) return SendResult.InvalidUuid;
            }
            return SendResult.Ok;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception) { return SendResult.Offline; }
    }

    /// <summary>傳回使用者名稱；null 代表連不上或這組 UUID 無效。</summary>
    public async Task<string?> PingAsync(string server, string uuid, CancellationToken token)
    {
        try
        {
            using var response = await http.GetAsync($"{server}/desktop/api/ping/{uuid}", token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var reply = await response.Content.ReadFromJsonAsync<PingReply>(token).ConfigureAwait(false);
            // A success status with no user name yields "", leaving null only for failure.
            return reply?.Status == "success" ? reply.Username ?? "" : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>房間碼。有效傳房間碼、未設傳空字串、連不上或 UUID 無效為 null。</summary>
    public async Task<string?> BgmRoomAsync(string server, string uuid, CancellationToken token)
    {
        try
        {
            using var response = await http.GetAsync($"{server}/desktop/api/bgm/{uuid}", token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var reply = await response.Content.ReadFromJsonAsync<RoomReply>(token).ConfigureAwait(false);
            return reply?.Status == "success" ? reply.Room ?? "" : null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }

    public void Dispose() => http.Dispose();

    private sealed record IdleBody(bool Idle);
    private sealed record TrackBody(string Title, string Artist, string AlbumName,
        int Progress, int Duration, bool Paused, string Player, string CoverHash);
    private sealed record SendReply(string? Status, bool NeedCover);
    private sealed record PingReply(string? Status, string? Username);
    private sealed record RoomReply(string? Status, string? Room);
}

/// <summary>
/// Result of SendAsync: InvalidUuid for a 404 from either request, Offline for other failures.
/// </summary>
public enum SendResult { Ok, Offline, InvalidUuid }
