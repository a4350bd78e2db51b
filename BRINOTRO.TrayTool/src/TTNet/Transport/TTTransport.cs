/*
 * Carries newline-terminated JSON messages over one WebSocket, either by dialling a URI in a
 * reconnecting loop or by wrapping a socket that was already accepted. StartAsync runs the
 * connector loop or, for an accepted socket, the IO loops directly. Each connection has a send
 * loop that drains a bounded queue and a receive loop that reassembles frames, and when either
 * loop ends the other is cancelled. Received text is split into lines and parsed as JSON. Once
 * SessionKey is set, each line is checked against its HMAC before it is raised through
 * MessageReceived, and StateChanged fires only when the state actually differs.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Transport;

/// <summary>
/// Represents one peer-to-peer WebSocket connection <em>or</em> inbound connection.
/// <list type="bullet">
///   <item>Connector role (<see cref="IsConnector"/> = true): establishes the WebSocket, auto-reconnects.</item>
///   <item>Server role (<see cref="IsConnector"/> = false): wraps an already accepted socket.</item>
/// </list>
/// </summary>
public sealed class TTTransport : IAsyncDisposable
{
    // ── State ──────────────────────────────────────────────────────────────
    private readonly string          _tag;
    private readonly string          _remoteUri;
    private readonly bool            _isConnector;
    private int                      _reconnectBaseMs;
    private int                      _reconnectMaxMs;
    /// <summary>
    /// Only a positive value stops the connector loop, so both the default -1 and zero leave
    /// retries unlimited.
    /// </summary>
    private int                      _maxRetries = -1;  // -1 = unlimited
    private Action?                  _onGiveUp;
    private volatile TTTransportState _state;
    /// <summary>
    /// This is set by DisposeAsync or when retries are exhausted, and the connector loop checks it
    /// before each attempt and before each backoff wait.
    /// </summary>
    private volatile bool            _stopping;

    // Watchdog: updated on every inbound frame.
    private long                     _lastFrameTickMs;   // Environment.TickCount64

    // Connector mode
    private ClientWebSocket?         _ws;
    /// <summary>
    /// Serialises SendAsync calls between the send loop and SendDirectAsync, because a WebSocket
    /// allows only one outstanding send at a time.
    /// </summary>
    private readonly SemaphoreSlim   _sendSem = new(1, 1);

    // Server mode
    private WebSocket?               _accepted;

    // Common IO
    private readonly Channel<ArraySegment<byte>> _sendQueue =
        Channel.CreateBounded<ArraySegment<byte>>(new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

    private CancellationTokenSource? _mainCts;
    /// <summary>
    /// _mainCts covers the whole transport lifetime, while _connCts is linked to it and replaced
    /// for each connection, so cancelling _connCts ends only the current IO loops.
    /// </summary>
    private CancellationTokenSource? _connCts;
    /// <summary>
    /// These tasks are overwritten for each connection, so DisposeAsync waits only on the loops of
    /// the latest one.
    /// </summary>
    private Task?                    _sendLoopTask;
    private Task?                    _recvLoopTask;

    // ── Public API ─────────────────────────────────────────────────────────

    /// <summary>Fires on every successfully deserialized message from the remote peer.</summary>
    public event EventHandler<TTMessageReceivedArgs>? MessageReceived;

    /// <summary>Fires when the transport state changes.</summary>
    public event EventHandler<TTTransportState>? StateChanged;

    /// <summary>Current transport state.</summary>
    public TTTransportState State => _state;

    /// <summary>Whether the underlying socket is open and ready.</summary>
    public bool IsConnected => _state == TTTransportState.Connected && !_stopping;

    /// <summary>ECDH session key for HMAC validation (set after key exchange).</summary>
    public byte[]? SessionKey { get; set; }

    /// <summary>
    /// Override the reconnect retry ceiling (-1 = unlimited).
    /// </summary>
    public void SetMaxRetries(int maxRetries, Action? onGiveUp = null)
    {
        // The connector loop reads these on each failure, so a change takes effect at the next
        // failed attempt.
        _maxRetries = maxRetries;
        _onGiveUp   = onGiveUp;
    }

    /// <summary>The remote WebSocket URI this transport connects to.</summary>
    public string RemoteUri => _remoteUri;

    /// <summary>Known remote TTID (set from the first inbound message that carries a source TTID).</summary>
    public string PeerTtid { get; private set; } = string.Empty;

    /// <summary>Remote IP extracted from the connection URI (host part).</summary>
    public string RemoteIp { get; set; } = string.Empty;

    // ── Connector constructor ─────────────────────────────────────────────

    /// <summary>Create a connector transport that will dial <paramref name="remoteUri"/>.</summary>
    public TTTransport(string localTtid, string remoteUri, int reconnectBaseMs = 500, int reconnectMaxMs = 30000)
    {
        _isConnector    = true;
        _remoteUri      = remoteUri;
        _reconnectBaseMs = reconnectBaseMs;
        _reconnectMaxMs  = reconnectMaxMs;
        // The tag keeps at most the first 8 characters of the id: a 5-character id is used whole,
        // and a 32-character one is cut to 8.
        _tag            = $"[TTTransport][{localTtid[..Math.Min(8, localTtid.Length)]}]";
        // Extract host from URI for telemetry
        if (Uri.TryCreate(remoteUri, UriKind.Absolute, out var u))
            RemoteIp = u.Host;
    }

    // ── Server constructor ────────────────────────────────────────────────

    /// <summary>Wrap an already accepted socket.</summary>
    public TTTransport(string localTtid, WebSocket acceptedSocket)
    {
        _isConnector = false;
        _remoteUri   = string.Empty;
        _accepted    = acceptedSocket;
        _tag         = $"[TTTransport][{localTtid[..Math.Min(8, localTtid.Length)]}][S]";
    }

    // ── Lifecycle ──────────────────────────────────────────────────────────

    /// <summary>Start the transport (returns immediately; connection is async).</summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        _stopping  = false;
        // Linking to the caller's token lets either that token or DisposeAsync stop everything
        // started below.
        _mainCts   = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The returned task completes only when the connector loop exits, so a caller awaiting it
        // waits for the whole reconnect lifetime.
        if (_isConnector)
            return Task.Run(() => ConnectorLoopAsync(_mainCts.Token), _mainCts.Token);
        // An accepted socket is already open, so a server transport is connected from the start,
        // and stopped once its socket closes.
        SetState(TTTransportState.Connected);
        // StartIoLoopsAsync cancels this token when either loop ends, which stops the other loop
        // on the accepted socket.
        _connCts = CancellationTokenSource.CreateLinkedTokenSource(_mainCts.Token);
        return Task.Run(async () =>
        {
            await StartIoLoopsAsync(_connCts.Token).ConfigureAwait(false);
            // This runs once both loops have finished, for example after the remote side closes or
            // a loop faults.
            SetState(TTTransportState.Stopped);
        }, _mainCts.Token);
    }

    /// <summary>
    /// Enqueue a JSON string for async delivery to the peer.
    /// Returns immediately; the message is dropped when not connected, and the oldest
    /// queued message is dropped when the queue is full.
    /// </summary>
    public void Enqueue(string jsonMessage)
    {
        if (!IsConnected) return;
        // The trailing newline lets ProcessIncomingFrame split several messages that arrive in one
        // frame.
        var bytes = Encoding.UTF8.GetBytes(jsonMessage + "\n");
        // With 128 slots and DropOldest, a 129th pending message evicts the first one; after
        // DisposeAsync completes the writer, TryWrite just returns false.
        _sendQueue.Writer.TryWrite(new ArraySegment<byte>(bytes));
    }

    /// <summary>Send a JSON string immediately, blocking until written (used in handshake phase).</summary>
    public async Task SendDirectAsync(string jsonMessage, CancellationToken ct = default)
    {
        // Unlike Enqueue, this checks only the socket state, skips the queue and adds no newline,
        // and it returns silently when no socket is open.
        var ws = _isConnector ? _ws : _accepted;
        if (ws == null || ws.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(jsonMessage);
        await _sendSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally { _sendSem.Release(); }
    }

    /// <summary>Gracefully stop and release all resources.</summary>
    public async ValueTask DisposeAsync()
    {
        // The order matters: _stopping blocks another reconnect, completing the writer ends
        // ReadAllAsync, and cancelling _mainCts also cancels the linked _connCts.
        _stopping = true;
        _sendQueue.Writer.TryComplete();
        _mainCts?.Cancel();

        var tasks = new[] { _sendLoopTask, _recvLoopTask };
        foreach (var t in tasks)
        {
            if (t != null)
            {
                try { await t.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { SpryLogger.Instance.Debug(_tag, $"Loop exit: {ex.Message}"); }
            }
        }

        try { _ws?.Dispose(); } catch { }
        _mainCts?.Dispose();
        SetState(TTTransportState.Stopped);
    }

    // ── Connector loop ────────────────────────────────────────────────────

    private async Task ConnectorLoopAsync(CancellationToken ct)
    {
        // Backoff state lives only in this loop and is reset after every successful connect.
        int delayMs   = _reconnectBaseMs;
        int failCount = 0;
        var jitter    = new System.Random();

        while (!ct.IsCancellationRequested && !_stopping)
        {
            // A fresh linked source is needed for each attempt, because StartIoLoopsAsync cancels
            // the previous one when its loops end.
            _connCts?.Dispose();
            _connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            try
            {
                SetState(TTTransportState.Connecting);
                SpryLogger.Instance.Info(_tag, $"Connecting to {_remoteUri}…");

                // A new ClientWebSocket is created for each attempt, because a closed or failed
                // instance cannot connect again.
                _ws?.Dispose();
                _ws = new ClientWebSocket();
                _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await _ws.ConnectAsync(new Uri(_remoteUri), _connCts.Token).ConfigureAwait(false);

                SetState(TTTransportState.Connected);
                delayMs   = _reconnectBaseMs;
                failCount = 0;
                SpryLogger.Instance.Info(_tag, $"Connected to {_remoteUri}");
                TTNetLogger.Info(TTNetTag.Transport,
                    $"[Transport] Connected uri={_remoteUri}");

                // This blocks until one IO loop ends. A normal close then falls through to the
                // backoff below without counting as a failure.
                await StartIoLoopsAsync(_connCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's token or DisposeAsync exits here; a cancellation that comes
                // only from _connCts reaches the general catch and counts as a failure.
                break;
            }
            catch (Exception ex)
            {
                failCount++;
                SpryLogger.Warning(_tag, $"Connection failed: {ex.Message}. Retry in {delayMs}ms…");
                TTNetLogger.Warning(TTNetTag.Transport,
                    $"[Transport] ConnectFail uri={_remoteUri} err={ex.GetType().Name}: {ex.Message} retry={delayMs}ms");
                SetState(TTTransportState.Reconnecting);

                // Honour optional retry ceiling
                if (_maxRetries > 0 && failCount >= _maxRetries)
                {
                    // Example: with maxRetries 3, the third consecutive failure gives up without a
                    // further wait.
                    TTNetLogger.Info(TTNetTag.Transport,
                        $"[Transport] GiveUp uri={_remoteUri} after {failCount} failures (maxRetries={_maxRetries})");
                    _stopping = true;
                    // An exception from the give-up callback is swallowed so the loop can still
                    // reach the Stopped state.
                    try { _onGiveUp?.Invoke(); } catch { }
                    break;
                }
            }

            if (_stopping || ct.IsCancellationRequested) break;

            // Exponential backoff with up to +25% jitter
            int waitMs = delayMs + jitter.Next(0, delayMs / 4 + 1);
            // Example: delayMs 500 adds jitter of 0 to 125, so the wait falls between 500 and 625
            // ms.
            try { await Task.Delay(waitMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // With the defaults, the delay goes 500, 1000, 2000 and so on until it is capped at
            // 30000.
            delayMs = Math.Min(delayMs * 2, _reconnectMaxMs);
        }

        SetState(TTTransportState.Stopped);
        SpryLogger.Instance.Info(_tag, "Connector loop exited.");
    }

    // ── IO loops ──────────────────────────────────────────────────────────

    private async Task StartIoLoopsAsync(CancellationToken ct)
    {
        // Both loops share the connection token, so cancelling it once stops both.
        _sendLoopTask = Task.Run(() => SendLoopAsync(ct), ct);
        _recvLoopTask = Task.Run(() => ReceiveLoopAsync(ct), ct);

        // Await whichever task finishes first, then cancel the other
        await Task.WhenAny(_sendLoopTask, _recvLoopTask).ConfigureAwait(false);
        // In connector mode this is the _connCts the connector loop created for this attempt; in
        // server mode it is the one created in StartAsync.
        _connCts?.Cancel();
        // ContinueWith absorbs faults and cancellations so that WhenAll never throws, and this
        // method returns only after both loops have stopped using the socket.
        await Task.WhenAll(_sendLoopTask.ContinueWith(_ => { }),
            _recvLoopTask.ContinueWith(_ => { })).ConfigureAwait(false);
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        // The socket is captured once, so this loop never switches to a ClientWebSocket created by
        // a later reconnect.
        var ws = _isConnector ? (WebSocket?)_ws : _accepted;
        if (ws == null) return;
        try
        {
            await foreach (var segment in _sendQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // A segment already taken from the queue is lost when the socket is no longer
                // open.
                if (ws.State != WebSocketState.Open) break;
                await _sendSem.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await ws.SendAsync(segment, WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                }
                finally { _sendSem.Release(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Warning(_tag, $"Send loop error: {ex.Message}");
            // PeerTtid is still empty here if no message carrying srcTtid has arrived yet.
            TTNetEventBus.Instance.Publish(
                new TransportErrorEvent(PeerTtid, "SEND_ERROR", ex.Message, _isConnector));
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var ws = _isConnector ? (WebSocket?)_ws : _accepted;
        if (ws == null) return;
        // Messages larger than 64 KiB arrive across several ReceiveAsync calls and are appended to
        // the same StringBuilder.
        var buffer = new byte[65536];
        // One stateful decoder keeps UTF-8 sequences that are split across chunk boundaries, so
        // multi-byte characters are not corrupted.
        var decoder = Encoding.UTF8.GetDecoder();
        // The char buffer is sized for the largest decode of a full byte buffer, so GetChars never
        // overflows it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var sb = new StringBuilder();
                WebSocketReceiveResult result;

                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        SpryLogger.Instance.Info(_tag, "Remote closed WebSocket.");
                        // Returning ends the receive loop, and StartIoLoopsAsync then cancels the
                        // send loop.
                        return;
                    }
                    // Flushing on EndOfMessage empties the decoder so no bytes carry into the next
                    // message.
                    int charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    sb.Append(chars, 0, charCount);
                }
                while (!result.EndOfMessage);

                var json = sb.ToString();
                // Update watchdog timestamp on every inbound frame (any type — heartbeat or signalling).
                Interlocked.Exchange(ref _lastFrameTickMs, Environment.TickCount64);
                // Frames are processed one after another on this loop, so slow handlers delay the
                // next read.
                ProcessIncomingFrame(json);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Warning(_tag, $"Receive loop error: {ex.Message}");
            TTNetEventBus.Instance.Publish(
                new TransportErrorEvent(PeerTtid, "RECV_ERROR", ex.Message, _isConnector));
        }
    }

    private void ProcessIncomingFrame(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;

        // Each line is parsed and validated on its own, so one malformed line does not discard the
        // others in the same frame.
        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                using var doc  = JsonDocument.Parse(line);
                var root       = doc.RootElement;
                // Missing fields default to type 0 and empty strings, which then feed into the
                // HMAC check.
                var msgType    = root.TryGetProperty("type",    out var tp) ? tp.GetInt32()  : 0;
                var srcTtid    = root.TryGetProperty("srcTtid", out var sp) ? sp.GetString() ?? "" : "";
                var msgId      = root.TryGetProperty("msgId",   out var mp) ? mp.GetString() ?? "" : "";

                // HMAC validation (only when key is established):
                // messages with a missing or invalid HMAC are discarded
                if (SessionKey != null)
                {
                    // Once a session key exists, every message must carry an hmac field, whatever
                    // its type.
                    if (!root.TryGetProperty("hmac", out var hm))
                    {
                        SpryLogger.Warning(_tag,
                            $"Missing HMAC on msgType={msgType} " +
                            $"src={srcTtid[..Math.Min(8, srcTtid.Length)]}… (SessionKey present) — discarding.");
                        continue;
                    }
                    // The HMAC covers msgId, srcTtid and the raw text of body; a message without a
                    // body is verified against an empty string.
                    var bodyEl = root.TryGetProperty("body", out var bp) ? bp.GetRawText() : "";
                    var hmacVal = hm.GetString() ?? "";
                    if (!Security.TTKeyExchange.VerifyMessageHmac(SessionKey, msgId, srcTtid, bodyEl, hmacVal))
                    {
                        SpryLogger.Warning(_tag,
                            $"HMAC mismatch msgType={msgType} src={srcTtid[..Math.Min(8,srcTtid.Length)]}… — discarding.");
                        continue;
                    }
                }

                // Only the first validated message with a source TTID sets PeerTtid, and later
                // differing values are ignored.
                if (!string.IsNullOrEmpty(srcTtid) && string.IsNullOrEmpty(PeerTtid))
                    PeerTtid = srcTtid;

                SpryLogger.Instance.Debug(_tag,
                    $"Recv msgType={msgType} src={srcTtid[..Math.Min(8,srcTtid.Length)]}…");

                // Handlers run synchronously on the receive thread; an exception they throw is not
                // a JsonException, so it ends the receive loop through that loop's general catch.
                MessageReceived?.Invoke(this, new TTMessageReceivedArgs
                {
                    MessageType = msgType,
                    RawJson     = line,
                    SrcTtid     = srcTtid,
                    MsgId       = msgId,
                    RemoteIp    = RemoteIp
                });
            }
            catch (JsonException ex)
            {
                // Only the first 80 characters of the bad line are logged.
                SpryLogger.Warning(_tag, $"JSON parse error: {ex.Message} — raw: {line[..Math.Min(80, line.Length)]}");
            }
        }
    }

    private void SetState(TTTransportState newState)
    {
        var old = _state;          // capture BEFORE overwrite — old MUST != newState for the event to fire
        if (old == newState) return;
        _state = newState;
        SpryLogger.Instance.Debug(_tag, $"State: {old} → {newState}");
        // The event is raised on whichever thread changed the state, such as the connector loop or
        // a Task.Run continuation.
        StateChanged?.Invoke(this, newState);
    }

    // ── Constants ─────────────────────────────────────────────────────────
    private static readonly JsonSerializerOptions _jsonOpts = new() { PropertyNameCaseInsensitive = true };
}
