/*
 * Tracks the connection status of one configured OC instance in one of three ways. A primary
 * connector mirrors the shared singleton WebSocket transport. A remote connector owns its own
 * OcInstanceTransport, plus an SSH tunnel when the config asks for an active tunneled connection.
 * A local non-primary connector is only probed with a TCP connect. Every status change goes
 * through SetStatus, which writes the last known status back into the config and publishes an
 * instance-status event on the EventBus. Remote channel notifications trigger a channel refresh,
 * and remote chat notifications are republished as chat events tagged with the instance id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

public sealed class OcInstanceConnector : IAsyncDisposable
{
    private const string Tag = "[OcInstanceConnector]";

    /// <summary>
    /// Set only by DisposeAsync; StartAsync checks it, while StopAsync and ReconnectAsync do not.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Created on the first tunneled start and reused across later starts; StopRemoteTransportAsync
    /// only stops it, and only DisposeAsync releases it.
    /// </summary>
    private SshTunnelService? _sshTunnel;

    public OcInstanceConfig Config { get; }
    public bool IsPrimary { get; }
    public OcConnectionStatus Status { get; private set; }
    /// <summary>
    /// Written by GetChannelsAsync, and only when the channel RPC succeeds and returns an accounts
    /// array.
    /// </summary>
    public int ChannelCount { get; internal set; }
    public int ActiveSessionCount { get; internal set; }
    public DateTime? LastSeenAt { get; internal set; }
    /// <summary>
    /// Starts at -1; TestConnectionAsync returns a latency but does not store it here.
    /// </summary>
    public int LatencyMs { get; internal set; } = -1;
    public TransportState LastTransportState { get; private set; }
    public string? LastSshError { get; private set; }
    public string? LastErrorMessage { get; private set; }
    public SshTunnelState SshTunnelPhase { get; private set; }
    /// <summary>
    /// Null for primary and local connectors and after a stop; it is replaced only while
    /// _transportLock is held.
    /// </summary>
    public OcInstanceTransport? Transport { get; private set; }

    /// <summary>
    /// Serializes remote start and stop so that swapping Transport and wiring its handlers never
    /// interleave between two calls.
    /// </summary>
    private readonly SemaphoreSlim _transportLock = new(1, 1);

    /// <summary>
    /// A primary connector subscribes to the singleton's state events and syncs at once, so Status
    /// reflects the current transport state instead of the enum default; it unsubscribes only in
    /// DisposeAsync.
    /// </summary>
    internal OcInstanceConnector(OcInstanceConfig config, bool isPrimary)
    {
        Config   = config ?? throw new ArgumentNullException(nameof(config));
        IsPrimary = isPrimary;
        if (isPrimary)
        {
            OCWebSocketTransport.Instance.StateChanged += OnPrimaryTransportStateChanged;
            SyncFromPrimaryTransport();
        }
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Once disposed, start does nothing, and a primary connector never starts the shared
        // transport, it only resyncs from it.
        if (_disposed) return;

        if (IsPrimary)
        {
            SyncFromPrimaryTransport();
            return;
        }

        if (Config.IsRemote)
        {
            await StartRemoteTransportAsync(ct).ConfigureAwait(false);
        }
        else
        {
            SetStatus(OcConnectionStatus.Connecting);
            // For a local instance, Connected here only means the TCP port accepted a connection;
            // no WebSocket handshake is made.
            var (ok, _, msg) = await TestConnectionAsync(ct).ConfigureAwait(false);
            SetStatus(ok ? OcConnectionStatus.Connected : OcConnectionStatus.Error);
            SpryLogger.Instance.Info(Tag, ok
                ? $"[{Config.Label}] 本地附加实例连接测试通过"
                : $"[{Config.Label}] 本地附加实例连接测试失败: {msg}");
        }
    }

    /// <summary>Disconnects this instance (same as <see cref="StopAsync"/>).</summary>
    public Task DisconnectAsync() => StopAsync();

    /// <summary>
    /// A primary connector is left alone, and a local one only changes its status, since neither
    /// owns a transport here.
    /// </summary>
    public async Task StopAsync()
    {
        if (IsPrimary) return;

        if (Config.IsRemote)
        {
            await StopRemoteTransportAsync().ConfigureAwait(false);
        }
        else
        {
            SetStatus(OcConnectionStatus.Disconnected);
        }
    }

    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        if (IsPrimary || !Config.IsRemote) return;
        // Stop and start each take the lock separately, so another start or stop can run between
        // them.
        await StopRemoteTransportAsync().ConfigureAwait(false);
        await StartRemoteTransportAsync(ct).ConfigureAwait(false);
    }

    private async Task StartRemoteTransportAsync(CancellationToken ct)
    {
        // Honors the caller's token while waiting; a cancelled wait throws before any state is
        // touched.
        await _transportLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A live connection is kept as is, so repeated start calls do not tear it down.
            if (Transport?.IsConnected == true)
            {
                SpryLogger.Instance.Debug(Tag, $"[{Config.Label}] StartRemote 跳过：Transport 已连接");
                return;
            }

            // Handlers are detached before disposal so that the old transport's final state events
            // cannot overwrite the status of the new one.
            if (Transport is not null)
            {
                Transport.StateChanged -= OnRemoteTransportStateChanged;
                Transport.NotificationReceived -= OnRemoteNotificationReceived;
                await Transport.DisposeAsync().ConfigureAwait(false);
                Transport = null;
            }

            // The tunnel is needed only for ActiveTunneled mode with an SshConfig; if it fails,
            // Transport stays null and the status is Error.
            if (Config.ConnectionMode == OcConnectionMode.ActiveTunneled && Config.SshConfig is not null)
            {
                var (ok, msg) = await EnsureSshTunnelAsync(Config.SshConfig, ct).ConfigureAwait(false);
                if (!ok)
                {
                    SetStatus(OcConnectionStatus.Error);
                    SpryLogger.Instance.Error(Tag, $"[{Config.Label}] SSH 隧道建立失败，中止 Transport 启动: {msg}");
                    return;
                }
            }

            // Values passed as the global settings: reconnect delay 1000 up to 16000 ms with
            // jitter 0.2, heartbeat 30 s with a timeout of 10, RPC timeout 30 s.
            Transport = new OcInstanceTransport(
                Config.InstanceId, Config,
                globalReconnectInitMs:  1000,
                globalReconnectMaxMs:   16000,
                globalHeartbeatSec:     30,
                globalHeartbeatTimeout: 10,
                globalRpcTimeoutSec:    30,
                globalJitter:           0.2);

            // Handlers are attached before StartAsync so that the first state transitions are
            // already seen.
            Transport.StateChanged += OnRemoteTransportStateChanged;
            Transport.NotificationReceived += OnRemoteNotificationReceived;

            SpryLogger.Instance.Info(Tag,
                $"[{Config.Label}] 启动远程 Transport → {Config.WsUrl}  " +
                $"TLS={Config.EffectiveUseTls}/{Config.TlsMode}  " +
                $"Proxy={Config.ProxyUrl ?? "(none)"}");

            // Only this initial Connecting is set directly; later statuses come from
            // OnRemoteTransportStateChanged.
            SetStatus(OcConnectionStatus.Connecting);
            await Transport.StartAsync(ct).ConfigureAwait(false);
        }
        finally { _transportLock.Release(); }
    }

    private async Task StopRemoteTransportAsync()
    {
        // Takes no token, so it waits for a start in progress to finish before tearing down.
        await _transportLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Transport is not null)
            {
                Transport.StateChanged -= OnRemoteTransportStateChanged;
                Transport.NotificationReceived -= OnRemoteNotificationReceived;
                await Transport.DisposeAsync().ConfigureAwait(false);
                Transport = null;
            }
            // The tunnel is stopped but kept, so the next start reuses the same service.
            if (_sshTunnel is not null) await _sshTunnel.StopAsync().ConfigureAwait(false);
            // Set even when nothing was running, so a stop always ends in Disconnected.
            SetStatus(OcConnectionStatus.Disconnected);
            SpryLogger.Instance.Info(Tag, $"[{Config.Label}] 远程 Transport 已停止。");
        }
        finally { _transportLock.Release(); }
    }

    private async Task<(bool ok, string? err)> EnsureSshTunnelAsync(OcSshConfig sshConfig, CancellationToken ct)
    {
        // Only the first call uses sshConfig; later calls restart the existing tunnel with the
        // config it was built from.
        if (_sshTunnel is null)
        {
            _sshTunnel = new SshTunnelService(sshConfig);
            _sshTunnel.StateChanged += OnSshTunnelStateChanged;
        }
        return await _sshTunnel.StartAsync(ct).ConfigureAwait(false);
    }

    private void OnSshTunnelStateChanged(object? sender, SshTunnelStateChangedArgs e)
    {
        // Failed records a message and forces Error; Starting, Active and Disconnected clear the
        // last SSH error; any other phase keeps it.
        SshTunnelPhase = e.NewState;
        SpryLogger.Instance.Info(Tag, $"[{Config.Label}] SSH 隧道状态: {e.OldState} → {e.NewState}" +
            (e.Message is null ? "" : $"  | {e.Message}"));
        if (e.NewState == SshTunnelState.Failed)
        {
            LastSshError = e.Message ?? "SSH 隧道失败（未知原因）";
            SpryLogger.Instance.Error(Tag, $"[{Config.Label}] SSH 隧道失败（Canvas 诊断）: {LastSshError}");
            SetStatus(OcConnectionStatus.Error);
            return;
        }

        if (e.NewState is SshTunnelState.Starting or SshTunnelState.Active or SshTunnelState.Disconnected)
            LastSshError = null;
    }

    /// <summary>
    /// 阶段 A：快速连接测试（TCP 探测，5 秒超时）
    /// </summary>
    public async Task<(bool ok, int latencyMs, string? error)> TestConnectionAsync(
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var uri  = new Uri(Config.WsUrl);
            // Uri.Port is -1 when the URL has no port and its scheme has no known default, and
            // then 18789 is used.
            var port = uri.Port > 0 ? uri.Port : 18789;

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The linked source cancels the connect on either the 5 s timer or the caller's token.
            using var linked     = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            using var client = new System.Net.Sockets.TcpClient();
            try
            {
                await client.ConnectAsync(uri.Host, port, linked.Token).ConfigureAwait(false);
                sw.Stop();
                return (true, (int)sw.ElapsedMilliseconds, null);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Reached only when the timer fired and the caller did not cancel, so latency is
                // reported as a fixed 5000; a caller cancel falls through to the outer handler.
                return (false, 5000, "连接超时（5s）");
            }
        }
        catch (OperationCanceledException)
        {
            return (false, (int)sw.ElapsedMilliseconds, "已取消");
        }
        catch (Exception ex)
        {
            // Bad URLs, lookup failures and refused connections all come back as a tuple with the
            // exception message rather than as an exception.
            return (false, (int)sw.ElapsedMilliseconds, ex.Message);
        }
    }

    /// <summary>
    /// 阶段 B：完整 WS + 握手测试
    /// </summary>
    public static Task<OcConnectionTestResult> TestFullAsync(
        OcInstanceConfig config, CancellationToken ct = default)
        => OcInstanceTransport.TestFullAsync(config, ct);

    /// <summary>
    /// A primary connector asks the shared transport, but only while Connected; a remote one asks
    /// its own transport while connected; a local non-primary connector always gets an empty list.
    /// </summary>
    public async Task<List<OcChannelInfo>> GetChannelsAsync(CancellationToken ct = default)
    {
        var result = new List<OcChannelInfo>();

        RpcResult res;
        if (IsPrimary)
        {
            if (Status != OcConnectionStatus.Connected) return result;
            res = await OCWebSocketTransport.Instance.CallAsync("channels.status", ct: ct)
                                            .ConfigureAwait(false);
        }
        else if (Config.IsRemote && Transport?.IsConnected == true)
        {
            res = await Transport.CallAsync("channels.status", ct: ct).ConfigureAwait(false);
        }
        else
        {
            return result;
        }

        // A failed RPC, or a result without an accounts array, yields an empty list and leaves
        // ChannelCount unchanged.
        if (!res.IsSuccess) return result;

        // Missing fields default to an empty string or false, so a null array entry still yields a
        // channel with empty values.
        var items = res.Result?["accounts"]?.AsArray();
        if (items is null) return result;

        foreach (var item in items)
        {
            result.Add(new OcChannelInfo(
                AccountId:   item?["accountId"]?.GetValue<string>()   ?? "",
                ChannelType: item?["channelType"]?.GetValue<string>() ?? "",
                DisplayName: item?["name"]?.GetValue<string>()        ?? "",
                IsOnline:    item?["connected"]?.GetValue<bool>()     ?? false
            ));
        }

        // An empty accounts array sets this to 0.
        ChannelCount = result.Count;
        return result;
    }

    private void OnPrimaryTransportStateChanged(object? sender, TransportStateChangedArgs e)
    {
        SyncFromPrimaryTransport();
    }

    /// <summary>
    /// Reconnecting is shown as Connecting, and any state not listed, including the authentication
    /// states, becomes Disconnected.
    /// </summary>
    private void SyncFromPrimaryTransport()
    {
        var transportStatus = OCWebSocketTransport.Instance.State;
        var instanceStatus = transportStatus switch
        {
            TransportState.Connected     => OcConnectionStatus.Connected,
            TransportState.Connecting    => OcConnectionStatus.Connecting,
            TransportState.Reconnecting  => OcConnectionStatus.Connecting,
            TransportState.Stopped       => OcConnectionStatus.Disconnected,
            TransportState.Disconnected  => OcConnectionStatus.Disconnected,
            _                            => OcConnectionStatus.Disconnected
        };
        SetStatus(instanceStatus);
    }

    private void OnRemoteTransportStateChanged(object? sender, TransportStateChangedArgs e)
    {
        // Unlike the primary mapping, Authenticating counts as Connecting and AuthFailed becomes
        // Error.
        LastTransportState = e.NewState;
        var instanceStatus = e.NewState switch
        {
            TransportState.Connected     => OcConnectionStatus.Connected,
            TransportState.Connecting    => OcConnectionStatus.Connecting,
            TransportState.Reconnecting  => OcConnectionStatus.Connecting,
            TransportState.Authenticating => OcConnectionStatus.Connecting,
            TransportState.Stopped       => OcConnectionStatus.Disconnected,
            TransportState.Disconnected  => OcConnectionStatus.Disconnected,
            TransportState.Stopping      => OcConnectionStatus.Disconnected,
            TransportState.AuthFailed    => OcConnectionStatus.Error,
            _                            => OcConnectionStatus.Disconnected
        };
        SetStatus(instanceStatus);

        // An auth failure stores the reason, a return to Connected clears it, and every other
        // state keeps the previous message.
        if (e.NewState == TransportState.AuthFailed)
        {
            LastErrorMessage = e.Reason ?? "Token 认证失败（连续多次拒绝）";
            SpryLogger.Instance.Error(Tag,
                $"[{Config.Label ?? Config.InstanceId}] 认证熔断: {LastErrorMessage}");
        }
        else if (instanceStatus == OcConnectionStatus.Connected)
        {
            LastErrorMessage = null;
        }
    }

    private void OnRemoteNotificationReceived(object? sender, InstanceTransportMessageArgs e)
    {
        if (e.Method == "channels.status.changed" || e.Method == "channel.status")
        {
            // The refresh runs on the thread pool so the handler returns at once; errors are
            // swallowed, and the only effects are ChannelCount and a log line.
            _ = Task.Run(async () =>
            {
                try
                {
                    var channels = await GetChannelsAsync().ConfigureAwait(false);
                    SpryLogger.Instance.Debug(Tag,
                        $"[{Config.Label}] 频道状态更新: {channels.Count} 个频道");
                }
                catch { }
            });
        }
        else if (e.Method == "chat" || e.Method == "chat.message_received")
        {
            try
            {
                var payload = e.Params;
                // A missing session key becomes an empty string; the other fields stay null when
                // absent.
                var sessionKey = payload?["sessionKey"]?.GetValue<string>() ?? "";
                var state = payload?["state"]?.GetValue<string>();
                var chunk = payload?["chunk"]?.GetValue<string>();
                var runId = payload?["runId"]?.GetValue<string>();
                var error = payload?["error"]?.GetValue<string>();
                // The message is deserialized only when it is a JSON object; any other shape
                // leaves it null.
                var message = payload?["message"] is JsonObject m ? m.Deserialize<OcRawMessage>(JsonRpcSerializer.Options) : null;
                // For example, state "final" gives true, while a null or any other state gives
                // false.
                var isComplete = state == "final" || state == "aborted" || state == "error";
                // Tags the event with this instance's id; a failure while reading the payload or
                // publishing is only logged as a warning.
                EventBus.Instance.Publish(new OcChatMessageEvent(
                    sessionKey, runId, chunk, message, isComplete, state, error, null, SourceInstanceId: Config.InstanceId));
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"[{Config.Label}] 转发远程聊天事件失败: {ex.Message}");
            }
        }
    }

    private void SetStatus(OcConnectionStatus status)
    {
        // An unchanged status publishes nothing, which is why ForcePublishStatus exists.
        if (Status == status) return;
        Status = status;

        if (status == OcConnectionStatus.Connected)
        {
            // Connected stamps both the connector and the config; Connecting leaves the config's
            // last known status as it was.
            LastSeenAt = DateTime.UtcNow;
            Config.LastKnownStatus = OcConnectionStatus.Connected;
            Config.LastSeenAt      = LastSeenAt;
        }
        else if (status == OcConnectionStatus.Disconnected || status == OcConnectionStatus.Error)
        {
            Config.LastKnownStatus = status;
        }

        // 发布状态变化事件，供 UI 与会话面板实例下拉监听
        try
        {
            // The error text is the same generic message for every Error, and a failure to publish
            // is swallowed.
            EventBus.Instance.Publish(new OcInstanceStatusChangedEvent(
                Config.InstanceId,
                Config.Label,
                status,
                ErrorMessage: status == OcConnectionStatus.Error ? "连接异常" : null));
        }
        catch { /* 事件发布失败不影响主流程 */ }
    }

    /// <summary>
    /// 强制发布当前状态到 EventBus，确保订阅者（如 UI 下拉框）能收到，
    /// 即使 Status 未改变。
    /// </summary>
    internal void ForcePublishStatus()
    {
        try
        {
            EventBus.Instance.Publish(new OcInstanceStatusChangedEvent(
                Config.InstanceId,
                Config.Label,
                Status,
                ErrorMessage: Status == OcConnectionStatus.Error ? "连接异常" : null));
        }
        catch { }
    }

    /// <summary>
    /// Repeated calls return at once, and the primary handler is detached before the teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (IsPrimary)
        {
            try { OCWebSocketTransport.Instance.StateChanged -= OnPrimaryTransportStateChanged; } catch { }
        }
        // For a primary connector this does nothing; for a remote one it releases the lock before
        // the lock is disposed below.
        await StopAsync().ConfigureAwait(false);
        if (_sshTunnel is not null)
        {
            _sshTunnel.StateChanged -= OnSshTunnelStateChanged;
            await _sshTunnel.DisposeAsync().ConfigureAwait(false);
            _sshTunnel = null;
        }
        _transportLock.Dispose();
    }
}

public sealed record OcChannelInfo(string AccountId, string ChannelType, string DisplayName, bool IsOnline);
