using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Discovery;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Plus.Arbiter;
using BRINOTRO.TrayTool.TTNet.Plus.Firewall;
using BRINOTRO.TrayTool.TTNet.Plus.Relay;
using BRINOTRO.TrayTool.TTNet.Plus.Signal;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Co;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
using BRINOTRO.TrayTool.TTNet.Social;
using BRINOTRO.TrayTool.TTNet.Sync;
using BRINOTRO.TrayTool.TTNet.Transport;

namespace BRINOTRO.TrayTool.TTNet.Facade;

/// <summary>State of the TTNet subsystem as the tray, CLI and windows show it.</summary>
public enum TTNetStatus { Disabled, Starting, Ready, Connected, Authenticated, Coordinating, Degraded, Stopping, Error }

/// <summary>
/// Starts and joins the TTNet parts: the peer listener (<c>ws://&lt;ip&gt;:&lt;port&gt;/ttnet</c>), one
/// <see cref="TTTransport"/> per peer, the <see cref="TTMessageRouter"/> and the send/identity hooks of
/// the services.
/// </summary>
public sealed class TTNetFacade : IAsyncDisposable
{
    /// <summary>
    /// Lazy singleton: the constructor is private and runs on first access to Instance.
    /// </summary>
    private static readonly Lazy<TTNetFacade> _inst = new(() => new TTNetFacade());
    public static TTNetFacade Instance => _inst.Value;

    /// <summary>Port used when <c>advanced.listenPort</c> is 0 (the port a Hello announces by default).</summary>
    public const int DefaultListenPort = 57891;

    private readonly ConcurrentDictionary<string, TTTransport> _transports = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private TTHeartbeatManager? _heartbeat;
    private TTMdnsService? _mdns;
    private TTLocalPipeDiscovery? _pipe;
    private readonly List<IDisposable> _subs = new();
    /// <summary>The services started with the facade and disposed when it stops.</summary>
    private readonly List<IAsyncDisposable> _services = new();
    private TTNetConfig _cfg = new();
    /// <summary>
    /// Volatile because Status is read from other threads without a lock.
    /// </summary>
    private volatile TTNetStatus _status = TTNetStatus.Disabled;

    private TTNetFacade() { }

    public TTNetStatus Status => _status;
    public string LocalTtid { get; private set; } = string.Empty;
    public string LocalName { get; private set; } = string.Empty;
    public int ListenPort { get; private set; }
    public long LocalCapabilityFlags => (long)(TTNodeCapabilityFlags.SupportsScreenMigration | TTNodeCapabilityFlags.SupportsParamSync
        | TTNodeCapabilityFlags.SupportsFMates);

    // ── Cohort / coordinator ──
    public bool IsCohortActive => TTNetProCoCohortManager.Instance.IsInCohort;
    /// <summary>
    /// An empty leader TTID is reported as null.
    /// </summary>
    public string? SessionLeaderTtid => NullIfEmpty(TTNetProCoCohortManager.Instance.SessionLeaderTtid);
    public bool IsLocalSessionLeader => TTNetProCoCohortManager.Instance.IsLocalLeader;
    public int GetCohortMemberCount() => TTNetProCoCohortManager.Instance.ActiveMemberCount;
    public string? CoordinatorTtid => TTCoordinatorService.Instance.CoordinatorTtid;
    public bool IsLocalCoordinator => TTCoordinatorService.Instance.IsLocalCoordinator;
    public bool IsCoordinatorHeartbeatAlive => TTCoordinatorHeartbeat.Instance.IsHeartbeatAlive;
    public long CoordinatorTerm => TTCoordinatorHeartbeat.Instance.CurrentTerm;
    public long PositionBroadcastCount => TTPositionTracker.Instance.BroadcastCount;
    public long PositionSuppressedCount => TTPositionTracker.Instance.SuppressedCount;
    /// <summary>No UDP beacon runs in this build, so no clock-drift hint is ever recorded.</summary>
    public IReadOnlyList<string> UdpBeaconLargeDriftNodeIds { get; } = Array.Empty<string>();
    public int UdpBeaconLargeDriftHintCount => UdpBeaconLargeDriftNodeIds.Count;

    // ── Unity / IPC hooks (set by TTNetIpcBridge) ──
    public Func<Task<StateSnapshotBody?>>? UnitySnapshotCollector
    {
        get => CharacterMigrationService.Instance.UnitySnapshotCollector;
        set => CharacterMigrationService.Instance.UnitySnapshotCollector = value;
    }
    public Func<string, string, Task>? SocialIpcCallback
    {
        get => SocialInteractionService.Instance.UnityIpcCallback;
        set => SocialInteractionService.Instance.UnityIpcCallback = value;
    }
    public Func<string, (float x, float y)?>? PeerPositionProvider
    {
        get => SocialInteractionService.Instance.PeerPositionProvider;
        set => SocialInteractionService.Instance.PeerPositionProvider = value;
    }

    // ── Lifecycle ──

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Starts only from Disabled or Error. A call while Starting, Ready or later returns at
        // once, so a retry after a failed start is allowed.
        if (_status is not (TTNetStatus.Disabled or TTNetStatus.Error)) return;
        _status = TTNetStatus.Starting;
        try
        {
            _cfg = await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false);
            // A disabled config leaves nothing started and the status at Disabled.
            if (!_cfg.Enabled) { _status = TTNetStatus.Disabled; return; }
            TTNetLogger.Instance.Initialize();
            LocalTtid = _cfg.LocalTtid;
            LocalName = string.IsNullOrWhiteSpace(_cfg.DisplayName) ? Environment.MachineName : _cfg.DisplayName;
            // A port of 0 or less falls back to DefaultListenPort (57891).
            ListenPort = _cfg.Advanced.ListenPort > 0 ? _cfg.Advanced.ListenPort : DefaultListenPort;
            // Linked, so both the caller's token and StopAsync's Cancel end every loop started
            // below.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            _listener = new HttpListener();
            // "+" binds every host name on the port. Without the right URL reservation or rights
            // on Windows, Start throws and the status becomes Error.
            _listener.Prefixes.Add($"http://+:{ListenPort}/ttnet/");
            _listener.Start();
            // Not awaited. The loop runs until the listener closes or the token is cancelled.
            _ = AcceptLoopAsync(_listener, _cts.Token);

            // Must follow the creation of _cts, because JoinServices reads _cts!.Token.
            JoinServices();
            // Created after JoinServices. Frames that arrive earlier skip RecordFrameReceived
            // through the null-conditional call in Attach.
            _heartbeat = new TTHeartbeatManager(LocalTtid, TTPeerRegistry.Instance, FindTransport);
            await _heartbeat.StartAsync(_cfg.Sync, _cts.Token).ConfigureAwait(false);
            await TTManualPeerConnector.Instance.StartAsync(_cfg.Discovery, _cts.Token).ConfigureAwait(false);
            // Discovered peers (mDNS, pairing wizard, cohort) are dialled unless a session exists; an instance
            // on this machine found over the local pipe is dialled by the one that registered with it.
            _subs.Add(TTNetEventBus.Instance.Subscribe<NodeDiscoveredEvent>(e => Dial(e.Ttid, e.IpAddress, e.Port)));
            _subs.Add(TTNetEventBus.Instance.Subscribe<LocalInstanceDiscoveredEvent>(e =>
            {
                if (!e.IAmPrimary) Dial(e.LocalTtid, "127.0.0.1", e.ListenPort);
            }));
            if (_cfg.Discovery.MdnsEnabled)
            {
                _mdns = new TTMdnsService(LocalTtid, ListenPort, LocalName, LocalCapabilityFlags);
                await _mdns.StartAsync(_cts.Token).ConfigureAwait(false);
            }

            // Fire-and-forget: the start does not wait for the firewall check.
            _ = TTNetPlusFirewallGuard.Instance.CheckAsync(_cts.Token);
            if (_cfg.Pro.Enabled)
            {
                _ = TTNetProUpnpMapper.Instance.RunAsync(ListenPort, _cfg.Discovery.BeaconPort, _cfg.Pro.Connection, _cts.Token);
                TTNetProCandidatePool.Instance.Initialize(_cfg.Pro.Connection, _cfg.Pro.ConnExt);
                _ = TTNetProDiscoveryEngine.Instance.StartAsync(LocalTtid, ListenPort, _cfg.Pro.Discovery, _cts.Token);
            }
            // Services start last, after the router handlers and discovery are in place.
            await StartServicesAsync(_cts.Token).ConfigureAwait(false);

            _status = TTNetStatus.Ready;
            TTNetLogger.Info(TTNetTag.Facade, $"[Facade] Started ttid={LocalTtid} port={ListenPort}");
            TTNetEventBus.Instance.Publish(new TTNetStartedEvent(LocalTtid, ListenPort));
        }
        catch (Exception ex)
        {
            // Only the listener is closed here. StopAsync still runs from Error and tears down
            // whatever did start.
            _status = TTNetStatus.Error;
            TTNetLogger.Error(TTNetTag.Facade, "[Facade] Start failed", ex);
            try { _listener?.Close(); } catch { }
            _listener = null;
        }
    }

    /// <summary>Sets the send callbacks and identities of the services and registers their handlers.</summary>
    private void JoinServices()
    {
        var router = TTMessageRouter.Instance;
        router.Initialize(LocalTtid, LocalName);
        router.ListenPort = ListenPort;
        router.SendAsync = SendDirectAsync;
        // With auto-trust, a discovered Brinotro node is paired with autoTrust: true, with no user
        // confirmation.
        if (_cfg.Security.AutoTrustLanPeers)
            router.OnBrinotroNodeDiscoveredAsync = (ttid, name, ct) =>
                TTPairingService.Instance.InitiatePairingAsync(ttid, name, autoTrust: true, ct);

        TTPairingService.Instance.Initialize(LocalTtid, LocalName);
        TTPairingService.Instance.SendAsync = SendDirectAsync;

        var bus = TTParamSyncBus.Instance;
        bus.SendAsync = SendDirectAsync;
        bus.BroadcastAction = Broadcast;
        bus.Start(LocalTtid, _cts!.Token);
        foreach (var t in new[] { TTNetMessageType.ParamSyncDelta, TTNetMessageType.ParamSyncDigest,
                     TTNetMessageType.ParamSyncFullRequest, TTNetMessageType.ParamSyncFull })
            router.Register(t, (s, r, c) => bus.HandleMessageAsync((int)t, s, r, c));

        var mig = CharacterMigrationService.Instance;
        mig.Initialize(LocalTtid);
        mig.SendAsync = SendDirectAsync;
        foreach (var t in new[] { TTNetMessageType.MigrationProposal, TTNetMessageType.MigrationReadyAck,
                     TTNetMessageType.MigrationNack, TTNetMessageType.StateSnapshotTransfer,
                     TTNetMessageType.MigrationCommit, TTNetMessageType.MigrationAbort })
            router.Register(t, (s, r, c) => mig.HandleMessageAsync((int)t, s, r, c));

        router.Register(TTNetMessageType.ParamSync, OnParamSyncAsync);
        TTWindowSyncService.Instance.Start();
        TTNetProCoCohortSyncBroadcaster.Instance.SendAsync = SendDirectAsync;
        TTNetProCoCohortSyncBroadcaster.Instance.Start(LocalTtid, _cfg.Pro.Co.IdlePingIntervalSec, _cts.Token);

        SocialInteractionService.Instance.Start(LocalTtid);
        EnvironmentParamSyncService.Instance.Start(LocalTtid);
        MultiInstanceLauncher.Instance.Start(LocalTtid);
        router.Register(TTNetMessageType.ScenePresetActivate, EnvironmentParamSyncService.Instance.HandleScenePresetActivateAsync);
        router.Register(TTNetMessageType.EnvChangeRequest, EnvironmentParamSyncService.Instance.HandleEnvChangeRequestAsync);
        router.Register(TTNetMessageType.InstanceShutdownRequest, MultiInstanceLauncher.Instance.HandleShutdownRequestAsync);
        router.Register(TTNetMessageType.SocialInteraction, SocialInteractionService.Instance.HandleRemoteSocialEventAsync);

        TTCoordinatorService.Instance.Start(LocalTtid);
        TTAuthorityManager.Instance.GetLocalTtid = () => LocalTtid;
        TTAuthorityManager.Instance.Start(LocalTtid);
        TTAuthorityFastPath.Instance.GetLocalTtid = () => LocalTtid;
        TTAuthorityFastPath.Instance.BroadcastAction = Broadcast;
        TTAuthorityFastPath.Instance.Initialize();
        TTNetProCoCohortManager.Instance.Start(LocalTtid, LocalName);

        TTLanTestService.Instance.IsSessionConnected = ttid => FindTransport(ttid)?.IsConnected == true;

        // Peer states as TTPeerRegistry's table allows: a paired peer with an open session is Online;
        // a closed session takes it Offline.
        var events = TTNetEventBus.Instance;
        // Online needs both an open session and the Paired state. Either order of the two events
        // (connect then pair, or pair then connect) ends in Online.
        _subs.Add(events.Subscribe<PeerConnectedEvent>(e => _ = GoOnlineAsync(e.Ttid)));
        _subs.Add(events.Subscribe<NodeStateChangedEvent>(e => { if (e.NewState == TTNodeState.Paired) _ = GoOnlineAsync(e.Ttid); }));
        // A missing reason is recorded as "disconnect".
        _subs.Add(events.Subscribe<PeerDisconnectedEvent>(e => _ = TTPeerRegistry.Instance.SessionEndedAsync(e.Ttid, e.Reason ?? "disconnect")));
    }

    private Task GoOnlineAsync(string ttid) =>
        FindTransport(ttid)?.IsConnected == true && TTPeerRegistry.Instance.GetByTtid(ttid)?.State == TTNodeState.Paired
            ? TTPeerRegistry.Instance.TransitionStateAsync(ttid, TTNodeState.Online, "session open")
            : Task.CompletedTask;

    /// <summary>
    /// Starts the services that run with TT-Net, each under the config flag it is shown with, and hands
    /// them the facade's hooks. None scans or dials by itself: they act on the peers the facade connects.
    /// </summary>
    private async Task StartServicesAsync(CancellationToken ct)
    {
        var bus = TTNetEventBus.Instance;
        TTNetNotificationService.Instance.Start(_cfg);
        await TTNetHealthService.Instance.StartAsync(ct).ConfigureAwait(false);
        TTNetPeerStatusService.Instance.Start();
        TTCoordinatorHeartbeat.Instance.Start(LocalTtid);
        TTPositionTracker.Instance.Start();
        TTNetCohortParamSyncService.Instance.Start();
        // These are disposed by StopAsync. TTPositionTracker and TTNetCohortParamSyncService are
        // stopped there explicitly instead.
        _services.AddRange(new IAsyncDisposable[] { TTNetNotificationService.Instance, TTNetHealthService.Instance,
            TTNetPeerStatusService.Instance, TTCoordinatorHeartbeat.Instance });
        if (_cfg.Discovery.LocalPipeEnabled)
        {
            // _pipe joins _services only in StopAsync, so its disposal shares the same pass.
            _pipe = new TTLocalPipeDiscovery(LocalTtid, ListenPort);
            await _pipe.StartAsync(ct).ConfigureAwait(false);
        }
        if (_cfg.Plus.ArbiterEnabled)
        {
            await TTNetPlusHandshakeMonitor.Instance.StartAsync(SendHelloAsync, DisconnectAsync, ConnectAsync,
                _cfg.Plus.HelloTimeoutSec, _cfg.Plus.HelloMaxRetries, _cfg.Plus.DeadConnectionProbeIntervalMin, ct).ConfigureAwait(false);
            _services.Add(TTNetPlusHandshakeMonitor.Instance);
        }
        // Everything below runs only with Pro enabled.
        if (!_cfg.Pro.Enabled) return;

        // Cohort: a connected peer joins, and the session leader stands in for the coordinator.
        var bridge = TTNetProCoCohortEventBridge.Instance;
        bridge.SendHelloAsync = SendHelloAsync;
        bridge.HasOutboundTransport = ttid => FindTransport(ttid)?.IsConnected == true; // one duplex session a peer
        bridge.SendFullSyncAsync = TTParamSyncBus.Instance.SendFullSyncAsync;
        bridge.RequestFullSyncFromAsync = TTParamSyncBus.Instance.RequestFullSyncFrom;
        bridge.Start();
        TTNetProCoCohortSessionLeaderBridge.Instance.OverrideCoordinator = ttid => TTCoordinatorService.Instance.ForceCoordinator(ttid!);
        TTNetProCoCohortSessionLeaderBridge.Instance.Start();
        TTNetProCoCohortPersistenceService.Instance.Configure(_cfg.Pro.Co, LocalTtid);
        TTNetProCoCohortPersistenceService.Instance.Start();
        TTNetAqcService.Instance.Start(_cfg.Pro.Aqc);

        // Path health (Pro.PathHealth.Enabled, read by the monitor): probes each peer on the address and port of its session.
        var health = TTNetProPathHealthMonitor.Instance;
        await health.StartAsync(LocalTtid, _cfg.Pro.PathHealth, _cfg.Pro.Health, ConnectAsync, ct).ConfigureAwait(false);
        // The transport's socket address is preferred over the address in the event.
        _subs.Add(bus.Subscribe<PeerConnectedEvent>(e => health.RegisterPeer(e.Ttid, FindTransport(e.Ttid)?.RemoteIp ?? e.IpAddress, e.Port)));
        _subs.Add(bus.Subscribe<PeerDisconnectedEvent>(e => health.UnregisterPeer(e.Ttid)));

        // Signal hub (Pro.SignalHub.Enabled, read by the hub): the session leader serves it, the others are its clients.
        var hub = TTNetSignalHub.Instance;
        hub.Configure(ListenPort, _cfg.Pro.SignalHub, LocalTtid);
        _subs.Add(bus.Subscribe<CohortSessionLeaderChangedEvent>(e => _ = e.IsLocalNode
            ? hub.SwitchToServerAsync(ct)
            : hub.SwitchToClientAsync(FindTransport(e.NewLeaderTtid)?.RemoteIp ?? "", TTPeerRegistry.Instance.GetByTtid(e.NewLeaderTtid)?.Port ?? 0, ct)));

        // Relay (Pro.Relay.Enabled, read by the service).
        var relay = TTNetRelayService.Instance;
        relay.SendAsync = SendDirectAsync;
        relay.GetIsSessionLeader = () => IsLocalSessionLeader;
        relay.Configure(ListenPort, _cfg.Pro.Relay);
        var router = TTMessageRouter.Instance;
        router.Register(TTNetMessageType.RelayRequest, relay.HandleRelayRequestAsync);
        router.Register(TTNetMessageType.RelayAccept, (s, raw, _) => { relay.HandleRelayAccept(s, raw); return Task.CompletedTask; });
        router.Register(TTNetMessageType.RelayReject, (s, raw, _) => { relay.HandleRelayReject(s, raw); return Task.CompletedTask; });
        await relay.StartAsync(LocalTtid, ct).ConfigureAwait(false);
        // The relay server runs on the session leader only: when that changes, the relay starts again and reads it anew.
        _subs.Add(bus.Subscribe<CohortSessionLeaderChangedEvent>(e =>
        {
            // A restart happens only when leadership and the running relay server disagree: the
            // local node became leader without a server, or lost leadership with one running.
            if (e.IsLocalNode != relay.IsRelayServerRunning) _ = RestartRelayAsync(ct);
        }));
        _services.AddRange(new IAsyncDisposable[] { bridge, TTNetProCoCohortSessionLeaderBridge.Instance,
            TTNetProCoCohortPersistenceService.Instance, TTNetAqcService.Instance, health, hub, relay });
    }

    private async Task RestartRelayAsync(CancellationToken ct)
    {
        await TTNetRelayService.Instance.DisposeAsync().ConfigureAwait(false);
        // A cancelled token skips the restart and leaves the relay stopped.
        if (!ct.IsCancellationRequested) await TTNetRelayService.Instance.StartAsync(LocalTtid, ct).ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        // No-op when Disabled or Stopping. It runs from Ready, Error and the other states.
        if (_status is TTNetStatus.Disabled or TTNetStatus.Stopping) return;
        _status = TTNetStatus.Stopping;
        // Peers are disconnected first, while sessions are still open, so Goodbye can be sent. The
        // key snapshot is needed because DisconnectAsync removes keys.
        foreach (var ttid in _transports.Keys.ToList())
            await DisconnectAsync(ttid).ConfigureAwait(false);
        // Cancelling and closing the listener ends the accept loop.
        _cts?.Cancel();
        try { _listener?.Close(); } catch { }
        _listener = null;
        // Subscriptions are dropped before services are disposed, so events raised during teardown
        // do not reach handlers of disposed services.
        foreach (var sub in _subs) sub.Dispose();
        _subs.Clear();
        TTNetCohortParamSyncService.Instance.Stop();
        TTPositionTracker.Instance.Stop();
        if (_pipe != null) _services.Add(_pipe);
        _pipe = null;
        foreach (var service in _services) await service.DisposeAsync().ConfigureAwait(false);
        _services.Clear();
        if (_mdns != null) await _mdns.DisposeAsync().ConfigureAwait(false);
        _mdns = null;
        if (_heartbeat != null) await _heartbeat.DisposeAsync().ConfigureAwait(false);
        _heartbeat = null;
        // Back to Disabled, so StartAsync may run again.
        _status = TTNetStatus.Disabled;
        TTNetEventBus.Instance.Publish(new TTNetStoppedEvent("stop"));
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    // ── Peers ──

    /// <summary>
    /// Dials <c>ws://ip:port/ttnet</c> and sends Hello. <paramref name="ttid"/> may be a placeholder
    /// key; the peer is re-keyed under its real TTID once its first message arrives. Throws when the
    /// first connection attempt fails.
    /// </summary>
    public async Task ConnectAsync(string ttid, string ip, int port, CancellationToken ct = default)
    {
        var uri = $"ws://{ip}:{port}/ttnet";
        var t = new TTTransport(LocalTtid, uri, _cfg.Advanced.ReconnectBaseDelayMs, _cfg.Advanced.ReconnectMaxDelayMs);
        var first = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first attempt is capped at one try, whose exhaustion resolves false. Whichever of
        // this or Connected comes first wins.
        t.SetMaxRetries(1, () => first.TrySetResult(false));
        t.StateChanged += (_, s) => { if (s == TTTransportState.Connected) first.TrySetResult(true); };
        // Attached before StartAsync so the very first inbound frame is routed and re-keyed.
        Attach(ttid, t);
        // The loop runs on the facade's token so it outlives the caller. ct only bounds the wait
        // for the first attempt.
        _ = t.StartAsync(_cts?.Token ?? ct); // the returned task is the connector loop itself
        if (!await first.Task.WaitAsync(ct).ConfigureAwait(false))
        {
            _transports.TryRemove(ttid, out _);
            await t.DisposeAsync().ConfigureAwait(false);
            throw new IOException($"TTNet connect to {uri} failed");
        }
        // Once connected, -1 replaces the one-attempt cap.
        t.SetMaxRetries(-1);
        TTNetDiagStore.Instance.RecordConnEvent(ttid, ttid, TTNetConnEventType.Connected, uri);
        await t.SendDirectAsync(Hello(), ct).ConfigureAwait(false);
    }

    private void Dial(string ttid, string ip, int port)
    {
        // Skips self, a missing address or port, and any peer already reachable by key or by its
        // peer TTID.
        if (ttid == LocalTtid || port <= 0 || string.IsNullOrEmpty(ip) || FindTransport(ttid) != null) return;
        // Fire-and-forget: a failed dial is only logged.
        _ = ConnectAsync(ttid, ip, port).ContinueWith(t =>
            TTNetLogger.Warning(TTNetTag.Facade, $"[Facade] Dial {ip}:{port} failed: {t.Exception?.InnerException?.Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Sends Hello again on an open session (cohort and handshake monitor hook).</summary>
    private Task SendHelloAsync(string ttid, CancellationToken ct) => SendDirectAsync(ttid, Hello(), ct);

    /// <summary>
    /// An empty dstTtid means Hello is not addressed to a known peer.
    /// </summary>
    private string Hello() => BuildMessage(TTNetMessageType.Hello, "", new HelloBody
    {
        Ttid = LocalTtid, DisplayName = LocalName, HostName = Environment.MachineName,
        IpAddresses = LocalIPv4(), TtNetPort = ListenPort, AppSignature = "brinotro-traytool-v1",
        Capabilities = new NodeCapabilityManifest { CapabilityFlags = LocalCapabilityFlags },
    });

    public Task DisconnectNodeAsync(string ttid) => DisconnectAsync(ttid);

    public async Task DisconnectAsync(string ttid)
    {
        var t = FindTransport(ttid);
        if (t == null) return;
        // Detaching first means a frame arriving now is not re-keyed back. An inbound transport's
        // Stopped handler then finds Detach false and publishes no second disconnect event.
        Detach(t);
        // Goodbye is best effort: the socket may already be closed.
        try { await t.SendDirectAsync(BuildMessage(TTNetMessageType.Goodbye, ttid, new GoodbyeBody())).ConfigureAwait(false); }
        catch { }
        await t.DisposeAsync().ConfigureAwait(false);
        TTNetDiagStore.Instance.RecordConnEvent(ttid, ttid, TTNetConnEventType.Disconnected);
        // true marks the disconnect as local.
        TTNetEventBus.Instance.Publish(new PeerDisconnectedEvent(ttid, true, "local disconnect"));
    }

    /// <summary>TTIDs of the peers with an open transport whose identity is known.</summary>
    public IReadOnlyList<string> GetConnectedPeers() =>
        _transports.Where(kv => kv.Value.IsConnected && kv.Key == kv.Value.PeerTtid).Select(kv => kv.Key).ToList();

    /// <summary>Probes the manual peers of the config again.</summary>
    public Task TriggerDiscoveryScanAsync(CancellationToken ct = default)
    {
        // Only publishes the events and returns before any probe finishes.
        foreach (var ip in _cfg.Discovery.ManualPeers)
            TTNetEventBus.Instance.Publish(new ManualPeerAddedEvent(ip));
        return Task.CompletedTask;
    }

    // ── Messages ──

    public async Task SendDirectAsync(string dstTtid, string json, CancellationToken ct = default)
    {
        // Throws when there is no session with the peer.
        var t = FindTransport(dstTtid) ?? throw new InvalidOperationException($"TTNet: no session with {dstTtid}");
        await t.SendDirectAsync(json, ct).ConfigureAwait(false);
    }

    public void Broadcast(string json)
    {
        // Distinct sends once per transport even if it is found under more than one key. Enqueue
        // does not wait for delivery.
        foreach (var t in _transports.Values.Distinct()) t.Enqueue(json);
    }

    public Task<string?> MigrateCharacterToAsync(string dstTtid, int dstScreenIndex, float x, float y, string transition,
        CancellationToken ct = default) =>
        CharacterMigrationService.Instance.ProposeAsync(dstTtid, dstScreenIndex, x, y, transition, ct);

    public Task<bool> InitiatePairingAsync(string ttid, string displayName, CancellationToken ct = default) =>
        TTPairingService.Instance.InitiatePairingAsync(ttid, displayName, false, ct);

    public Task ConfirmPairingAsync(string ttid, bool accept, string? pin = null, CancellationToken ct = default) =>
        TTPairingService.Instance.UserConfirmPinAsync(ttid, accept, pin, ct);

    // ── Internals ──

    /// <summary>
    /// A ParamSync (102) message becomes a <see cref="ParamSyncReceivedEvent"/>: its body is either
    /// <c>{scope, items, ...}</c> (scene presets) or a flat key/value map (authority fast path, cohort).
    /// </summary>
    private static Task OnParamSyncAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(rawJson);
        // A frame without an object body is ignored.
        if (!doc.RootElement.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object) return Task.CompletedTask;
        var mode = body.TryGetProperty("scope", out var sc) ? sc.GetString() ?? "soft" : "soft";
        // Example: {"scope":"hard","items":{"a":1}} gives mode hard and {a: 1.0}. A flat
        // {"a":"x","b":true} gives mode soft and the whole body. A flat body with a scope key also
        // keeps scope as an item.
        var items = body.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Object ? it : body;
        // All numbers become double, and arrays and objects are kept as raw JSON text. A duplicate
        // property name makes ToDictionary throw.
        var dict = items.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
        {
            JsonValueKind.String => p.Value.GetString(), JsonValueKind.Number => p.Value.GetDouble(),
            JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Null => null, _ => (object?)p.Value.GetRawText(),
        });
        // A missing or non-integer ts gives 0.
        long ts = doc.RootElement.TryGetProperty("ts", out var t) && t.TryGetInt64(out var v) ? v : 0;
        TTNetEventBus.Instance.Publish(new ParamSyncReceivedEvent(srcTtid, mode, dict, ts));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Exact key first, then a scan by PeerTtid for transports still held under a temporary key.
    /// </summary>
    private TTTransport? FindTransport(string ttid) =>
        _transports.TryGetValue(ttid, out var t) ? t : _transports.Values.FirstOrDefault(x => x.PeerTtid == ttid);

    /// <summary>Drops every key of <paramref name="t"/>; false when it was already dropped.</summary>
    private bool Detach(TTTransport t) => _transports.Where(kv => kv.Value == t).ToList().Count(kv => _transports.TryRemove(kv)) > 0;

    private void Attach(string key, TTTransport t)
    {
        // A second transport under an existing key replaces the first in the map.
        _transports[key] = t;
        t.MessageReceived += (sender, e) =>
        {
            // Re-keyed only while it still holds its key: a detached (disconnected) transport is never put back.
            if (!string.IsNullOrEmpty(e.SrcTtid) && !_transports.ContainsKey(e.SrcTtid) && _transports.TryRemove(new(key, t)))
            {
                _transports[e.SrcTtid] = t;
                // The captured key is updated so a later check looks for the current entry.
                key = e.SrcTtid;
            }
            // Called even when SrcTtid is empty.
            _heartbeat?.RecordFrameReceived(e.SrcTtid);
            // Not awaited: handlers run concurrently with later frames.
            _ = TTMessageRouter.Instance.DispatchAsync(e.SrcTtid, e.RawJson, _cts?.Token ?? default, e.RemoteIp);
        };
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch { break; }
            // Plain HTTP requests get 400 and the loop keeps accepting.
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            try
            {
                var ws = await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false);
                var t = new TTTransport(LocalTtid, ws.WebSocket) { RemoteIp = ctx.Request.RemoteEndPoint?.Address.ToString() ?? "" };
                // Held under "in-" plus 8 hex characters until the peer's first message gives its
                // TTID.
                Attach("in-" + Guid.NewGuid().ToString("N")[..8], t);
                // The peer closed the socket: the session ends on this side too.
                t.StateChanged += (_, s) =>
                {
                    // Publishes only once: for a stop, while this call still removed the entry,
                    // and for a peer whose TTID is known.
                    if (s != TTTransportState.Stopped || !Detach(t) || t.PeerTtid.Length == 0) return;
                    TTNetDiagStore.Instance.RecordConnEvent(t.PeerTtid, t.PeerTtid, TTNetConnEventType.Disconnected);
                    TTNetEventBus.Instance.Publish(new PeerDisconnectedEvent(t.PeerTtid, false, "remote closed"));
                };
                // Not awaited. It runs on the accept loop's token.
                _ = t.StartAsync(ct);
            }
            catch (Exception ex) { TTNetLogger.Warning(TTNetTag.Facade, $"[Facade] Accept failed: {ex.Message}"); }
        }
    }

    private string BuildMessage<T>(TTNetMessageType type, string dstTtid, T body) => JsonSerializer.Serialize(new
    {
        v = 1, type = (int)type, msgId = Guid.NewGuid().ToString("N")[..12], srcTtid = LocalTtid, dstTtid,
        ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), body,
    });

    private static List<string> LocalIPv4()
    {
        try
        {
            // IPv4 only. A failed lookup gives an empty list rather than an error.
            return Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
        }
        catch { return new(); }
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
