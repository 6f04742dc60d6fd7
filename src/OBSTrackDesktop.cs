/*
 * Runs a Windows tray application that reads the current media session, shows it in the tray
 * tooltip and menu, and sends it to an OBS Track server under the linked uuid. The constructor
 * starts a background loop that calls TickAsync and then waits on the media watcher for up to
 * about a second. TickAsync decides whether to send from a change key, a heartbeat interval, a
 * seek check and a retry delay, and it also triggers periodic BGM room checks. UI work goes back
 * to the captured synchronization context through Post, while the volatile fields carry
 * menu-driven changes to the loop. On exit the loop is cancelled, the ducker is reset, an idle
 * update is sent unless sending is paused, and the tray resources are disposed.
 */
namespace OBSTrackDesktop;

sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Measured in seconds: if the reported position drifts more than 3 seconds from the expected
    /// position, the change counts as a seek and forces a send.
    /// </summary>
    const int SeekTolerance = 3;
    static readonly TimeSpan PlayingHeartbeat = TimeSpan.FromSeconds(10);
    static readonly TimeSpan IdleHeartbeat = TimeSpan.FromSeconds(30);
    static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    static readonly TimeSpan RoomCheck = TimeSpan.FromMinutes(15);

    /// <summary>
    /// These fields are volatile because menu clicks write them and the background loop reads them.
    /// </summary>
    volatile string server;
    volatile string uuid;
    volatile string playerFilter;
    volatile bool sendPaused;
    volatile bool bgmEnabled;
    /// <summary>
    /// Starts as true so the first tick after startup sends whatever is playing, regardless of the
    /// key or the heartbeat.
    /// </summary>
    volatile bool forceSend = true;

    readonly BgmDucker ducker;
    readonly BgmClient bgm;
    readonly SynchronizationContext ui;
    readonly Icon icon;
    readonly NotifyIcon tray;
    readonly AppSettings settings = AppSettings.Load();
    readonly MediaWatcher watcher = new();
    readonly TrackSender sender = new();
    readonly CancellationTokenSource stop = new();
    readonly NativeMenu menu = new();

    /// <summary>
    /// These fields are not volatile; the loop writes most of them, but LinkAsync also resets
    /// lastResult and retryAt.
    /// </summary>
    string lastKey = "";
    DateTime lastSentAt = DateTime.MinValue;
    int lastPosition;
    DateTime retryAt = DateTime.MinValue;
    DateTime nextRoomCheck = DateTime.MinValue;
    SendResult lastResult;
    bool linking;
    string accountText = "尚未登入";
    string nowText = "目前沒有播放音樂";

    public TrayApp()
    {
        // Captures the UI context so Post from the background loop runs on the thread that owns
        // the tray. If no context is installed yet, a new WindowsForms context is used.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        server = settings.ServerUrl;
        // An empty uuid means "not linked". TickAsync and LoadBgmRoomAsync then skip all server
        // calls.
        uuid = settings.IsLinked ? settings.Uuid : "";
        playerFilter = settings.Player ?? "";
        sendPaused = settings.Paused;
        bgmEnabled = settings.BgmDuck;
        // A lambda is passed so the ducker reads the current filter each time, not the value it
        // had at construction.
        ducker = new BgmDucker(watcher, () => playerFilter);
        // bgmEnabled is checked when each command arrives, so turning the option off stops ducking
        // even while the client is still connected.
        bgm = new BgmClient(settings.BgmEndpoint, LoadBgmRoomAsync, command => bgmEnabled ? ducker.HandleAsync(command) : Task.CompletedTask);

        icon = LoadIcon();
        tray = new NotifyIcon
        {
            Icon = icon,
            Text = "OBS Track 電腦播放器",
            Visible = true,
        };
        // The menu is rebuilt on every right click so its checks and texts reflect the current
        // fields.
        tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) menu.Show(BuildMenu()); };
        tray.DoubleClick += (_, _) => OpenUrl(server + "/desktop");

        RefreshAccount();
        if (!settings.IsLinked)
        {
            ShowBalloon("OBS Track 電腦播放器", "在這個圖示上按右鍵，選「登入 OBS Track」完成連結。", ToolTipIcon.Info);
        }

        // Runs on the thread pool and is not awaited; ExitThreadCore cancels it through stop.
        _ = Task.Run(() => LoopAsync(stop.Token));
    }

    // ---------- 後台迴圈：只有主執行緒碰 UI。 ----------

    static Icon LoadIcon()
    {
        try
        {
            using var stream = typeof(TrayApp).Assembly.GetManifestResourceStream("OBSTrackDesktop.app.ico");
            if (stream != null) return new Icon(stream, SystemInformation.SmallIconSize);
        }
        catch { }
        // Falls back to a clone of the system icon so that disposing icon on exit does not touch
        // the shared system instance.
        return (Icon)SystemIcons.Application.Clone();
    }

    async Task LoopAsync(CancellationToken token)
    {
        try
        {
            // If starting the watcher fails, a balloon is shown and the loop ends. Nothing is sent
            // and the BGM client never starts, but the tray stays up.
            await watcher.StartAsync();
        }
        catch
        {
            Post(() =>
            {
                accountText = "無法讀取 Windows 媒體資訊";
                ShowBalloon("無法讀取媒體資訊", "需要 Windows 10 1809 以上的版本。", ToolTipIcon.Error);
            });
            return;
        }

        _ = Task.Run(() => bgm.RunAsync(token));

        while (!token.IsCancellationRequested)
        {
            // Any failure other than cancellation is swallowed so one bad tick cannot stop the
            // loop.
            try { await TickAsync(token); }
            catch (OperationCanceledException) { break; }
            catch { /* 一次失敗不影響下次 */ }

            try { await watcher.WaitAsync(TimeSpan.FromSeconds(1), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    async Task TickAsync(CancellationToken token)
    {
        var snapshot = await watcher.ReadAsync(playerFilter);
        Post(() => ShowSnapshot(snapshot));

        // nextRoomCheck starts at MinValue, so the first tick checks immediately and later ticks
        // check every 15 minutes. The check is not awaited and swallows its own errors.
        if (DateTime.UtcNow >= nextRoomCheck)
        {
            nextRoomCheck = DateTime.UtcNow + RoomCheck;
            _ = CheckBgmRoomAsync(token);
        }

        // uuid is read once so the emptiness check and the send use the same value.
        var current = uuid;
        if (current.Length == 0 || sendPaused) return; // 還沒登入或暫停傳送：只顯示，不送。
        var now = DateTime.UtcNow;
        // After a failed send, ticks skip sending until RetryDelay (5 s) has passed.
        if (now < retryAt) return;

        var key = Key(snapshot);
        var heartbeat = snapshot == null ? IdleHeartbeat : PlayingHeartbeat;
        var periodic = now - lastSentAt >= heartbeat;
        // Example: lastPosition 100, last sent 4 s ago, still playing gives an expected position
        // of 104. A reported 110 differs by 6, which is more than 3, so it counts as a seek. A
        // Duration of 0 disables the check.
        var seeked = snapshot != null && snapshot.Duration > 0 && Math.Abs(snapshot.Position - ExpectedPosition(snapshot, now)) > SeekTolerance;
        // Sends only when forced, when the key changed, when the heartbeat is due (10 s playing,
        // 30 s idle), or after a seek.
        if (!forceSend && key == lastKey && !periodic && !seeked) return;

        // Cleared before the send, so a request made while it is in flight forces the next one;
        // cleared even on failure, because the cleared lastKey below already forces the next send
        // once retryAt passes.
        forceSend = false;
        var result = await sender.SendAsync(server, current, snapshot, token);
        if (result == SendResult.Ok)
        {
            lastKey = key;
            // A null snapshot stores position 0.
            lastPosition = snapshot?.Position ?? 0;
            lastSentAt = now;
        }
        else
        {
            retryAt = now + RetryDelay;
            lastKey = "";
        }

        // The UI is refreshed only when the result changes, so repeated failures do not repeat the
        // balloon.
        if (result != lastResult)
        {
            lastResult = result;
            Post(() =>
            {
                RefreshAccount();
                if (result == SendResult.InvalidUuid)
                {
                    ShowBalloon("識別碼已失效", "請在圖示上按右鍵，選「重新登入 OBS Track」。", ToolTipIcon.Warning);
                }
            });
        }
    }

    /// <summary>
    /// Also passed to BgmClient as its room loader. Returns null while BGM is off or no account is
    /// linked.
    /// </summary>
    async Task<string?> LoadBgmRoomAsync(CancellationToken token)
    {
        var current = uuid;
        if (!bgmEnabled || current.Length == 0) return null;
        return await sender.BgmRoomAsync(server, current, token);
    }

    async Task CheckBgmRoomAsync(CancellationToken token)
    {
        try
        {
            if (!bgmEnabled || !bgm.Connected) return;
            var room = await LoadBgmRoomAsync(token);
            // Restarts only when the server reports a room that differs, ignoring case, from the
            // connected one. A null room causes no restart.
            if (room != null && !string.Equals(room, bgm.Room, StringComparison.OrdinalIgnoreCase))
            {
                bgm.Restart();
            }
        }
        catch { }
    }

    int ExpectedPosition(MediaSnapshot snapshot, DateTime now)
    {
        // While paused, the position is expected to stay where it was; while playing, the elapsed
        // seconds since the last send are added, rounded.
        if (!snapshot.Playing) return lastPosition;
        return lastPosition + (int)Math.Round((now - lastSentAt).TotalSeconds);
    }

    static string Key(MediaSnapshot? snapshot)
    {
        if (snapshot == null) return "idle";
        // Position is left out of the key so ordinary playback progress does not count as a
        // change; seeks are caught separately.
        return string.Join('\n', new[]
        {
            snapshot.PlayerId,
            snapshot.Title,
            snapshot.Artist,
            snapshot.Album,
            snapshot.Playing ? "1" : "0",
            snapshot.Duration.ToString(),
            snapshot.CoverHash,
        });
    }

    void ShowSnapshot(MediaSnapshot? snapshot)
    {
        string text;
        if (snapshot == null)
        {
            text = "目前沒有播放音樂";
        }
        else
        {
            var state = snapshot.Playing ? "播放中" : "已暫停";
            var song = snapshot.Artist.Length > 0 ? snapshot.Title + " - " + snapshot.Artist : snapshot.Title;
            text = $"{state}：{song}（{snapshot.PlayerName}）";
        }
        nowText = Shorten(text, 60);
        // The tooltip text is kept to 63 characters, including the prefix.
        tray.Text = Shorten("OBS Track: " + text, 63);
    }

    void RefreshAccount()
    {
        // Unlinked takes priority over failure states. Only InvalidUuid and Offline change the
        // text; any other result shows the account name.
        if (!settings.IsLinked)
        {
            accountText = "尚未登入";
            return;
        }
        if (lastResult == SendResult.InvalidUuid)
        {
            accountText = "識別碼已失效，請重新登入";
            return;
        }
        if (lastResult == SendResult.Offline)
        {
            accountText = "無法連線到 OBS Track";
            return;
        }
        var name = settings.Username.Length > 0 ? settings.Username : "OBS Track";
        accountText = Shorten("已登入：" + name, 60);
    }

    List<MenuEntry> BuildMenu()
    {
        return new List<MenuEntry>
        {
            new MenuEntry { Text = accountText, Enabled = false },
            new MenuEntry { Text = nowText, Enabled = false },
            MenuEntry.Line(),
            new MenuEntry
            {
                Text = settings.IsLinked ? "重新登入 OBS Track" : "登入 OBS Track",
                Enabled = !linking,
                Click = () => { _ = LinkAsync(); },
            },
            new MenuEntry { Text = "讀取的播放器", Children = BuildPlayerMenu() },
            new MenuEntry { Text = "暫停傳送", Checked = sendPaused, Click = () => TogglePause(!sendPaused) },
            new MenuEntry { Text = "斗內通知時調整音樂", Checked = bgmEnabled, Click = () => ToggleBgm(!bgmEnabled) },
            MenuEntry.Line(),
            new MenuEntry { Text = "開啟設定網頁", Default = true, Click = () => OpenUrl(server + "/desktop") },
            new MenuEntry { Text = "開機時自動啟動", Checked = Autostart.IsEnabled(), Click = ToggleAutostart },
            MenuEntry.Line(),
            new MenuEntry { Text = "結束", Click = ExitThread },
        };
    }

    List<MenuEntry> BuildPlayerMenu()
    {
        var filter = playerFilter;
        var entries = new List<MenuEntry>
        {
            PlayerOption("自動（正在播放的那一個）", PlayerNames.Auto, filter),
            PlayerOption("只讀 Spotify", PlayerNames.SpotifyOnly, filter),
        };

        // Sessions whose AppId contains the SpotifyOnly value are dropped, since the fixed entry
        // above already covers them.
        var sessions = watcher.ListSessions()
            .Where(s => !s.AppId.Contains(PlayerNames.SpotifyOnly, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A specific app id is selected but not currently open. An extra entry keeps that choice
        // visible and checked. The separator is added whenever any entries follow it.
        var custom = filter.Length > 0 && filter != PlayerNames.SpotifyOnly;
        var listed = sessions.Any(s => string.Equals(s.AppId, filter, StringComparison.OrdinalIgnoreCase));

        if (sessions.Count > 0 || (custom && !listed)) entries.Add(MenuEntry.Line());
        foreach (var session in sessions)
        {
            var label = session.Playing ? session.Name + "（播放中）" : session.Name;
            entries.Add(PlayerOption(label, session.AppId, filter));
        }
        if (custom && !listed)
        {
            entries.Add(PlayerOption(PlayerNames.Friendly(filter) + "（目前沒有開啟）", filter, filter));
        }
        return entries;
    }

    MenuEntry PlayerOption(string label, string value, string current)
    {
        return new MenuEntry
        {
            Text = label,
            Checked = string.Equals(value, current, StringComparison.OrdinalIgnoreCase),
            Click = () => SetPlayer(value),
        };
    }

    void ToggleAutostart()
    {
        // Toggles the current state. A false return means the change failed.
        if (!Autostart.Set(!Autostart.IsEnabled()))
        {
            ShowBalloon("無法設定開機啟動", "請確認這台電腦允許修改啟動項目。", ToolTipIcon.Warning);
        }
    }

    void SetPlayer(string value)
    {
        playerFilter = value;
        settings.Player = value;
        settings.Save();
        // Forcing a send and poking the watcher makes the new player's snapshot go out on the next
        // tick.
        forceSend = true;
        watcher.Poke();
    }

    void TogglePause(bool paused)
    {
        sendPaused = paused;
        settings.Paused = paused;
        settings.Save();
        if (paused && uuid.Length > 0)
        {
            // Sends a single idle update when pausing, because TickAsync sends nothing while
            // paused. The call is not awaited.
            _ = sender.SendAsync(server, uuid, null, CancellationToken.None);
        }
        forceSend = true;
        watcher.Poke();
    }

    void ToggleBgm(bool enabled)
    {
        bgmEnabled = enabled;
        settings.BgmDuck = enabled;
        settings.Save();
        // Turning the option off resets the ducker. The client restarts in both cases so it picks
        // up the new state.
        if (!enabled) _ = ducker.ResetAsync();
        bgm.Restart();
    }

    async Task LinkAsync()
    {
        // Guards against a second link flow; the menu entry is also disabled while linking is
        // true.
        if (linking) return;
        linking = true;
        try
        {
            ShowBalloon("登入 OBS Track", "已開啟瀏覽器，登入後按「連結」就完成了。", ToolTipIcon.Info);
            var result = await LinkFlow.RunAsync(server, stop.Token);
            if (result == null)
            {
                ShowBalloon("沒有完成連結", "可以在圖示上按右鍵再試一次。", ToolTipIcon.Warning);
                return;
            }

            // Confirms the new uuid with the server; null means it could not be confirmed. An
            // empty name falls back to the username from the link result.
            var name = await sender.PingAsync(server, result.Uuid, stop.Token);
            if (name == null)
            {
                ShowBalloon("連結失敗", "無法確認這個帳號，請再試一次。", ToolTipIcon.Error);
                return;
            }

            settings.Uuid = result.Uuid;
            settings.Username = name.Length > 0 ? name : result.Username;
            settings.Save();
            uuid = result.Uuid;
            // Clearing the last result and the retry delay, and forcing a send, lets the next tick
            // send immediately under the new uuid.
            lastResult = SendResult.Ok;
            retryAt = DateTime.MinValue;
            forceSend = true;
            watcher.Poke();
            bgm.Restart();
            RefreshAccount();
            ShowBalloon("連結完成", "已連結到 " + settings.Username + "，播放音樂就會顯示在 OBS。", ToolTipIcon.Info);
        }
        catch (OperationCanceledException) { }
        finally
        {
            linking = false;
        }
    }

    void ShowBalloon(string title, string text, ToolTipIcon kind)
    {
        tray.BalloonTipTitle = title;
        tray.BalloonTipText = text;
        tray.BalloonTipIcon = kind;
        tray.ShowBalloonTip(4000);
    }

    static void OpenUrl(string url)
    {
        try
        {
            LinkFlow.OpenBrowser(url);
        }
        catch { }
    }

    /// <summary>
    /// Queues the action asynchronously; it runs later on the UI context, not before Post returns.
    /// </summary>
    void Post(Action action) => ui.Post(_ => action(), null);

    static string Shorten(string text, int max) =>
        text.Length > max ? text.Substring(0, max - 1) + "…" : text;

    protected override void ExitThreadCore()
    {
        stop.Cancel();
        // Each wait is capped at 2 seconds so exit cannot hang on a stalled reset or send.
        try { Task.Run(() => ducker.ResetAsync()).Wait(TimeSpan.FromSeconds(2)); }
        catch { }

        // When sending is paused, the idle update was already sent by TogglePause.
        if (uuid.Length > 0 && !sendPaused)
        {
            try { sender.SendAsync(server, uuid, null, CancellationToken.None).Wait(TimeSpan.FromSeconds(2)); }
            catch { }
        }

        tray.Visible = false;
        tray.Dispose();
        menu.Dispose();
        icon.Dispose();
        sender.Dispose();
        base.ExitThreadCore();
    }
}
