/*
 * Keeps one long-lived WebSocket to a socket.io v4 server, joins the /bgm namespace for the room
 * GUID that loadRoom returns, and turns each bgmDuck event into a BgmCommand passed to the handle
 * callback. RunAsync owns the loop: it reloads the room, runs ConnectAsync under a per-session
 * token kept in session, and then either idles, reconnects at once or sleeps on a backoff.
 * Restart, called from elsewhere, cancels that session token and releases the wake semaphore, so
 * whichever wait is pending ends early and the room is read again.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace OBSTrackDesktop;

/// <summary>
/// 常開連線【bgm】— 接直播間裡【BGM】播主的 WebSocket 訊標。
/// 協議:socket.io v4 引擎層,命名空間 /bgm;自訂事件不回 ACK。
/// 後台任務,跑整個程式的生命週期。
/// </summary>
internal sealed class BgmClient
{
    /// <summary>
    /// EIO=4 selects engine protocol version 4, and transport=websocket connects directly over
    /// WebSocket without the polling upgrade step.
    /// </summary>
    public const string DefaultEndpoint = "wss://socket.stream.example/socket.io/?EIO=4&transport=websocket";
    private const string Namespace = "/bgm";
    /// <summary>
    /// Upper bound on one reassembled message; ReceiveAsync gives up on anything longer, which ends
    /// the session.
    /// </summary>
    private const int MaxMessageBytes = 64 * 1024;

    // 失敗重連退避秒數。5 秒起跳,之後放慢 — 連不上的直播間不該每 5 秒敲一次。
    private static readonly int[] Backoff = [2, 5, 10, 30, 60];
    /// <summary>
    /// Wait between room reloads while unbound; a Restart release cuts it short.
    /// </summary>
    private static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(60);

    private readonly string endpoint;
    private readonly Func<CancellationToken, Task<string>> loadRoom;
    private readonly Func<BgmCommand, Task> handle;
    private readonly string userAgent;
    private readonly SemaphoreSlim wake = new(0);
    /// <summary>
    /// Linked source of the connection in progress, null between sessions; Restart cancels it to
    /// force a room reload.
    /// </summary>
    private CancellationTokenSource? session;

    /// <summary>目前連上的房間;沒綁房間時為空。</summary>
    public string Room { get; private set; } = "";

    /// <summary>目前是否連在線上。</summary>
    public volatile bool Connected;

    public BgmClient(string endpoint, Func<CancellationToken, Task<string>> loadRoom, Func<BgmCommand, Task> handle)
    {
        this.endpoint = endpoint;
        this.loadRoom = loadRoom;
        this.handle = handle;
        // ToString(3) keeps major.minor.build, e.g. 1.2.3; an assembly without a version uses the
        // fixed fallback.
        userAgent = "OBSTrackDesktop/" + (typeof(BgmClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    /// <summary>設定變動時叫一次 — 讀取目前的房間設定,換房就切進去,暫停也會喚醒。</summary>
    public void Restart()
    {
        // RunAsync's using block may already have disposed the session source when Restart races
        // the end of a session, so that exception is swallowed.
        try { session?.Cancel(); } catch (ObjectDisposedException) { }
        // Checking CurrentCount keeps the semaphore count at one at most, so a burst of restarts
        // yields a single early wake.
        if (wake.CurrentCount == 0) wake.Release();
    }

    /// <summary>整個程式的生命週期一次。房間空時閒置等設定變動。</summary>
    public async Task RunAsync(CancellationToken token)
    {
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            string? room = null;
            // A throwing loader counts as no room, so a config outage idles instead of ending the
            // loop; only cancellation of the outer token exits.
            try { room = await loadRoom(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception) { /* 連不上設定端只是沒房間,當成未綁定 */ }

            // 房號不是合法 GUID 的一律當成未綁定。
            if (string.IsNullOrEmpty(room) || !Guid.TryParse(room, out _))
            {
                // Room is cleared only here; after a failed connection it keeps the last room
                // during backoff.
                Room = "";
                await SleepAsync(IdleWait, token).ConfigureAwait(false);
                continue;
            }

            Room = room;
            var joined = false;
            var switched = false;
            // A linked source lets Restart cancel just this session while the outer token still
            // stops everything.
            using (var current = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                session = current;
                try { joined = await ConnectAsync(room, current.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { /* 切房間或停止 */ }
                catch (Exception) { /* 網路錯誤 — 下面退避重連 */ }
                Connected = false;
                session = null;
                // The session source cancelled while the outer token is not means Restart asked
                // for a switch: reconnect at once with the backoff reset.
                switched = current.IsCancellationRequested;
            }
            if (token.IsCancellationRequested) break;
            if (switched)
            {
                attempt = 0;
                continue;
            }
            attempt = joined ? 0 : attempt + 1;
            // Backoff index: a session that joined and later dropped sets attempt to 0 and waits 2
            // s; consecutive failures give attempt 1, 2, 3, 4 and waits of 5, 10, 30, 60 s, and
            // Math.Min keeps every later attempt at 60 s.
            await SleepAsync(TimeSpan.FromSeconds(Backoff[Math.Min(attempt, Backoff.Length - 1)]), token).ConfigureAwait(false);
        }
        Connected = false;
    }

    private async Task SleepAsync(TimeSpan delay, CancellationToken token)
    {
        // Returns on timeout or on a Restart release; cancellation of the outer token is swallowed
        // here and RunAsync checks the token at the loop head.
        try { await wake.WaitAsync(delay, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* 醒來,重讀設定 */ }
    }

    /// <summary>連一次線。回傳:有沒有真的進到房間(決定退避該不該歸零)。</summary>
    private async Task<bool> ConnectAsync(string room, CancellationToken token)
    {
        using var socket = new ClientWebSocket();
        // UA 只當識別標頭用,不是權限。設不上去就維持系統 UA,不讓它擋掉連線。
        try { socket.Options.SetRequestHeader("User-Agent", userAgent); } catch (Exception) { }
        await socket.ConnectAsync(new Uri(endpoint), token).ConfigureAwait(false);

        var joined = false;
        // Read timeout until the engine handshake arrives; the handshake replaces it.
        var timeout = TimeSpan.FromSeconds(60);
        var buffer = new byte[8 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            var text = await ReceiveAsync(socket, buffer, timeout, token).ConfigureAwait(false);
            if (text is null) break;

            // Engine open packet: '0' followed by handshake JSON with pingInterval and
            // pingTimeout; the reply is a namespace connect whose auth payload is
            // {"track":"<room>"}.
            if (text.StartsWith('0'))
            {
                timeout = ReadTimeout(text[1..]);
                var connect = JsonSerializer.Serialize(new Dictionary<string, string> { ["track"] = room });
                await SendAsync(socket, "40" + Namespace + "," + connect, token).ConfigureAwait(false);
            }
            else if (text == "2") await SendAsync(socket, "3", token).ConfigureAwait(false); // 引擎心跳
            else if (text.StartsWith("40" + Namespace, StringComparison.Ordinal)) { joined = true; Connected = true; }
            else if (text.StartsWith("42" + Namespace + ",", StringComparison.Ordinal))
            {
                // 格式:42/bgm,["bgmDuck",{...}] — 自訂事件不會有 ACK ID,不回任何東西。
                var command = Parse(text[(Namespace.Length + 3)..]);
                // Parse gets the text from index 7 on (2 for "42", 4 for "/bgm", 1 for the comma);
                // a null result means the event is ignored.
                if (command is not null)
                {
                    // Handler exceptions are swallowed so one failing command does not drop the
                    // connection.
                    try { await handle(command).ConfigureAwait(false); } catch (Exception) { }
                }
            }
            else if (text == "1" || text.StartsWith("41" + Namespace, StringComparison.Ordinal) ||
                     text.StartsWith("44" + Namespace, StringComparison.Ordinal))
                break; // 引擎斷線 / 房間關閉 / 連線被拒
        }

        // Only a socket still open sends a close frame; the 2 s source is separate from token
        // because the session token may already be cancelled.
        if (socket.State == WebSocketState.Open)
        {
            try
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", close.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
        }
        // True once a 40/bgm reply arrived, even if the session later dropped; RunAsync uses it to
        // reset the backoff.
        return joined;
    }

    /// <summary>收一整則訊標。null = 伺服器不見了(該重連);超時或訊標過大也回 null。</summary>
    private static async Task<string?> ReceiveAsync(ClientWebSocket socket, byte[] buffer, TimeSpan timeout, CancellationToken token)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        // When only this deadline fires the connection counts as dead and null is returned;
        // cancellation of the caller's token still propagates as OperationCanceledException.
        wait.CancelAfter(timeout);
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        while (true)
        {
            try { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), wait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; } // 超過 pingInterval+pingTimeout 又加一點都沒聲音 → 已斷
            catch (WebSocketException) { return null; }
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (message.Length > MaxMessageBytes) return null; // 比協議大得多 — 不收
            if (result.EndOfMessage) break;
        }
        // Binary messages become an empty string rather than null, match no branch in ConnectAsync
        // and so are skipped without ending the session.
        return result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : "";
    }

    private static Task SendAsync(ClientWebSocket socket, string text, CancellationToken token)
        => socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token);

    /// <summary>握手帶的是引擎層時鐘 — 用它訂自己的心跳逾時,留 5 秒緩衝,連慢了不至於誤判斷線。</summary>
    private static TimeSpan ReadTimeout(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var ping = root.TryGetProperty("pingInterval", out var i) && i.TryGetInt32(out var iv) ? iv : 25_000;
            var pong = root.TryGetProperty("pingTimeout", out var t) && t.TryGetInt32(out var tv) ? tv : 20_000;
            // With the defaults 25000 and 20000 ms the sum 45000 lies within 10000–120000, giving
            // a 50 s timeout; an unparseable handshake falls back to 60 s.
            return TimeSpan.FromMilliseconds(Math.Clamp(ping + pong, 10_000, 120_000) + 5_000);
        }
        catch (Exception) { return TimeSpan.FromSeconds(60); }
    }

    /// <summary>把 42/bgm 後面那段 ["bgmDuck",{...}] 解成指令;這裡做型別防呆與範圍夾限。</summary>
    private static BgmCommand? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Expected shape is ["bgmDuck", {...}]; another event name, a short array or a
            // non-object payload yields null.
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() < 2) return null;
            if (root[0].ValueKind != JsonValueKind.String || root[0].GetString() != "bgmDuck") return null;
            var data = root[1];
            if (data.ValueKind != JsonValueKind.Object) return null;
            var state = data.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            if (state == "start")
            {
                // Any mode other than the exact string "volume" becomes "pause"; a missing or
                // non-integer volume gives 0, and 150 clamps to 100.
                var mode = data.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() == "volume"
                    ? "volume" : "pause";
                var volume = data.TryGetProperty("volume", out var v) && v.TryGetInt32(out var vv) ? Math.Clamp(vv, 0, 100) : 0;
                return new BgmCommand(true, mode, volume, 0);
            }
            if (state == "end")
            {
                // End delay is clamped to 0–30 seconds, e.g. 45 becomes 30; states other than
                // start and end fall through to null.
                var delay = data.TryGetProperty("delay", out var d) && d.TryGetInt32(out var dv) ? Math.Clamp(dv, 0, 30) : 0;
                return new BgmCommand(false, "", 0, delay);
            }
        }
        catch (Exception) { }
        return null;
    }
}
