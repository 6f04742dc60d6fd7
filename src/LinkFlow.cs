/*
 * Links the desktop program to an account by opening the browser on the server's link page and
 * waiting for that page to redirect back to a loopback listener. RunAsync picks a free loopback
 * port and a random state value, passes both in the link URL, and accepts connections one by one
 * until a callback carries the same state and a GUID uuid, or until the ten-minute limit or the
 * caller's token ends the wait. Non-matching requests get an error page and are dropped.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace OBSTrackDesktop;

/// <summary>一次連結的結果。</summary>
internal sealed record LinkResult(string Uuid, string Username);

/// <summary>
/// 連結流程:本機回呼 + 瀏覽器。
/// 回呼打本機一個短命的 port,state 是這次連結才產生、只用一次的隨機值。
/// </summary>
internal static class LinkFlow
{
    /// <summary>整段等待的上限。超過就當沒成功 — listener 關掉,port 釋放。</summary>
    private static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(10);
    /// <summary>收一次回呼要幾秒內收完整的請求表頭。慢速連線送 1 個 byte 不能把等待卡到 WaitLimit。</summary>
    private static readonly TimeSpan RequestLimit = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Cap on request header bytes; a request that fills it without a blank line is dropped.
    /// </summary>
    private const int MaxHeadBytes = 16 * 1024;

    /// <summary>開瀏覽器、等回呼。回 null = 沒綁到(使用者沒配對 / 逾時 / 狀態對不上)。</summary>
    public static async Task<LinkResult?> RunAsync(string server, CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);   // port 0 = 讓系統挑,不會撞同一台電腦上別的程式
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // 24 random bytes become 48 lowercase hex characters.
            var state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            OpenBrowser($"{server}/desktop/link?port={port}&state={state}");
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(WaitLimit);
            while (true)
            {
                // WaitAsync lets the wait limit or the caller abort an accept that would otherwise
                // block until a connection arrives.
                using var client = await listener.AcceptTcpClientAsync().WaitAsync(wait.Token);
                var result = await HandleAsync(client, state, wait.Token);
                if (result is not null) return result;
                // 不是自己的回呼 — 丟掉,繼續等真的那一次。
            }
        }
        catch (OperationCanceledException) { return null; }       // 逾時、或使用者關掉程式
        catch (Exception) { return null; }
        finally { listener.Stop(); }
    }

    /// <summary>開瀏覽器。Windows 以外(Mono)交給 xdg-open;開不起來就丟例外。</summary>
    public static void OpenBrowser(string url)
    {
        // UseShellExecute hands the URL to the default browser instead of trying to run it as a
        // program.
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        else Process.Start("xdg-open", url);
    }

    private static async Task<LinkResult?> HandleAsync(TcpClient client, string state, CancellationToken token)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
        request.CancelAfter(RequestLimit);   // 一條死連線不能把整段等待吊住
        var stream = client.GetStream();
        string? head;
        // If the caller's token is what fired, the exception filter lets it propagate so RunAsync
        // ends; other failures only drop this connection.
        try { head = await ReadRequestLineAsync(stream, request.Token); }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }   // 慢速/斷掉/太大的連線:丟掉,繼續聽
        // A null head (oversized header) closes the connection with no response.
        if (head is null) return null;
        var parts = head.Split(' ');
        // Only GET with a target starting /callback? passes; e.g. "GET /callback?state=..&uuid=..
        // HTTP/1.1" splits into method, target and version.
        if (parts.Length < 2 || parts[0] != "GET" || !parts[1].StartsWith("/callback?", StringComparison.Ordinal))
        {
            await RespondAsync(stream, 404, "找不到頁面", "這不是 OBS Track 的連結網址。");
            return null;
        }
        // The query is everything after the first '?' of the target, decoded by ParseQueryString.
        var query = HttpUtility.ParseQueryString(parts[1][(parts[1].IndexOf('?') + 1)..]);
        // state 要逐位相符(防本機別的程式亂送連結);uuid 要是 GUID。
        if (query["state"] != state || !Guid.TryParse(query["uuid"], out var uuid))
        {
            await RespondAsync(stream, 400, "連結失敗", "連結資訊不正確，請回到程式重新按一次「登入 OBS Track」。");
            return null;
        }
        await RespondAsync(stream, 200, "連結完成", "可以關閉這個分頁，回到 OBS Track 電腦播放器了。");
        // uuid.ToString() gives the lowercase hyphenated form whatever form arrived; a missing
        // name becomes an empty string.
        return new LinkResult(uuid.ToString(), query["name"] ?? "");
    }

    /// <summary>一次讀到請求表頭的結尾(空一行)為止,回第一行 = 請求列。逐 byte 讀太慢,大塊讀。</summary>
    private static async Task<string?> ReadRequestLineAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[MaxHeadBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            // Reads in chunks into the fixed buffer; a read of 0 means the peer closed, and what
            // arrived so far is still parsed.
            var read = await stream.ReadAsync(buffer.AsMemory(length), token);
            if (read == 0) break;
            length += read;
            if (HeadComplete(buffer, length)) break;
        }
        // Only a full buffer without a header end returns null; a connection that closed early is
        // not rejected here.
        if (length == buffer.Length && !HeadComplete(buffer, length)) return null;  // 表頭異常大 = 不是瀏覽器
        var text = Encoding.ASCII.GetString(buffer, 0, length);
        var newline = text.IndexOf('\n');
        // Returns the first line without its trailing CR, e.g. "GET /callback?... HTTP/1.1".
        return (newline >= 0 ? text[..newline] : text).TrimEnd('\r');
    }

    private static bool HeadComplete(byte[] buffer, int length)
    {
        var span = buffer.AsSpan(0, length);
        // Bare LF line endings count as well as CRLF.
        return span.IndexOf("\r\n\r\n"u8) >= 0 || span.IndexOf("\n\n"u8) >= 0;
    }

    private static async Task RespondAsync(NetworkStream stream, int status, string title, string message)
    {
        // Any status other than 200 and 400 gets the reason phrase Not Found.
        var reason = status switch { 200 => "OK", 400 => "Bad Request", _ => "Not Found" };
        // 一頁自帶樣式的完成頁。
        var body = Encoding.UTF8.GetBytes(
            "<!DOCTYPE html><html lang=\"zh-TW\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
            + $"<title>{WebUtility.HtmlEncode(title)} | OBS Track</title>"
            + "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#0d0f13;color:#e8eaed;font-family:'Noto Sans TC','Microsoft JhengHei',sans-serif}"
            + "main{max-width:28rem;padding:32px;text-align:center}h1{margin:0 0 12px;font-size:24px;color:#91beff}p{margin:0;color:#a3abb8;line-height:1.7}</style></head>"
            + $"<body><main><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(message)}</p></main></body></html>");
        // Content-Length is the body's UTF-8 byte count, not its character count; Connection:
        // close tells the browser this socket serves no further request.
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\n"
            + "Content-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\n"
            + "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        try
        {
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }
        catch (Exception) { /* 瀏覽器關掉了 — 無妨 */ }
    }
}
