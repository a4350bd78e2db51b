/*
 * Drives a media player inside a WebView2 page by evaluating self-contained JavaScript snippets
 * and parsing the JSON strings they return. Every control method goes through RunAsync, which caps
 * evaluation at 5000 ms, unwraps the doubly encoded result, and turns every timeout, empty reply
 * or exception into a logged (false, reason) tuple. PlayAsync and PlayLocalAsync then poll the
 * page-global __zalladorPlayRes flag that their scripts set, so they report success only after the
 * play() promise resolves. ProbeAsync only reads state, and it reports failures as a not-found
 * result instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Bridge;

/// <summary>
/// 传输层执行器：在 zallador WebView2 内求值 JS，读写播放器状态。
/// </summary>
/// <remarks>
/// zallador 的播放器没有 JS API，只能靠注入脚本驱动 DOM。
///
/// 铁律 E1 —— 选媒体元素：
///   zallador 页面里偶尔会出现其他媒体元素，单元素盲查会拿到错的音轨。
///   用启发式兜底：优先「未结束 / 正在播放」的元素，其次「有资源」的元素，最后取第 1 个。
///
/// 铁律 E3 —— 误报比漏报更糟：
///   播放器请求一旦超时或失败，UI 必须回到停止态。
///   本层只上报事实，不猜测「可能已经在播放了」。
/// </remarks>
internal sealed class ZalladorPlayerBridge
{
    /// <summary>
    /// Every script in this class runs against this core, which is fixed at construction, so one
    /// bridge always drives the same page host.
    /// </summary>
    private readonly CoreWebView2 _core;

    public ZalladorPlayerBridge(CoreWebView2 core)
    {
        // A null core fails here rather than at the first script evaluation.
        _core = core ?? throw new ArgumentNullException(nameof(core));
    }

    /// <summary>
    /// 选媒体元素的内联函数 ——
    /// 铁律 E1：优先「未结束 / 正在播放」的元素，其次「有资源」的元素，最后取第 1 个。
    /// 每段脚本都内联一份副本：脚本是独立作用域，且求值时间短于一次页面事件，不值得做共享机制。
    /// </summary>
    private const string PickMediaFn = """

          function __zalladorPickMedia() {
            var list = [].slice.call(document.querySelectorAll('audio'));
            if (!list.length) list = [].slice.call(document.querySelectorAll('video'));
            if (!list.length) return null;
            for (var i = 0; i < list.length; i++) {
              var m = list[i];
              if (m.currentSrc && !m.ended && !m.paused) return m;
            }
            for (var j = 0; j < list.length; j++) {
              if (list[j].currentSrc) return list[j];
            }
            return list[0];
          }

        """;

    // ----------------------------------------------------------------
    //   探针 —— 只读
    // ----------------------------------------------------------------

    /// <summary>播放器状态探针脚本。</summary>
    /// <remarks>
    /// 键名固定：found / paused / ended / posMs / durMs / volume。不增不减。
    /// posMs / durMs 取整到毫秒（铁律 L1：统一时间单位）。
    /// </remarks>
    private const string ProbeScript = $$"""

        (function () {
        {{PickMediaFn}}
          try {
            var m = __zalladorPickMedia();
            if (!m) return JSON.stringify({ found: false });
            return JSON.stringify({
              found: true,
              paused: !!m.paused,
              ended: !!m.ended,
              posMs: Math.round((m.currentTime || 0) * 1000),
              durMs: isFinite(m.duration) ? Math.round(m.duration * 1000) : 0,
              volume: typeof m.volume === 'number' ? m.volume : 1
            });
          } catch (e) {
            return JSON.stringify({ found: false, error: String(e && e.message || e) });
          }
        })()
        """;

    // ----------------------------------------------------------------
    //   遥控 —— 每条脚本都返回 {ok:bool, reason?:string}
    // ----------------------------------------------------------------

    private const string PlayScript = $$"""

        (function () {
        {{PickMediaFn}}
          try {
            var m = __zalladorPickMedia();
            if (!m) return JSON.stringify({ ok: false, reason: 'no-media' });
            var p = m.play();
            window.__zalladorPlayRes = 'ok';
            if (p && typeof p.then === 'function') {
              window.__zalladorPlayRes = 'pending';
              p.then(function () { window.__zalladorPlayRes = 'ok'; }, function (e) { window.__zalladorPlayRes = String(e && e.message || e) || 'play-rejected'; });
            }
            return JSON.stringify({ ok: true });
          } catch (e) { return JSON.stringify({ ok: false, reason: String(e && e.message || e) }); }
        })()
        """;

    /// <summary>
    /// Pauses only the element chosen by the picker and leaves its position untouched, so a later
    /// PlayAsync resumes from the same point.
    /// </summary>
    private const string PauseScript = $$"""

        (function () {
        {{PickMediaFn}}
          try {
            var m = __zalladorPickMedia();
            if (!m) return JSON.stringify({ ok: false, reason: 'no-media' });
            m.pause();
            return JSON.stringify({ ok: true });
          } catch (e) { return JSON.stringify({ ok: false, reason: String(e && e.message || e) }); }
        })()
        """;

    /// <summary>
    /// Unlike pause, this resets every audio and video element on the page. Each element has its
    /// own try, so one failing element does not skip the rest. RunAsync reads only ok and ignores
    /// the count field.
    /// </summary>
    private const string StopScript = $$"""

        (function () {
        {{PickMediaFn}}
          try {
            var list = [].slice.call(document.querySelectorAll('audio,video'));
            for (var i = 0; i < list.length; i++) {
              try { list[i].pause(); list[i].currentTime = 0; } catch (e) {}
            }
            return JSON.stringify({ ok: true, count: list.length });
          } catch (e) { return JSON.stringify({ ok: false, reason: String(e && e.message || e) }); }
        })()
        """;

    /// <summary>
    /// 求值并解析 {ok, reason}。统一处理：
    /// ① CoreWebView2 尚未初始化时 ExecuteScriptAsync 会抛；
    /// ② 脚本异常时返回的是 {ok:false, reason}，不抛；
    /// ③ 双引号返回字符串要过 Deserialize&lt;string&gt; 才能解包（铁律 E5）。
    /// 铁律 E3：超时或失败一律上报，不猜测成功。
    /// </summary>
    private async Task<(bool Ok, string? Reason)> RunAsync(string script, string what, string cid)
    {
        // No exception escapes this method: every failure path logs and returns a tuple whose
        // reason says why.
        try
        {
            // 铁律 E3：脚本求值若从不返回，遥控就会永远悬而不报。
            var exec = _core.ExecuteScriptAsync(script);
            // Races the evaluation against a 5000 ms delay. If the delay wins, the evaluation is
            // no longer awaited and the call reports 超时.
            if (await Task.WhenAny(exec, Task.Delay(5000)) != exec)
            {
                ZalladorLogger.Player.RemoteFailed(what, "脚本求值超时", cid);
                return (false, "超时");
            }
            // ExecuteScriptAsync returns the script value as JSON. The scripts return
            // JSON.stringify output, so that value is a quoted string, which this call unwraps
            // into the inner object text before it is parsed.
            var raw = JsonSerializer.Deserialize<string>(await exec); // E5: 先解包

            // A script that yields undefined comes back as JSON null, which unwraps to null and
            // lands here.
            if (string.IsNullOrEmpty(raw)) return (false, "空返回");

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // 铁律 E3：成功才清空；失败必须留下原因。
            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
                return (true, null);

            // Only a literal true in ok counts as success. Anything else falls through here, and a
            // missing reason becomes 未知.
            var reason = root.TryGetProperty("reason", out var reasonEl)
                ? reasonEl.GetString()
                : "未知";

            // "no-media" 是探针与遥控共用的固定值 —— 空盘但播放器活着，这是合法结果 (P4)
            if (reason == "no-media")
                ZalladorLogger.Player.Debug($"遥控 {what}：页面无媒体元素", cid);
            else
                ZalladorLogger.Player.RemoteFailed(what, reason ?? "未知", cid);

            // no-media still returns failure to the caller; it is only logged at debug level
            // rather than as a remote failure.
            return (false, reason);
        }
        catch (Exception ex)
        {
            // CoreWebView2 未就绪 / JSON 解析失败 / 脚本引擎异常 —— 统一归为「遥控失败」
            ZalladorLogger.Player.RemoteFailed(what, ex.Message, cid);
            return (false, ex.Message);
        }
    }

    /// <summary>远端播放 —— 脚本内 m.play()。</summary>
    public async Task<(bool Ok, string? Reason)> PlayAsync(string cid)
    {
        var res = await RunAsync(PlayScript, "play", cid);
        // A successful RunAsync only shows that play() was called, so the promise outcome is
        // awaited before success is reported. A failed RunAsync is returned unchanged.
        return res.Ok ? await AwaitPlayOutcomeAsync("play", cid) : res;
    }

    /// <summary>等待 play() 的 Promise 落定：成功才上报成功，拒绝或超时一律上报失败（铁律 E3）。</summary>
    private async Task<(bool Ok, string? Reason)> AwaitPlayOutcomeAsync(string what, string cid)
    {
        // Reads the flag written by the play and local-play scripts. A non-string value, such as
        // on a page where neither script has run, is read as ok.
        const string poll = "(function(){ var r = window.__zalladorPlayRes; return typeof r === 'string' ? r : 'ok'; })()";
        // This 5000 ms deadline covers the whole polling loop. It is separate from the 5000 ms
        // limit on each single evaluation below.
        var deadline = Environment.TickCount64 + 5000;
        while (true)
        {
            string? state;
            try
            {
                var exec = _core.ExecuteScriptAsync(poll);
                if (await Task.WhenAny(exec, Task.Delay(5000)) != exec)
                {
                    ZalladorLogger.Player.RemoteFailed(what, "脚本求值超时", cid);
                    return (false, "超时");
                }
                // The poll returns a bare string, so one Deserialize yields ok, pending, or the
                // stored rejection text.
                state = JsonSerializer.Deserialize<string>(await exec);
            }
            catch (Exception ex)
            {
                ZalladorLogger.Player.RemoteFailed(what, ex.Message, cid);
                return (false, ex.Message);
            }
            if (state == "ok") return (true, null);
            // Any value other than ok or pending is the message saved by the promise's rejection
            // handler, and it is passed on as the reason.
            if (state != "pending")
            {
                ZalladorLogger.Player.RemoteFailed(what, state ?? "未知", cid);
                return (false, state ?? "未知");
            }
            // For example, a promise still pending after 5000 ms of polling fails with 超时, even
            // though every single evaluation returned in time.
            if (Environment.TickCount64 >= deadline)
            {
                ZalladorLogger.Player.RemoteFailed(what, "播放超时", cid);
                return (false, "超时");
            }
            // Waiting 50 ms between polls allows at most about one hundred evaluations before the
            // deadline.
            await Task.Delay(50);
        }
    }

    /// <summary>远端暂停 —— 脚本内 m.pause()。</summary>
    public Task<(bool Ok, string? Reason)> PauseAsync(string cid) => RunAsync(PauseScript, "pause", cid);

    /// <summary>远端停止 —— 脚本内对页面上所有 audio/video 执行 pause() + currentTime = 0。</summary>
    public Task<(bool Ok, string? Reason)> StopAsync(string cid) => RunAsync(StopScript, "stop", cid);

    /// <summary>远端改音量 —— 脚本内 m.volume = clamp01(volume)。</summary>
    public Task<(bool Ok, string? Reason)> SetVolumeAsync(double volume, string cid)
    {
        // Clamping plus the invariant 0.### format yields a JS number literal with a dot separator
        // whatever the thread culture is: 1.5 becomes 1, and 0.33333 becomes 0.333.
        var v = Math.Clamp(volume, 0.0, 1.0).ToString("0.###", CultureInfo.InvariantCulture);
        // The script is built per call because the volume is spliced in as a literal. Apart from
        // that assignment it has the same shape as the pause script.
        var script = "\n(function () {\n" + PickMediaFn + @"
  try {
    var m = __zalladorPickMedia();
    if (!m) return JSON.stringify({ ok: false, reason: 'no-media' });
    m.volume = " + v + @";
    return JSON.stringify({ ok: true });
  } catch (e) { return JSON.stringify({ ok: false, reason: String(e && e.message || e) }); }
})()";
        return RunAsync(script, "volume", cid);
    }

    /// <summary>远端拖动定位 —— 脚本内 m.currentTime = posMs / 1000。</summary>
    public Task<(bool Ok, string? Reason)> SeekAsync(long positionMs, string cid)
    {
        // Negative positions clamp to 0, and milliseconds become seconds with up to three
        // decimals: 61234 becomes 61.234, 1500 becomes 1.5, and -200 becomes 0.
        var sec = (Math.Max(0L, positionMs) / 1000.0)
            .ToString("0.###", CultureInfo.InvariantCulture);
        var script = "\n(function () {\n" + PickMediaFn + @"
  try {
    var m = __zalladorPickMedia();
    if (!m) return JSON.stringify({ ok: false, reason: 'no-media' });
    m.currentTime = " + sec + @";
    return JSON.stringify({ ok: true });
  } catch (e) { return JSON.stringify({ ok: false, reason: String(e && e.message || e) }); }
})()";
        return RunAsync(script, "seek", cid);
    }

    /// <summary>
    /// 读播放器状态。超时、空返回与异常都归为「未找到」，并带上原因。
    /// </summary>
    public async Task<PlayerProbeResult> ProbeAsync()
    {
        try
        {
            var exec = _core.ExecuteScriptAsync(ProbeScript);
            // This is the same 5000 ms race as in RunAsync, but the probe does not log. A timeout
            // returns the not-found shape with reason 超时.
            if (await Task.WhenAny(exec, Task.Delay(5000)) != exec)
                return new PlayerProbeResult(false, false, false, 0L, 0L, 1.0, "超时");

            var raw = JsonSerializer.Deserialize<string>(await exec); // E5: 先解包
            if (string.IsNullOrEmpty(raw))
                return new PlayerProbeResult(false, false, false, 0L, 0L, 1.0, "空返回");

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // A missing or non-true found, which includes the page-side catch branch, gives
            // not-found. The page's error text, when present, becomes the reason.
            if (!root.TryGetProperty("found", out var foundEl) || foundEl.ValueKind != JsonValueKind.True)
            {
                var error = root.TryGetProperty("error", out var errEl) ? errEl.GetString() : null;
                return new PlayerProbeResult(false, false, false, 0L, 0L, 1.0, error);
            }

            // Each field is read on its own. A missing or non-numeric value falls back to 0 for
            // positions and 1.0 for volume, and paused and ended need a literal true. durMs is
            // already 0 from the page when duration is not finite.
            return new PlayerProbeResult(
                true,
                root.TryGetProperty("paused", out var pausedEl) && pausedEl.ValueKind == JsonValueKind.True,
                root.TryGetProperty("ended", out var endedEl) && endedEl.ValueKind == JsonValueKind.True,
                root.TryGetProperty("posMs", out var posEl) && posEl.TryGetInt64(out var posMs) ? posMs : 0L,
                root.TryGetProperty("durMs", out var durEl) && durEl.TryGetInt64(out var durMs) ? durMs : 0L,
                root.TryGetProperty("volume", out var volEl) && volEl.TryGetDouble(out var vol) ? vol : 1.0,
                null);
        }
        catch (Exception ex)
        {
            // Uses the not-found defaults: position and duration 0, volume 1.0, and the exception
            // message as the reason.
            return new PlayerProbeResult(false, false, false, 0L, 0L, 1.0, ex.Message);
        }
    }

    /// <summary>本地音轨的页面内地址：虚拟主机下的 storyId / 文件名，两段都做转义。</summary>
    public static string BuildLocalAudioUrl(string storyId, string fileName) =>
        $"https://zallador-local.invalid/{Uri.EscapeDataString(storyId)}/{Uri.EscapeDataString(fileName)}";

    /// <summary>
    /// 在页面内播放本地音轨：先暂停其余媒体元素，再用专属的隐藏 audio 元素播放。
    /// URL 会拼进脚本，含引号、反斜杠、尖括号或换行的一律拒绝。
    /// </summary>
    public async Task<(bool Ok, string? Reason)> PlayLocalAsync(string url, double volume, string cid)
    {
        // The URL is spliced between single quotes in the script, so any character that could
        // close that literal or break the line is rejected before evaluation.
        foreach (var ch in url)
        {
            if (ch is '\n' or '\r' or '"' or '\'' or '<' or '>' or '\\')
            {
                ZalladorLogger.Player.RemoteFailed("play-local", "URL 含非法字符", cid);
                return (false, "URL 非法");
            }
        }

        var v = Math.Clamp(volume, 0.0, 1.0).ToString("0.###", CultureInfo.InvariantCulture);
        // The page keeps one hidden audio element with a fixed id, created on first use and reused
        // afterwards. Other media are paused first and this element is skipped by id, so cloud and
        // local audio do not overlap.
        var script = @"
(function () {
  try {
    // 先停掉页面上其余音轨 —— 避免云端音频与本地音频同时发声
    var others = [].slice.call(document.querySelectorAll('audio,video'));
    for (var i = 0; i < others.length; i++) {
      if (others[i].id !== '__zallador_local_audio') { try { others[i].pause(); } catch (e) {} }
    }

    var el = document.getElementById('__zallador_local_audio');
    if (!el) {
      el = document.createElement('audio');
      el.id = '__zallador_local_audio';
      el.style.display = 'none';
      el.preload = 'auto';
      document.body.appendChild(el);
    }
    el.src = '" + url + @"';
    el.volume = " + v + @";
    var p = el.play();
    window.__zalladorPlayRes = 'ok';
    if (p && typeof p.then === 'function') {
      window.__zalladorPlayRes = 'pending';
      p.then(function () { window.__zalladorPlayRes = 'ok'; }, function (e) { window.__zalladorPlayRes = String(e && e.message || e) || 'play-rejected'; });
    }
    return JSON.stringify({ ok: true });
  } catch (e) { return JSON.stringify({ ok: false, reason: String(e && e.message || e) }); }
})()";
        var res = await RunAsync(script, "play-local", cid);
        // As in PlayAsync, success waits for the play() promise through the shared page flag, and
        // a failed RunAsync is returned as is.
        return res.Ok ? await AwaitPlayOutcomeAsync("play-local", cid) : res;
    }
}
