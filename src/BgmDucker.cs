/*
 * Applies BgmCommand values to local playback: a start either lowers the playing app's volume
 * through AudioDucker or pauses it through MediaWatcher, and an end restores it at once or after a
 * delay. Every state change runs under the single-slot gate, including the restore fired by the
 * background task that Schedule starts. Each start reschedules a 150 s guard restore, so a lost
 * end event still undoes the change.
 */
namespace OBSTrackDesktop;

/// <summary>
/// 播主開【BGM】時,在程式本身這端把音量降到播主指定的大小,或直接暫停 — 標記收到就動作。
/// 還原時機:播主關掉【BGM】→ 馬上(或依延遲)還原;播主沒關 → 最久撐 Guard 就自己還原。
/// </summary>
internal sealed class BgmDucker
{
    /// <summary>失聯防呆:開了之後最久撐這麼久就自己還原。</summary>
    private static readonly TimeSpan Guard = TimeSpan.FromSeconds(150);

    private readonly MediaWatcher watcher;
    private readonly Func<string> filter;
    private readonly AudioDucker audio = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// True from the first start until a restore, even when no app was found and nothing was
    /// changed.
    /// </summary>
    private bool active;
    private string mode = "";
    private string appId = "";
    private PausedMedia? paused;
    /// <summary>
    /// Pending restore timer; a timer callback restores only if its source is still the one stored
    /// here.
    /// </summary>
    private CancellationTokenSource? timer;

    /// <summary>現在是否正開著【BGM】(壓低中或已暫停)。</summary>
    public bool Active => active;

    /// <param name="filter">回傳比對媒體 App 用的篩選字串。</param>
    public BgmDucker(MediaWatcher watcher, Func<string> filter)
    {
        this.watcher = watcher;
        this.filter = filter;
    }

    /// <summary>收到一則【BGM】訊標:開就壓低/暫停,關就還原(關閉事件可帶還原延遲)。</summary>
    public async Task HandleAsync(BgmCommand command)
    {
        if (command.Start) await StartAsync(command.Mode, command.Volume).ConfigureAwait(false);
        else await EndAsync(command.Delay).ConfigureAwait(false);
    }

    /// <summary>設定變動時呼叫:正開著就馬上還原(沒在開就什麼都不做)。</summary>
    public async Task ResetAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { CancelTimer(); await RestoreLockedAsync().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task StartAsync(string requestedMode, int volume)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            CancelTimer();
            if (!active)
            {
                active = true;
                mode = "";
                // The app is chosen once, at the first start; filter() is read again for the pause
                // call.
                appId = watcher.PlayingAppId(filter()) ?? "";
                if (appId.Length > 0)
                {
                    // 音量模式壓不下去就改成暫停。
                    if (requestedMode == "volume" && audio.Duck(appId, volume) > 0) mode = "volume";
                    else
                    {
                        // Pause is the fallback when volume mode was not requested or Duck
                        // returned zero or less; a null result leaves mode empty.
                        paused = await watcher.PauseAsync(filter()).ConfigureAwait(false);
                        if (paused is not null) mode = "pause";
                    }
                }
            }
            else if (mode == "volume" && requestedMode == "volume" && appId.Length > 0) audio.Duck(appId, volume);
            // Runs for repeated starts too, so each start pushes the guard restore another 150 s
            // out.
            Schedule(Guard); // 防呆:最久撐 Guard 這麼久就自己還原
        }
        finally { gate.Release(); }
    }

    private async Task EndAsync(int delay)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            CancelTimer();
            if (!active) return;
            // A positive delay replaces the guard with a shorter restore, e.g. delay 3 restores 3
            // s after the end event.
            if (delay <= 0) await RestoreLockedAsync().ConfigureAwait(false);
            else Schedule(TimeSpan.FromSeconds(delay));
        }
        finally { gate.Release(); }
    }

    /// <summary>換掉還原計時器(先取消舊的)。到時若已有更新的排程就自己退場。</summary>
    private void Schedule(TimeSpan delay)
    {
        var current = new CancellationTokenSource();
        timer = current;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay, current.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A newer Schedule or CancelTimer between the delay and the gate makes this
                // callback stale, so it leaves without restoring.
                if (!ReferenceEquals(timer, current) || current.IsCancellationRequested) return;
                timer = null;
                await RestoreLockedAsync().ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
                current.Dispose();
            }
        });
    }

    private void CancelTimer()
    {
        // 只取消,Task.Run 裡那條等著自己醒來退場 — 不在 gate 裡等它。
        var old = timer;
        timer = null;
        if (old is null) return;
        try { old.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>在 gate 內還原:音量復原,暫停的媒體繼續播。</summary>
    private async Task RestoreLockedAsync()
    {
        // State is cleared before resuming, so a restore with nothing active does nothing and a
        // second restore cannot resume twice.
        if (!active) return;
        active = false;
        mode = "";
        appId = "";
        audio.Restore();
        var pausedMedia = paused;
        paused = null;
        if (pausedMedia is not null) await watcher.ResumeAsync(pausedMedia).ConfigureAwait(false);
    }
}
