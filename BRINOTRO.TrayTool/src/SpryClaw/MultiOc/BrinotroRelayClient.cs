/*
 * Keeps one outbound WebSocket from a branch to a relay. ConnectAsync opens the socket with a
 * bearer token, sends relay.hello naming the tunnel and agent port, and expects a relay.ready
 * reply that carries a proxy URL; it then starts a background ping loop. DisconnectAsync and
 * DisposeAsync stop that loop before closing the socket, and a relay.bye is sent first whenever
 * the socket is still open at close. The state moves through Connecting, Connected, Disconnecting
 * and Idle as these calls run. ProbeAsync stands apart and only checks the relay's HTTP health
 * endpoint.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// BRINOTRO Relay 出站 WSS 客户端（P1）。
/// <para>
/// - 只做出站 WebSocket（Branch 主动连接）
/// </para>
/// </summary>
public sealed class BrinotroRelayClient : IAsyncDisposable
{
    // ── 状态 ──────────────────────────────────────────────────────────────

    private ClientWebSocket? _ws;
    /// <summary>
    /// Created only after relay.ready arrives. It is independent of the connect token, so the ping
    /// loop outlives ConnectAsync until DisconnectAsync or DisposeAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _lifetimeCts;
    /// <summary>
    /// One-slot semaphore used around writes to _state.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private Task? _pingLoop;
    private RelayClientState _state = RelayClientState.Idle;
    /// <summary>客户端当前状态（线程安全只读）。</summary>
    public RelayClientState State => _state;

    /// <summary>已共享到 Relay 的本机回环代理 URL，供本地 OpenClaw 使用。</summary>
    public string LocalProxyUrl => _localProxyUrl;
    /// <summary>
    /// Stays empty until a relay.ready reply supplies a non-empty proxyUrl.
    /// </summary>
    private string _localProxyUrl = "";
    /// <summary>当前已连接的 tunnelId。</summary>
    private string _connectedTunnelId = "";

    // ── JSON ─────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly string LogTag = "[RelayClient]";

    // ── 公开 API ──────────────────────────────────────────────────────────

    /// <summary>
    /// Opens the WSS link with the bearer token, sends relay.hello for the tunnel and waits for
    /// relay.ready, whose proxyUrl is where the agent is reached; then pings until disconnected.
    /// </summary>
    public async Task<RelayConnectResult> ConnectAsync(
        RelayConnectionParams p, IProgress<ConnectionProgress>? progress = null, CancellationToken ct = default)
    {
        // Started before anything else, so every result, success or failure, reports the full time
        // spent including the wait for the lock.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await _stateLock.WaitAsync(ct).ConfigureAwait(false);
        try { _state = RelayClientState.Connecting; }
        finally { _stateLock.Release(); }
        // The linked source cancels on either the caller's token or ConnectTimeoutMs. The catch
        // filter below uses ct.IsCancellationRequested to tell a timeout apart from a caller
        // cancel, which is rethrown.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(p.ConnectTimeoutMs);
        try
        {
            _ws = new ClientWebSocket();
            _ws.Options.SetRequestHeader("Authorization", "Bearer " + p.RelayToken);
            // With this flag, the callback accepts every server certificate, whatever its chain or
            // name.
            if (p.AllowSelfSignedTls) _ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            await _ws.ConnectAsync(new Uri(p.RelayWssEndpoint), timeout.Token).ConfigureAwait(false);
            progress?.Report(new ConnectionProgress
            {
                Phase = 3, TotalPhases = 5, Tier = ConnectionTierKind.Relay,
                Message = "[Relay] 已连接 " + _SafeHost(p.RelayWssEndpoint) + "，申请隧道 " + p.TunnelId,
            });
            // The first message after the socket opens; the relay's reply to it decides success or
            // failure.
            await _SendTextAsync(JsonSerializer.Serialize(new { type = "relay.hello", tunnelId = p.TunnelId, agentPort = p.AgentPort }), timeout.Token)
                .ConfigureAwait(false);
            var reply = await _ReceiveTextAsync(timeout.Token).ConfigureAwait(false);
            // A null reply means the relay sent a Close frame or the receive threw a
            // WebSocketException.
            if (reply == null) return await _FailAndCloseAsync("Relay 关闭了连接", "", sw).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(reply);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            var proxyUrl = root.TryGetProperty("proxyUrl", out var u) ? u.GetString() : null;
            // The reply is accepted only if type is exactly "relay.ready" and proxyUrl is present
            // and non-empty.
            if (type != "relay.ready" || string.IsNullOrEmpty(proxyUrl))
            {
                // Prefers the raw text of an "error" property, then the reply's type, else "?".
                var err = root.TryGetProperty("error", out var e) ? e.ToString() : type ?? "?";
                return await _FailAndCloseAsync("Relay 拒绝隧道: " + err, reply, sw).ConfigureAwait(false);
            }
            _localProxyUrl = proxyUrl;
            _connectedTunnelId = p.TunnelId;
            _lifetimeCts = new CancellationTokenSource();
            // Not awaited: the task keeps running in the background and is awaited later by
            // DisconnectAsync or DisposeAsync.
            _pingLoop = _PingLoopAsync(p.PingIntervalMs, _lifetimeCts.Token);
            await _stateLock.WaitAsync(ct).ConfigureAwait(false);
            try { _state = RelayClientState.Connected; }
            finally { _stateLock.Release(); }
            SpryLogger.Instance.Info(LogTag, $"Relay tunnel {p.TunnelId} ready via {_SafeHost(p.RelayWssEndpoint)}");
            return new RelayConnectResult { Success = true, ElapsedMs = sw.ElapsedMilliseconds, LocalProxyUrl = proxyUrl, TunnelId = p.TunnelId };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return await _FailAndCloseAsync($"连接 Relay 超时（{p.ConnectTimeoutMs}ms）", "", sw).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException or UriFormatException or System.Security.Authentication.AuthenticationException)
        {
            // Only these four exception kinds become a failed result; any other exception
            // propagates to the caller.
            return await _FailAndCloseAsync("Relay 连接失败: " + ex.Message, ex.ToString(), sw).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends relay.bye and closes the socket if it is open, sets the state to Idle, and returns a
    /// failed result with the elapsed time.
    /// </summary>
    private async Task<RelayConnectResult> _FailAndCloseAsync(string msg, string diag, System.Diagnostics.Stopwatch sw)
    {
        await _CloseAsync("connect_failed").ConfigureAwait(false);
        _state = RelayClientState.Idle;
        return _Fail(msg, diag, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// 断开与 Relay 的连接，发送 relay.bye。
    /// </summary>
    public async Task DisconnectAsync()
    {
        // The ping loop is cancelled and awaited first, because ClientWebSocket allows only one
        // send at a time and the bye sent next must not overlap a ping. Errors from the loop are
        // swallowed.
        _lifetimeCts?.Cancel();
        if (_pingLoop is not null)
        {
            try { await _pingLoop.ConfigureAwait(false); } catch { }
        }
        await _CloseAsync("client_disconnect").ConfigureAwait(false);
        // _CloseAsync leaves the state at Disconnecting; this step moves it on to Idle.
        await _stateLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { _state = RelayClientState.Idle; }
        finally { _stateLock.Release(); }
    }

    /// <summary>
    /// 仅探测（不完整握手）——检查对端 /health 是否可达。
    /// </summary>
    public static async Task<bool> ProbeAsync(
        string relayBaseUrl,
        int     timeoutMs = 5000,
        CancellationToken ct = default)
    {
        // GET /health → 200（官方 Relay 声明）
        if (string.IsNullOrWhiteSpace(relayBaseUrl))
            return false;

        // Maps the scheme, wss to https and ws to http, ignoring case. It then makes sure there is
        // a trailing slash, so a base with path /r is probed at /r/health.
        string httpBase = relayBaseUrl
            .Replace("wss://", "https://", StringComparison.OrdinalIgnoreCase)
            .Replace("ws://",  "http://",  StringComparison.OrdinalIgnoreCase);
        if (!httpBase.EndsWith("/")) httpBase += "/";
        httpBase += "health";

        using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        try
        {
            using var resp = await client.GetAsync(httpBase, ct).ConfigureAwait(false);
            // Any 2xx status counts as reachable. Timeouts, cancellation and network errors all
            // fall through to false.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── IAsyncDisposable ─────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Cancels and releases the lifetime source, then waits for the ping loop, so the socket is
        // not disposed while a ping may be sending.
        _lifetimeCts?.Cancel();
        _lifetimeCts?.Dispose();
        _lifetimeCts = null;
        if (_pingLoop is not null)
        {
            try { await _pingLoop.ConfigureAwait(false); } catch { }
            _pingLoop = null;
        }
        if (_ws is not null)
        {
            try
            {
                // Only an open socket gets a close handshake; close errors are ignored so disposal
                // always continues.
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure,
                        "dispose", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            _ws.Dispose();
            _ws = null;
        }
        _stateLock.Dispose();
    }

    // ── 内部 ──────────────────────────────────────────────────────────────

    private async Task _PingLoopAsync(int intervalMs, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes before the first ping, so the first ping goes out one full
                // interval after relay.ready.
                await Task.Delay(intervalMs, ct).ConfigureAwait(false);
                // Ends the loop once the socket is no longer open, for example after the relay
                // closes it.
                if (_ws?.State != WebSocketState.Open) break;
                var ping = JsonSerializer.Serialize(new { type = "relay.ping" });
                try
                {
                    await _SendTextAsync(ping, ct).ConfigureAwait(false);
                    SpryLogger.Instance.Debug(LogTag, "Relay ping sent");
                }
                catch (Exception ex)
                {
                    // A single failed send ends the loop; it does not retry and does not change
                    // State.
                    SpryLogger.Instance.Warn(LogTag, $"Relay ping failed: {ex.Message}");
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(LogTag, $"Ping loop exception: {ex.Message}");
        }
    }

    private async Task _SendTextAsync(string text, CancellationToken ct)
    {
        // Each call sends the whole string as one text message, marked as the end of the message.
        var bytes = Encoding.UTF8.GetBytes(text);
        await _ws!.SendAsync(new ArraySegment<byte>(bytes),
            WebSocketMessageType.Text, endOfMessage: true, ct)
            .ConfigureAwait(false);
    }

    private async Task<string?> _ReceiveTextAsync(CancellationToken ct)
    {
        // A message can arrive in several 16 KiB frames. The decoder carries a multi-byte UTF-8
        // character split across frames.
        var buf    = new ArraySegment<byte>(new byte[16 * 1024]);
        var sb     = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the most characters a 16 KiB buffer can decode to, so one receive always fits.
        var chars  = new char[Encoding.UTF8.GetMaxCharCount(buf.Count)];
        WebSocketReceiveResult result;
        do
        {
            try
            {
                result = await _ws!.ReceiveAsync(buf, ct).ConfigureAwait(false);
            }
            catch (WebSocketException) { return null; }
            // A Close frame yields null, the same as a receive error, so callers treat both as a
            // closed connection.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // Passing EndOfMessage as flush makes the decoder emit any bytes it held back only on
            // the final frame.
            int charCount = decoder.GetChars(buf.Array!, 0, result.Count, chars, 0, result.EndOfMessage);
            sb.Append(chars, 0, charCount);
        } while (!result.EndOfMessage);
        return sb.ToString();
    }

    /// <summary>
    /// No-op when no socket was ever created. Otherwise it tries a bye and a normal close, then
    /// always marks the state Disconnecting.
    /// </summary>
    private async Task _CloseAsync(string reason)
    {
        if (_ws is null) return;
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                var bye = JsonSerializer.Serialize(new { type = "relay.bye", reason });
                var bytes = Encoding.UTF8.GetBytes(bye);
                // A single 3-second budget covers both the bye send and the close handshake. If it
                // runs out, the exception is swallowed like any other close error.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _ws.SendAsync(new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text, true, cts.Token).ConfigureAwait(false);
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure,
                    reason, cts.Token).ConfigureAwait(false);
            }
        }
        catch { }
        await _stateLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { _state = RelayClientState.Disconnecting; }
        finally { _stateLock.Release(); }
    }

    private static RelayConnectResult _Fail(string msg, string diag, long elapsedMs = 0)
        => new() { Success = false, ErrorMessage = msg, RawDiag = diag, ElapsedMs = elapsedMs };

    /// <summary>
    /// Keeps only the host for log and progress text. If the string is not a valid URI, it is cut
    /// to 40 characters plus "…", so a 50-character string shows its first 40 characters.
    /// </summary>
    private static string _SafeHost(string url)
    {
        try { return new Uri(url).Host; }
        catch { return url.Length > 40 ? url[..40] + "…" : url; }
    }
}
