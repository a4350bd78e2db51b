/*
 * Connects the tray plugin to two HTTP services. For Game3P it probes whether the service is
 * reachable and fetches a channel list. For GSCP it fetches a channel list and subscribes to a
 * server-sent-event stream of frames. A network failure still gives callers a list, taken from
 * cache, a live fetch or a built-in demo list. The subscription runs as a background task, and
 * _sseLock serializes swapping its token source and task. Parsed frames and connection changes are
 * raised through FrameReceived and StateChanged on whichever thread produced them. Dispose sets
 * _disposed first, and the fetch, subscribe and retry paths check that flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Plugins.CubitBar;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services
{
    // ─── Game3P 连接服务 ─────────────────────────────────────────────

    internal sealed class Game3pService : IDisposable
    {
        // ─── 地址与参数 ──────────────────────────────────────────────
        private const string Game3pUrl = "https://stream-portal.example/live";
        private const string GscpBaseUrl = "https://catalog-portal.example/api/gscp";
        private const string DefaultUserAgent = "CubitBar/1.0.0";
        /// <summary>
        /// The reconnect delay starts at 1000 ms and doubles after each wait, capped at 60000 ms:
        /// 1000, 2000, 4000 … 32000, then 60000 rather than 64000.
        /// </summary>
        private const int SseReconnectBaseMs = 1000;
        private const int SseReconnectMaxMs = 60000;
        /// <summary>
        /// Bounds only the wait for response headers in SseConnectAsync; once the stream is open,
        /// reading is limited by the caller's token alone.
        /// </summary>
        private const int SseConnectTimeoutMs = 10000;
        /// <summary>
        /// Compared with the line's Length in characters. A longer line ends the connection
        /// normally, which resets the backoff and reconnects after 1000 ms.
        /// </summary>
        private const int MaxSseLineBytes = 1000000;

        // ─── 频道列表缓存 ────────────────────────────────────────────
        private List<G3pChannel>? _channelCache;
        /// <summary>
        /// _channelCache and _cacheExpiry are written only while _lock is held; the lock-timeout
        /// and cancellation fallbacks read _channelCache without it.
        /// </summary>
        private DateTime _cacheExpiry = DateTime.MinValue;
        /// <summary>
        /// Whatever the fetch returns, including the demo fallback, is served from cache for 300
        /// seconds unless forceRefresh is passed.
        /// </summary>
        private const int CacheTtlSeconds = 300;

        // ─── HTTP ────────────────────────────────────────────────────
        private static readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        // SSE 专用 HttpClient — 不设超时，避免长连接被杀
        private static readonly HttpClient _sseHttp = new()
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        // ─── 线程安全锁 ──────────────────────────────────────────────
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Makes each subscription switch run its stop and its following start as one step;
        /// StopChannelSubscription does not take this lock.
        /// </summary>
        private readonly SemaphoreSlim _sseLock = new(1, 1);

        // ─── SSE 状态 ────────────────────────────────────────────────
        private Task? _sseTask;
        /// <summary>
        /// Replaced together with _sseTask. The stop path takes and clears both before cancelling,
        /// so a repeated stop finds null and returns at once.
        /// </summary>
        private CancellationTokenSource? _sseCts;
        /// <summary>
        /// volatile so the background SSE loop sees the write from Dispose without a lock.
        /// </summary>
        private volatile bool _disposed;

        // ─── 连接状态 ────────────────────────────────────────────────
        private G3pConnectionState _state = G3pConnectionState.Idle;

        // ─── 事件 ────────────────────────────────────────────────────
        public event EventHandler<G3pConnectionState>? StateChanged;
        /// <summary>
        /// Raised on the SSE background task, not on the caller's thread, so handlers that touch UI
        /// must marshal themselves.
        /// </summary>
        public event EventHandler<GscpFrame>? FrameReceived;

        // 连接状态属性
        public G3pConnectionState State => _state;

        // ═══════════════════════════════════════════════════════════════
        // CheckConnectivity — 探测 Game3P 是否可达
        // ═══════════════════════════════════════════════════════════════
        public async Task<bool> CheckConnectivityAsync(CancellationToken ct = default)
        {
            // After Dispose the probe reports unreachable without touching the network or the
            // state.
            if (_disposed) return false;

            SetState(G3pConnectionState.Checking);
            CubitBarLogger.G3p.Info($"探测 Game3P: {Game3pUrl}");

            try
            {
                // HEAD with ResponseHeadersRead means no body is downloaded; only the status code
                // decides the result.
                using var req = new HttpRequestMessage(HttpMethod.Head, Game3pUrl);
                req.Headers.Add("User-Agent", DefaultUserAgent);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                sw.Stop();

                // Any 2xx counts as online; for example 204 gives Online, while 404 or 503 gives
                // Error rather than Offline.
                if (resp.IsSuccessStatusCode)
                {
                    CubitBarLogger.G3p.Info($"Game3P 连接成功: HTTP {(int)resp.StatusCode}, 延迟 {sw.ElapsedMilliseconds}ms");
                    SetState(G3pConnectionState.Online);
                    return true;
                }

                CubitBarLogger.G3p.Warning($"Game3P 返回非 2xx: HTTP {(int)resp.StatusCode}");
                SetState(G3pConnectionState.Error);
                return false;
            }
            catch (OperationCanceledException)
            {
                // Reached on caller cancellation and also when the 8-second client timeout fires,
                // because HttpClient reports its timeout as a TaskCanceledException; both map to
                // Offline.
                CubitBarLogger.G3p.Debug("Game3P 探测已取消或超时");
                SetState(G3pConnectionState.Offline);
                return false;
            }
            catch (HttpRequestException ex)
            {
                CubitBarLogger.G3p.Warning($"Game3P 连接失败（网络）: {ex.Message}");
                SetState(G3pConnectionState.Offline);
                return false;
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // GetChannels — 拉取频道列表（带 TTL 缓存）
        // ═══════════════════════════════════════════════════════════════
        public async Task<IReadOnlyList<G3pChannel>> GetChannelsAsync(
            bool forceRefresh = false, CancellationToken ct = default)
        {
            // Returns the demo list after Dispose, because _lock may already be disposed.
            if (_disposed) return BuildDemoChannels();

            // 超时锁 — 防止无限等待
            bool entered = false;
            try
            {
                // Waits at most 3 seconds. On timeout it returns the cached list even if it is
                // past expiry, rather than blocking.
                entered = await _lock.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                if (!entered)
                {
                    CubitBarLogger.G3p.Warning("GetChannelsAsync 等待锁超时");
                    return _channelCache ?? BuildDemoChannels();
                }
                // Checked again after acquiring the lock, since Dispose may have run during the
                // wait.
                if (_disposed) return BuildDemoChannels();

                // With a fetch at time T, calls before T+300 s return the same list instance;
                // calls at or after it fetch again.
                if (!forceRefresh && _channelCache != null && DateTime.UtcNow < _cacheExpiry)
                    return _channelCache;

                // 尝试从 API 拉取
                var channels = await FetchChannelsFromApiAsync(ct).ConfigureAwait(false);
                // FetchChannelsFromApiAsync catches every exception, so a demo fallback is cached
                // here too and served for the next 300 seconds unless forceRefresh is set.
                _channelCache = channels;
                _cacheExpiry = DateTime.UtcNow.AddSeconds(CacheTtlSeconds);

                CubitBarLogger.G3p.Info($"频道列表更新: {channels.Count} 个");
                return channels;
            }
            catch (OperationCanceledException)
            {
                // Only the lock wait can raise cancellation here, because the fetch swallows its
                // own.
                return _channelCache ?? BuildDemoChannels();
            }
            catch (ObjectDisposedException)
            {
                // Thrown by WaitAsync once Dispose has disposed _lock.
                return BuildDemoChannels();
            }
            finally
            {
                // Released only when the wait succeeded; releasing an unheld SemaphoreSlim(1,1)
                // throws SemaphoreFullException.
                if (entered) _lock.Release();
            }
        }

        // ──── 真实 API 拉取 ────

        private static async Task<List<G3pChannel>> FetchChannelsFromApiAsync(CancellationToken ct)
        {
            // TrimEnd avoids a double slash if the base address ends with '/'.
            var url = Game3pUrl.TrimEnd('/') + "/api/channels";
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                sw.Stop();

                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A JSON null body deserializes to null and becomes an empty list; malformed JSON
                // throws and lands in the catch below.
                var channels = JsonSerializer.Deserialize<List<G3pChannel>>(json, opts)
                               ?? new List<G3pChannel>();

                CubitBarLogger.G3p.Info($"[Net] G3P 频道 API: {channels.Count} 条, {sw.ElapsedMilliseconds}ms");
                return channels;
            }
            catch (Exception ex)
            {
                // Catches everything, cancellation included, so the caller always gets a list.
                CubitBarLogger.G3p.Warning($"频道 API 失败，降级演示数据: {ex.Message}");
                return BuildDemoChannels();
            }
        }

        // ──── 演示频道 ────
        private static List<G3pChannel> BuildDemoChannels() =>
        [
            new()
            {
                Id = "demo-01",
                Title = "虚空奔跑者 · Agent Run",
                Description = "强化学习 Agent 挑战最远跑距",
                IsLive = true,
                ViewerCount = 42,
                XmpGameId = "void-runner"
            },
            new()
            {
                Id = "demo-02",
                Title = "像素迷宫 · Maze Solver",
                Description = "A* + RL Agent 求解随机生成迷宫",
                IsLive = true,
                ViewerCount = 18,
                XmpGameId = "pixel-maze"
            },
            new()
            {
                Id = "demo-03",
                Title = "节奏光影 · Beat AI",
                Description = "音游 AI 挑战困难谱面满分",
                IsLive = false,
                ViewerCount = 0,
                XmpGameId = "rhythm-light"
            },
        ];

        // ═══════════════════════════════════════════════════════════════
        // GetGscpChannels — 拉取 GSCP 频道列表
        // ═══════════════════════════════════════════════════════════════
        public async Task<IReadOnlyList<GscpChannel>> GetGscpChannelsAsync(CancellationToken ct = default)
        {
            // Unlike GetChannelsAsync there is no cache or demo fallback: after Dispose or on any
            // failure the result is an empty array.
            if (_disposed) return Array.Empty<GscpChannel>();

            var url = GscpBaseUrl + "/channels";
            try
            {
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var channels = JsonSerializer.Deserialize<List<GscpChannel>>(json, opts)
                               ?? new List<GscpChannel>();

                CubitBarLogger.G3p.Info($"[GSCP] 频道列表: {channels.Count} 个");
                return channels;
            }
            catch (Exception ex)
            {
                CubitBarLogger.G3p.Warning($"[GSCP] 频道列表拉取失败: {ex.Message}");
                return Array.Empty<GscpChannel>();
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // StartChannelSubscription — SSE 订阅频道帧流（带断线重连）
        // ═══════════════════════════════════════════════════════════════
        public void StartChannelSubscription(string channelId)
        {
            // The returned task is discarded, so this returns before the previous subscription has
            // stopped.
            if (_disposed) return;
            // 在后台线程中串行切换订阅，避免 UI 线程死锁
            _ = SwitchChannelSubscriptionAsync(channelId);
        }

        private async Task SwitchChannelSubscriptionAsync(string channelId)
        {
            // Switches run one at a time, and each stops whatever subscription exists when it gets
            // the lock, so the last switch to run wins.
            await _sseLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopChannelSubscriptionCoreAsync().ConfigureAwait(false);
                // The stop can take up to 3 seconds, so the flag is checked again and no new loop
                // starts after Dispose.
                if (_disposed) return;

                _sseCts = new CancellationTokenSource();
                // Task.Run moves the connect-and-read loop off the caller's context.
                _sseTask = Task.Run(() => SseSubscribeWithRetryAsync(channelId, _sseCts.Token));
                CubitBarLogger.G3p.Info($"[GSCP] 开始订阅频道: {channelId}");
            }
            finally
            {
                _sseLock.Release();
            }
        }

        public void StopChannelSubscription()
        {
            // Blocks the calling thread for up to about three seconds while the old loop winds
            // down.
            StopChannelSubscriptionCoreAsync().GetAwaiter().GetResult();
        }

        private async Task StopChannelSubscriptionCoreAsync()
        {
            // Takes and clears the fields first, so a repeated stop finds nothing to cancel.
            var cts = _sseCts;
            var task = _sseTask;
            _sseCts = null;
            _sseTask = null;

            if (cts == null) return;

            cts.Cancel();
            if (task != null)
            {
                try
                {
                    // Waits up to 3000 ms for the loop to notice cancellation. WhenAny does not
                    // rethrow the task's fault, and a loop still running after that keeps going
                    // with a cancelled token.
                    await Task.WhenAny(task, Task.Delay(3000)).ConfigureAwait(false);
                }
                catch { /* 忽略 Dispose 竞态 */ }
            }
            cts.Dispose();
            CubitBarLogger.G3p.Debug("[GSCP] SSE 订阅已停止");
        }

        // 断线重连（指数退避 1s → 2s → 4s → 8s → ... 60s max）
        private async Task SseSubscribeWithRetryAsync(string channelId, CancellationToken ct)
        {
            // Local to one subscription, so every switch starts again at 1000 ms.
            var delayMs = SseReconnectBaseMs;
            // EscapeDataString keeps a channel id inside one path segment; for example 'a b/c'
            // becomes 'a%20b%2Fc'.
            var url = GscpBaseUrl + "/subscribe/" + Uri.EscapeDataString(channelId);

            while (!ct.IsCancellationRequested && !_disposed)
            {
                try
                {
                    CubitBarLogger.G3p.Info($"[GSCP] SSE 连接: {url}");
                    // Returns normally at end of stream or on an over-long line. channel_close,
                    // HTTP errors and the 10-second connect timeout arrive as exceptions.
                    await SseConnectAsync(url, ct).ConfigureAwait(false);
                    // 正常断开— 重置退避
                    delayMs = SseReconnectBaseMs;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The when filter separates a stop request from the connect timeout, whose
                    // linked token cancels without ct; a timeout falls to the general catch and
                    // retries.
                    break; // 用户主动停止
                }
                catch (Exception ex)
                {
                    CubitBarLogger.G3p.Warning($"[GSCP] SSE 断开 (重连 {delayMs}ms): {ex.GetType().Name}: {ex.Message}");
                    // channel_close also ends up here, so a closed channel is retried with backoff
                    // like a network drop.
                    SetState(G3pConnectionState.Offline);
                }

                // 断线，等待后重连（CancellationToken 可中断等待）
                if (ct.IsCancellationRequested) break;
                try
                {
                    // Even after a normal disconnect, the loop waits the base 1000 ms before
                    // reconnecting.
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break; // 停止按钮按下，立即退出退避等待
                }
                // Doubled only after a completed wait: a second consecutive failure waits 2000 ms
                // and a seventh waits 60000 ms.
                delayMs = Math.Min(delayMs * 2, SseReconnectMaxMs);
            }
        }

        private async Task SseConnectAsync(string url, CancellationToken ct)
        {
            // The linked source cancels on the caller's stop or after 10000 ms. It is passed only
            // to SendAsync, so it bounds connecting and not the open stream.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(TimeSpan.FromMilliseconds(SseConnectTimeoutMs));

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Accept", "text/event-stream");
            req.Headers.Add("Cache-Control", "no-cache");
            req.Headers.Add("User-Agent", DefaultUserAgent);

            // ResponseHeadersRead returns as soon as the headers arrive; the default would try to
            // buffer the endless body.
            using var resp = await _sseHttp.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, connectCts.Token).ConfigureAwait(false);

            // A non-2xx status throws HttpRequestException into the retry loop before the state
            // turns Online.
            resp.EnsureSuccessStatusCode();
            SetState(G3pConnectionState.Online);
            CubitBarLogger.G3p.Info("[GSCP] SSE 已连接");

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The stream is disposed by its own await using, so the reader leaves it open.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var buffer = new StringBuilder();

            while (!ct.IsCancellationRequested)
            {
                // ReadLineAsync accepts LF, CR or CRLF endings and returns null at end of stream.
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null) break; // EOF

                // 行长度上限 — 防止恶意 SSE 服务端发超长行撑爆内存
                if (line.Length > MaxSseLineBytes)
                {
                    CubitBarLogger.G3p.Warning($"[GSCP] SSE 行超长 ({line.Length} bytes)，断开重连");
                    break;
                }

                // A blank line ends an event; repeated blank lines leave an empty buffer and are
                // skipped.
                if (line.Length == 0) // 事件分隔符
                {
                    var json = buffer.ToString();
                    buffer.Clear();

                    if (string.IsNullOrWhiteSpace(json)) continue;

                    // Only the leading 'data: ' of the joined text is removed; for example 'data:
                    // {"type":"heartbeat"}' becomes the bare JSON object.
                    var raw = json.StartsWith("data: ", StringComparison.Ordinal) ? json[6..] : json;
                    ProcessSseEvent(raw, opts);
                }
                else if (line.StartsWith("data: ", StringComparison.Ordinal))
                {
                    // Only 'data: ' lines reach the buffer, so event or id fields and ':' comments
                    // are ignored; consecutive data lines are joined with a newline.
                    if (buffer.Length > 0) buffer.AppendLine();
                    buffer.Append(line);
                }
            }
        }

        private void ProcessSseEvent(string jsonStr, JsonSerializerOptions opts)
        {
            // Checked for each event, so frames stop being raised once Dispose starts, even before
            // the loop exits.
            if (_disposed) return;

            try
            {
                var evt = JsonSerializer.Deserialize<GscpSseEvent>(jsonStr, opts);

                // Types other than the three listed are ignored. A missing type and a literal JSON
                // null both land on case null.
                switch (evt?.Type)
                {
                    case "frame":
                        if (evt.Frame != null)
                        {
                            CubitBarLogger.G3p.Debug($"[GSCP] 帧 seq={evt.Frame.Seq} type={evt.Frame.FrameType}");
                            // Invoked synchronously on the reader task, so a slow handler delays
                            // reading the next line.
                            FrameReceived?.Invoke(this, evt.Frame);
                        }
                        break;

                    case "heartbeat":
                        CubitBarLogger.G3p.Debug("[GSCP] 心跳（频道 silent）");
                        break;

                    case "channel_close":
                        CubitBarLogger.G3p.Info("[GSCP] 频道已关闭 (channel_close)");
                        SetState(G3pConnectionState.Offline);
                        // Thrown to leave SseConnectAsync through its using blocks and let the
                        // retry loop reconnect after its delay.
                        throw new InvalidOperationException("channel_close");

                    case null:
                        CubitBarLogger.G3p.Warning("[GSCP] SSE 事件缺少 type 字段");
                        break;
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException raised inside a FrameReceived handler also passes
                // through here and ends the connection the same way.
                throw; // 重新抛出 channel_close
            }
            catch (JsonException ex)
            {
                // A malformed event is logged and skipped, and the connection stays open.
                CubitBarLogger.G3p.Warning($"[GSCP] JSON 解析失败: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // 状态机
        // ═══════════════════════════════════════════════════════════════
        private void SetState(G3pConnectionState newState)
        {
            // Setting the same state again raises nothing, so several Offline drops in a row
            // notify once.
            if (_state == newState) return;
            var old = _state;
            _state = newState;
            CubitBarLogger.G3p.Debug($"状态变更: {old} → {newState}");
            // Handlers run on the thread that set the state: the caller for the probe, the
            // background loop for SSE changes.
            StateChanged?.Invoke(this, newState);
        }

        // ═══════════════════════════════════════════════════════════════
        // Dispose
        // ═══════════════════════════════════════════════════════════════
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Stops the stream first, then disposes both semaphores. Later GetChannelsAsync lock
            // waits then throw ObjectDisposedException, which returns demo channels.
            StopChannelSubscription();
            _lock.Dispose();
            _sseLock.Dispose();
            CubitBarLogger.G3p.Debug("Game3pService 已释放");
        }
    }
}
