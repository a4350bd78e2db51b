/*
 * Keeps one process-wide snapshot of player state and turns play, pause, stop and volume commands
 * into bridge calls to the player page, each run through a UI-thread marshal delegate. Attach must
 * supply the bridge and marshal before commands reach the page, and Detach and ShutdownAsync clear
 * them. Each command copies bridge, marshal and snapshot under one lock, awaits the page outside
 * it, then stores a new snapshot built with a record with-expression and raises Changed. A
 * successful play starts a one-second timer that probes the page and folds position, duration,
 * volume and phase back in, stopping once the phase leaves Playing.
 */
using System.Diagnostics;
using BRINOTRO.TrayTool.Plugins.Zallador.Bridge;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>播放命令最终结果（供指令层与 MCP 工具复用）。</summary>
internal readonly record struct PlayResult(bool Ok, string Message, bool Noop = false)
{
    /// <summary>
    /// Fail carries Ok false. Success and NoopOk carry Ok true, and only NoopOk sets Noop, which
    /// separates a command that had nothing to do from one that acted.
    /// </summary>
    public static PlayResult Fail(string msg) => new(false, msg);
    public static PlayResult Success(string msg) => new(true, msg);
    public static PlayResult NoopOk(string msg) => new(true, msg, Noop: true);
}

/// <summary>
/// 播放状态引擎：唯一真相源是播放器页面里的媒体元素（Bridge 遥控）；
/// 后台轮询对照页面当前值回填快照。
///
///   · 播放/暂停/停止/音量经 UI 线程封送发往页面；
///   · 快照变化经 <see cref="Changed"/> 广播。
/// </summary>
internal sealed class ZalladorPlayerState
{
    /// <summary>
    /// Lazy builds the single instance on first access, and the private constructor keeps it the
    /// only one.
    /// </summary>
    public static ZalladorPlayerState Instance => _inst.Value;
    private static readonly Lazy<ZalladorPlayerState> _inst = new(() => new ZalladorPlayerState());
    /// <summary>
    /// Guards the bridge, marshal, snapshot and timer fields. No method awaits while holding it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Used as both due time and period, so the first probe comes one second after polling starts.
    /// </summary>
    private const int PollIntervalMs = 1000;

    private ZalladorPlayerBridge? _bridge;
    /// <summary>
    /// Receives an async action and returns a plain Task, so callers read the bridge result from a
    /// local that the lambda assigns.
    /// </summary>
    private Func<Func<Task>, Task>? _uiMarshal;   // UI 线程封送
    private System.Threading.Timer? _pollTimer;
    /// <summary>
    /// Set while a probe is in flight, so a timer tick that lands during a slow probe returns at
    /// once.
    /// </summary>
    private volatile bool _polling;

    /// <summary>
    /// Always replaced as a whole and never mutated, so a reader holding a reference sees one
    /// consistent set of values.
    /// </summary>
    private ZalladorPlayerSnapshot _snapshot = ZalladorPlayerSnapshot.Empty;
    public ZalladorPlayerSnapshot Snapshot { get { lock (_lock) return _snapshot; } }

    private ZalladorPlayerState() { }

    /// 快照发生变化。
    public event Action<ZalladorPlayerSnapshot>? Changed;

    // ═══════════════════════════ 控制通路生命周期 ═══════════════════════════

    /// <summary>播放器接入控制通路。</summary>
    public void Attach(ZalladorPlayerBridge bridge, Func<Func<Task>, Task> uiMarshal)
    {
        // Attaching does not start polling; only a successful play does.
        lock (_lock) { _bridge = bridge; _uiMarshal = uiMarshal; }
        ZalladorLogger.Player.Info("播放器遥控通道已接入");
    }

    /// <summary>播放器窗口关闭：轮询与遥控一并失效。</summary>
    public void Detach()
    {
        // The timer is disposed before the bridge is cleared.
        StopPolling();
        lock (_lock)
        {
            _bridge = null; _uiMarshal = null;
            // Story, title and volume are kept, while phase becomes Stopped and position goes back
            // to zero.
            _snapshot = _snapshot with
            {
                Phase = PlayerPhase.Stopped, PositionMs = 0,
                LastSyncAtUtc = DateTimeOffset.UtcNow,
            };
        }
        RaiseChanged();
        ZalladorLogger.Player.Info("播放器遥控通道已断开（窗口关闭）");
    }

    /// <summary>遥控通道当前可用。</summary>
    public bool IsRemoteAvailable { get { lock (_lock) return _bridge != null; } }

    // ═══════════════════════════ 命令（UI / MCP 工具共用入口）═══════════════════════════

    /// <summary>播放。StoryId 为空则由页面自身决定播放内容。</summary>
    public async Task<PlayResult> PlayAsync(PlayRequest req, CancellationToken ct = default)
    {
        // A caller-supplied correlation id is reused, so all log lines of one command share it.
        var cid = req.CorrelationId ?? ZalladorLogger.NewCorrelationId();
        ZalladorPlayerBridge? bridge; Func<Func<Task>, Task>? marshal; ZalladorPlayerSnapshot cur;
        lock (_lock) { bridge = _bridge; marshal = _uiMarshal; cur = _snapshot; }

        if (bridge == null || marshal == null)
            return PlayResult.Fail("播放器未就绪 —— 请先打开寰舆台窗口（zallador.open sleep-player）");

        // 目标解析：指定 storyId → 本地故事库；空 → 由页面自身解析
        HarvestedStory? story = null;
        if (!string.IsNullOrEmpty(req.StoryId))
        {
            // Only the same story, compared case-insensitively, while Playing is a no-op. The same
            // story when paused, ended or stopped is played again.
            if (string.Equals(cur.StoryId, req.StoryId, StringComparison.OrdinalIgnoreCase)
                && cur.Phase == PlayerPhase.Playing)
            {
                ZalladorLogger.Player.Command("play", req.StoryId, noop: true, cid);
                return PlayResult.NoopOk("已在播放：" + (cur.Title ?? req.StoryId));
            }
            story = ZalladorStoryStore.Instance.Get(req.StoryId);
            if (story == null) return PlayResult.Fail("本地库中没有故事 " + req.StoryId);
            // LocalOnly rejects a story without retained audio. Without LocalOnly, such a story
            // falls through to the page-side play path.
            if (!story.HasAudio && req.LocalOnly)
                return PlayResult.Fail($"「{story.Title}」尚未留存音频 —— 可在设置中开启「留存音频」后重新播放一次");
        }

        // A null requested volume keeps the current one.
        var volume = req.Volume ?? cur.Volume;
        // Preparing is published before the page call. When no story was named, id, title and
        // coordinates carry over from the current snapshot.
        SetPhase(PlayerPhase.Preparing, story?.StoryId ?? cur.StoryId,
                 story?.Title ?? cur.Title, story?.Lat ?? cur.Lat, story?.Lng ?? cur.Lng,
                 volume, cid);

        var sw = Stopwatch.StartNew();
        (bool ok, string? msg) outcome;
        try
        {
            // A story with retained audio goes to the local path. No story, or a story without
            // audio, takes the page-side path.
            if (story is { HasAudio: true })
            {
                // 留存本地音频 → 经本地媒体地址回放
                var url = ZalladorPlayerBridge.BuildLocalAudioUrl(story.StoryId, story.AudioFileName);
                (bool ok, string? msg) done1 = (false, null);
                // done1 starts as (false, null) and is overwritten inside the marshalled lambda.
                // If that assignment does not happen, the default reads as a failure.
                await marshal(async () => done1 = await bridge.PlayLocalAsync(url, volume, cid));
                outcome = done1;
                // Source is recorded only when the page reports success.
                if (done1.ok)
                    lock (_lock) _snapshot = _snapshot with { Source = PlayerSource.Local };
            }
            else
            {
                // 当前页面参数 → JS 侧解析
                (bool ok, string? msg) done2 = (false, null);
                await marshal(async () => done2 = await bridge.PlayAsync(cid));
                outcome = done2;
                if (done2.ok)
                    lock (_lock) _snapshot = _snapshot with { Source = PlayerSource.Remote };
            }
        }
        catch (Exception ex)
        {
            // SetError moves the snapshot to Error and stops polling, and the exception text goes
            // into both the reason and the returned message.
            sw.Stop();
            SetError("遥控异常：" + ex.Message, cid);
            return PlayResult.Fail("播放失败：" + ex.Message);
        }

        sw.Stop();
        if (!outcome.ok)
        {
            // "no-media" is the bridge reply for a page without a media element, and it is mapped
            // to a hint to switch sections.
            var msg = outcome.msg == "no-media"
                ? "当前页面没有播放器 —— 请先切到「夜航 · 播放器」区段（zallador.open sleep-player）"
                : "播放失败：" + outcome.msg;
            SetError(msg, cid);
            return PlayResult.Fail(msg);
        }

        // Moving to Playing clears any ErrorReason left from an earlier failure.
        SetPhase(PlayerPhase.Playing, story?.StoryId ?? cur.StoryId,
                 story?.Title ?? cur.Title, story?.Lat ?? cur.Lat, story?.Lng ?? cur.Lng,
                 volume, cid);
        ZalladorLogger.Player.Command("play", story?.StoryId, noop: false, cid);
        // StartPolling does nothing when a timer already exists, so repeated plays keep one timer.
        StartPolling();
        return PlayResult.Success(story != null ? $"开始播放：{story.Title}" : "已开始播放");
    }

    /// <summary>暂停：保留会话状态，可继续。</summary>
    public async Task<PlayResult> PauseAsync(string? cid = null)
    {
        cid ??= ZalladorLogger.NewCorrelationId();
        ZalladorPlayerBridge? bridge; Func<Func<Task>, Task>? marshal; ZalladorPlayerSnapshot cur;
        lock (_lock) { bridge = _bridge; marshal = _uiMarshal; cur = _snapshot; }

        // Phase is checked before the bridge, so pausing while not playing is a no-op even when
        // detached.
        if (cur.Phase != PlayerPhase.Playing)
        {
            ZalladorLogger.Player.Command("pause", cur.StoryId, noop: true, cid);
            return PlayResult.NoopOk("当前没有在播放");
        }
        if (bridge == null || marshal == null) return PlayResult.Fail("播放器未就绪");

        (bool ok, string? msg) done = (false, null);
        await marshal(async () => done = await bridge.PauseAsync(cid));
        if (!done.ok) return PlayResult.Fail("暂停失败：" + done.msg);
        SetPhase(PlayerPhase.Paused, cur.StoryId, cur.Title, cur.Lat, cur.Lng, cur.Volume, cid);
        ZalladorLogger.Player.Command("pause", cur.StoryId, false, cid);
        // Pausing stops polling, and the next successful play starts it again.
        StopPolling();
        return PlayResult.Success("已暂停");
    }

    /// <summary>停止：彻底停止，未播放则幂等 no-op。</summary>
    public async Task<PlayResult> StopAsync(string? cid = null)
    {
        cid ??= ZalladorLogger.NewCorrelationId();
        ZalladorPlayerBridge? bridge; Func<Func<Task>, Task>? marshal; ZalladorPlayerSnapshot cur;
        lock (_lock) { bridge = _bridge; marshal = _uiMarshal; cur = _snapshot; }

        StopPolling();
        // Only Idle and Stopped count as idle. Paused, Ended, Error and Preparing report a real
        // stop, and the stop is sent either way.
        var wasIdle = cur.Phase is PlayerPhase.Idle or PlayerPhase.Stopped;

        if (bridge != null && marshal != null)
        {
            // 停止尽量幂等且不因页面异常而报错
            (bool ok, string? msg) done = (false, null);
            // Exceptions are logged and swallowed, and done is never read, so a page failure still
            // ends in Stopped.
            try { await marshal(async () => done = await bridge.StopAsync(cid)); }
            catch (Exception ex) { ZalladorLogger.Player.Warning($"停播遥控异常：{ex.Message}", cid); }
        }
        // StoryId and Title are left as they were.
        lock (_lock)
            _snapshot = _snapshot with
            {
                Phase = PlayerPhase.Stopped, PositionMs = 0,
                ErrorReason = null, LastCommandAtUtc = DateTimeOffset.UtcNow,
            };
        RaiseChanged();
        ZalladorLogger.Player.Command("stop", cur.StoryId, noop: wasIdle, cid);
        return wasIdle ? PlayResult.NoopOk("当前没有在播放") : PlayResult.Success("已停止");
    }

    /// <summary>音量。未接入播放器时仅记录偏好。</summary>
    public async Task<PlayResult> SetVolumeAsync(double volume, string? cid = null)
    {
        cid ??= ZalladorLogger.NewCorrelationId();
        // 1.5 becomes 1 and -0.2 becomes 0 before anything is sent or stored.
        volume = Math.Clamp(volume, 0, 1);
        ZalladorPlayerBridge? bridge; Func<Func<Task>, Task>? marshal;
        lock (_lock) { bridge = _bridge; marshal = _uiMarshal; }
        if (bridge != null && marshal != null)
        {
            (bool ok, string? msg) done = (false, null);
            await marshal(async () => done = await bridge.SetVolumeAsync(volume, cid));
            // "no-media" is tolerated, so the clamped volume is still stored as the preference.
            if (!done.ok && done.msg != "no-media")
                return PlayResult.Fail("音量设置失败：" + done.msg);
        }
        lock (_lock) _snapshot = _snapshot with { Volume = volume };
        RaiseChanged();
        // P0 renders 0.35 as a whole percentage, such as 35 %, in the current culture's format.
        return PlayResult.Success($"音量已设为 {volume:P0}");
    }

    // ═══════════════════════════ 状态轮询 ═══════════════════════════

    /// <summary>当前在播/暂停的 storyId。</summary>
    public string? ActiveStoryId => Snapshot.StoryId;

    private void StartPolling()
    {
        lock (_lock)
        {
            // Checking for and creating the timer under the same lock keeps two concurrent starts
            // from making two timers.
            if (_pollTimer != null) return;
            // The returned task is discarded, because PollOnceAsync catches its own exceptions.
            _pollTimer = new System.Threading.Timer(_ => _ = PollOnceAsync(), null, PollIntervalMs, PollIntervalMs);
        }
        ZalladorLogger.Player.Debug($"轮询已启动（{PollIntervalMs}ms）");
    }

    private void StopPolling()
    {
        // The timer is swapped out under the lock and disposed outside it, and dispose errors are
        // ignored.
        System.Threading.Timer? t; lock (_lock) { t = _pollTimer; _pollTimer = null; }
        if (t == null) return;
        try { t.Dispose(); } catch { }
        ZalladorLogger.Player.Debug("轮询已停止");
    }

    private async Task PollOnceAsync()
    {
        if (_polling) return;   // 防 Timer 重入
        _polling = true;
        try
        {
            ZalladorPlayerBridge? bridge; Func<Func<Task>, Task>? marshal; ZalladorPlayerSnapshot cur;
            lock (_lock) { bridge = _bridge; marshal = _uiMarshal; cur = _snapshot; }
            // A tick that finds no bridge, or any phase other than Playing, shuts the timer down
            // itself.
            if (bridge == null || marshal == null || cur.Phase != PlayerPhase.Playing)
            {
                StopPolling();
                return;
            }

            // A default PlayerProbeResult has Found false, so a probe that never assigns is
            // handled like a missing media element.
            PlayerProbeResult probe = default;
            await marshal(async () => probe = await bridge.ProbeAsync());
            if (!probe.Found)
            {
                // 页面切走/WebView 重建 → 媒体元素不可达，转为停止
                ZalladorLogger.Player.Debug("轮询：页面已无媒体元素，转为停止");
                lock (_lock) _snapshot = _snapshot with
                {
                    Phase = PlayerPhase.Stopped, LastSyncAtUtc = DateTimeOffset.UtcNow,
                };
                RaiseChanged();
                StopPolling();
                return;
            }

            ZalladorLogger.Player.Sync(probe.PositionMs, probe.DurationMs, probe.Paused);
            // Ended takes precedence: a probe reporting both ended and paused yields Ended.
            var phase = probe.Ended ? PlayerPhase.Ended
                      : probe.Paused ? PlayerPhase.Paused
                      : PlayerPhase.Playing;
            bool changed;
            lock (_lock)
            {
                changed = _snapshot.Phase != phase;
                // An ended probe resets position to 0, a zero or negative duration keeps the last
                // known one, and volume always follows the page.
                _snapshot = _snapshot with
                {
                    Phase = phase,
                    PositionMs = probe.Ended ? 0 : probe.PositionMs,
                    DurationMs = probe.DurationMs > 0 ? probe.DurationMs : _snapshot.DurationMs,
                    Volume = probe.Volume,
                    LastSyncAtUtc = DateTimeOffset.UtcNow,
                };
            }
            // Raised on every successful tick, even when only the position moved, so subscribers
            // get roughly one update per second.
            RaiseChanged();
            if (changed)
            {
                // The transition comes from the page rather than a command, so it logs under a
                // fresh correlation id, with the phase read before this tick.
                ZalladorLogger.Player.Phase(cur.Phase.ToString(), phase.ToString(), cur.StoryId,
                    ZalladorLogger.NewCorrelationId());
                // When the page itself reports paused or ended, polling stops.
                if (phase != PlayerPhase.Playing) StopPolling();
            }
        }
        catch (Exception ex)
        {
            // The timer keeps running after a failed tick, and the next tick tries again.
            ZalladorLogger.Player.Warning($"轮询异常：{ex.Message}");
        }
        finally
        {
            _polling = false;
        }
    }

    // ═══════════════════════════ 内部 ═══════════════════════════

    private void SetPhase(PlayerPhase phase, string? storyId, string? title,
                           double? lat, double? lng, double volume, string? cid)
    {
        PlayerPhase old;
        lock (_lock)
        {
            // ErrorReason survives only when the new phase is Error; any other phase clears it.
            old = _snapshot.Phase;
            _snapshot = _snapshot with
            {
                Phase = phase, StoryId = storyId, Title = title, Lat = lat, Lng = lng,
                Volume = volume,
                ErrorReason = phase == PlayerPhase.Error ? _snapshot.ErrorReason : null,
                LastCommandAtUtc = DateTimeOffset.UtcNow,
            };
        }
        // The transition is logged only when the phase actually changed, but Changed is raised
        // every time.
        if (old != phase) ZalladorLogger.Player.Phase(old.ToString(), phase.ToString(), storyId, cid);
        RaiseChanged();
    }

    private void SetError(string reason, string? cid)
    {
        PlayerPhase old;
        lock (_lock)
        {
            old = _snapshot.Phase;
            _snapshot = _snapshot with
            {
                Phase = PlayerPhase.Error, ErrorReason = reason,
                LastCommandAtUtc = DateTimeOffset.UtcNow,
            };
        }
        StopPolling();
        // The transition is logged even when the old phase was already Error, and the story id is
        // re-read through the locking Snapshot property.
        ZalladorLogger.Player.Phase(old.ToString(), PlayerPhase.Error.ToString(), Snapshot.StoryId, cid);
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        // Takes the snapshot under the lock and invokes the handlers outside it. An exception from
        // a subscriber is logged and never reaches the command that raised the change.
        var snap = Snapshot;
        try { Changed?.Invoke(snap); }
        catch (Exception ex) { ZalladorLogger.Player.Warning($"状态订阅者异常：{ex.Message}"); }
    }

    /// <summary>应用关闭：停止播放并断开遥控。</summary>
    public async Task ShutdownAsync()
    {
        // "shutdown" is passed as the correlation id. After StopAsync, the state is reset to Empty
        // and unbound without raising Changed.
        try { await StopAsync("shutdown"); } catch { }
        StopPolling();
        lock (_lock) { _snapshot = ZalladorPlayerSnapshot.Empty; _bridge = null; _uiMarshal = null; }
    }
}
