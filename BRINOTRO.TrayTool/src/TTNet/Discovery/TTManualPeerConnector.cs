using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;

namespace BRINOTRO.TrayTool.TTNet.Discovery
{
    /// <summary>
    /// Connects to manually configured peers (ManualPeers list).
    /// Listens <see cref="ManualPeerAddedEvent"/> to trigger an immediate probe,
    /// then verifies the target responds before registering in <see cref="TTPeerRegistry"/>.
    /// Supports retry on probe failure (ManualPeerProbeRetries config).
    /// </summary>
    public sealed class TTManualPeerConnector : IAsyncDisposable
    {
        private const string Tag = "[TTManualPeerConnector]";
        private const int RetryDelayMs = 2000; // delay between probe retries
        private const int TcpTimeoutMs = 3000; // TCP connect timeout per attempt

        private IDisposable? _addedSub;
        private IDisposable? _connectedSub;
        private TTNetDiscoveryConfig? _discoveryCfg;
        private CancellationToken _ct;
        private int _disposed;
        private int _started;

        private static readonly Lazy<TTManualPeerConnector> _instance = new(() => new TTManualPeerConnector());
        public static TTManualPeerConnector Instance => _instance.Value;

        private TTManualPeerConnector() { }

        /// <summary>
        /// Start listening for manual peer addition events.
        /// Each call is idempotent.
        /// </summary>
        public async Task StartAsync(TTNetDiscoveryConfig discovery, CancellationToken ct = default)
        {
            if (Volatile.Read(ref _disposed) == 1) return;
            // Exchange makes only the first call proceed; later calls with a different config or
            // token are ignored, not applied.
            if (Interlocked.Exchange(ref _started, 1) == 1) return; // already started

            _discoveryCfg = discovery;
            _ct = ct;

            _addedSub = TTNetEventBus.Instance.Subscribe<ManualPeerAddedEvent>(OnManualPeerAdded);
            _connectedSub = TTNetEventBus.Instance.Subscribe<PeerConnectedEvent>(OnPeerConnected);

            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} Started. ManualPeers={discovery.ManualPeers?.Count ?? 0}," +
                $" ProbeOnAdd={discovery.ProbeManualPeersOnAdd}," +
                $" Retries={discovery.ManualPeerProbeRetries}");

            // Also probe existing entries immediately (CLI restart / manual ManualPeers populated via config)
            if (discovery.ManualPeers is { Count: > 0 })
            {
                // Entries are probed one after another on a background task.
                var probeList = discovery.ManualPeers
                    .Where(ip => !string.IsNullOrWhiteSpace(ip))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Startup entries are probed one by one, so a list of unreachable hosts can take
                // several seconds per entry before later ones are tried.
                _ = Task.Run(async () =>
                {
                    foreach (var ip in probeList)
                    {
                        // Cancellation is checked between entries as well as inside each probe, so
                        // the loop stops without starting the next host.
                        if (_ct.IsCancellationRequested) break;
                        await ProbeWithRetryAsync(ip, discovery.ManualPeerProbeRetries, _ct).ConfigureAwait(false);
                    }
                }, _ct);
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }

        // Event bus handler: starts the probe on a background task
        private void OnManualPeerAdded(ManualPeerAddedEvent evt)
        {
            // Only an explicit false disables probing; if StartAsync never set the config, probes
            // run with 3 retries.
            if (_discoveryCfg?.ProbeManualPeersOnAdd == false) return;

            int retries = _discoveryCfg?.ManualPeerProbeRetries ?? 3;
            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} ManualPeerAddedEvent: probing {evt.IpOrHost}…");
            // The handler returns at once so the event bus is not held up by network waits.
            _ = Task.Run(() => ProbeWithRetryAsync(evt.IpOrHost, retries, _ct), _ct);
        }

        /// <summary>
        /// Probe a single peer with exponential-free retry (2s fixed delay between attempts).
        /// Stops when target responds or total attempts are exhausted.
        /// Successful probe triggers registry registration with a temporary TTID.
        /// The real TTID is resolved when the remote peer initiates a TCP connection
        /// (incoming connection → PeerConnectedEvent → registry update).
        /// </summary>
        private async Task ProbeWithRetryAsync(string ipOrHost, int maxRetries, CancellationToken ct)
        {
            // With maxRetries = 3 this gives 4 attempts and at most 3 delays of 2 s. A value of 0
            // means a single attempt, and a negative value means none, which is then logged as
            // exhausted.
            int totalAttempts = maxRetries + 1; // initial attempt + retries
            int attempt = 0;

            while (attempt < totalAttempts)
            {
                if (ct.IsCancellationRequested) return;

                bool ok = await ProbeOneAsync(ipOrHost, ct).ConfigureAwait(false);
                if (ok)
                {
                    TTNetLogger.Info(TTNetTag.Facade,
                        $"{Tag} Probe success: {ipOrHost} (attempt {attempt + 1})");
                    return;
                }

                // No delay follows the last failed attempt, so exhaustion is logged at once.
                if (attempt < maxRetries)
                {
                    TTNetLogger.Info(TTNetTag.Facade,
                        $"{Tag} Probe failed: {ipOrHost} (attempt {attempt + 1}/{totalAttempts})," +
                        $" retrying in {RetryDelayMs}ms…");
                    try { await Task.Delay(RetryDelayMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }

                attempt++;
            }

            TTNetLogger.Warning(TTNetTag.Facade,
                $"{Tag} Probe exhausted for {ipOrHost} after {totalAttempts} attempt(s).");
        }

        /// <summary>
        /// Single TCP probe with timeout. Returns true if the TCP connection succeeds.
        /// On success, registers the peer in TTPeerRegistry using a placeholder TTID
        /// derived from the target endpoint. The real TTID will be populated when
        /// the remote peer connects and the incoming connection is identified.
        /// </summary>
        private async Task<bool> ProbeOneAsync(string ipOrHost, CancellationToken ct)
        {
            const int port = 57891; // default TT-Protocol port

            try
            {
                // The linked source combines caller cancellation with the per-attempt timeout;
                // both surface as OperationCanceledException and count as a failed attempt.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TcpTimeoutMs);

                using var tcp = new System.Net.Sockets.TcpClient();
                await tcp.ConnectAsync(ipOrHost, port, cts.Token).ConfigureAwait(false);

                TTNetLogger.Info(TTNetTag.Facade,
                    $"{Tag} TCP probe OK: {ipOrHost}:{port} — registering…");

                // Generate a temporary/placeholder TTID from the endpoint.
                // The real TTID will be resolved when the remote peer connects.
                string tempTtid = $"manual-{ipOrHost}-{port}";

                // Don't register if this placeholder is already pending (idempotent).
                bool alreadyPending;
                lock (_pendingLock) { alreadyPending = _pendingManualTtids.ContainsKey(tempTtid); }
                if (!alreadyPending)
                {
                    // The entry is recorded before registration so that a connection arriving
                    // during RegisterDiscoveredAsync can already find and clear it. The check and
                    // the write take the lock separately, so two probes of the same address racing
                    // here can both register.
                    lock (_pendingLock) { _pendingManualTtids[tempTtid] = $"{ipOrHost}:{port}"; }

                    // This passes the outer token, not the timed one, so registration is not cut
                    // off by the 3 s connect timeout.
                    await TTPeerRegistry.Instance.RegisterDiscoveredAsync(
                        ttid: tempTtid,
                        displayName: $"Manual({ipOrHost})",
                        ipAddress: ipOrHost,
                        port: port,
                        source: "Manual",
                        ct: ct).ConfigureAwait(false);
                }
                else
                {
                    TTNetLogger.Info(TTNetTag.Facade,
                        $"[TTManualPeerConnector] tempTtid {tempTtid} already pending — skipping duplicate register.");
                }
                // True is returned even when registration was skipped as a duplicate, so the retry
                // loop stops.
                return true;
            }
            catch (OperationCanceledException)
            {
                TTNetLogger.Info(TTNetTag.Facade,
                    $"{Tag} Probe timeout/cancelled: {ipOrHost}:{port}");
                return false;
            }
            catch (System.Net.Sockets.SocketException sex)
            {
                TTNetLogger.Info(TTNetTag.Facade,
                    $"{Tag} Probe socket error: {ipOrHost}:{port} — {sex.SocketErrorCode}");
                return false;
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Facade,
                    $"{Tag} Probe error: {ipOrHost}:{port} — {ex.Message}");
                return false;
            }
        }

        // 记录所有 manual probe 投放的 pending temp ttid，
        // 当同 endpoint 的 PeerConnectedEvent 到达时立即清掉 phantom。
        // 线程安全以 lock(_pendingLock) 保证。
        private readonly Dictionary<string, string> _pendingManualTtids = new();
        private readonly object _pendingLock = new();

        private void OnPeerConnected(PeerConnectedEvent evt)
        {
            // Without an address no placeholder key can be built.
            if (string.IsNullOrEmpty(evt.IpAddress)) return;

            // 与 ProbeOneAsync 中 tempTtid 构造口径必须一致：$"manual-{ipOrHost}-{port}"
            int manualPort = 57891;
            // The key must match the one built in ProbeOneAsync exactly, port included; otherwise
            // no pending entry is found and the placeholder stays in the registry. Matching is by
            // exact string, so a peer probed by host name and reporting its IP never clears the
            // placeholder.
            string tempTtid = $"manual-{evt.IpAddress}-{manualPort}";

            bool hadPending;
            // Remove both tests and claims the entry, so only one connection event per placeholder
            // proceeds to removal; a second event for the same address returns early.
            lock (_pendingLock) { hadPending = _pendingManualTtids.Remove(tempTtid); }
            if (!hadPending) return; // 这条 PeerConnectedEvent 与 manual probe 无关，跳过

            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} Real TTID {SafeShort(evt.Ttid)} arrived for {evt.IpAddress}:{manualPort}, " +
                $"removing phantom entry {tempTtid}");

            // 异步清除——不阻塞 event-bus 调度线程；失败只记录日志。
            TTPeerRegistry.Instance.RemovePhantomAsync(tempTtid, System.Threading.CancellationToken.None)
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        TTNetLogger.Warning(TTNetTag.Facade,
                            $"{Tag} RemovePhantomAsync({tempTtid}) failed: {t.Exception?.Message}");
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Shortens the id to at most 8 characters for the log.
        /// </summary>
        private static string SafeShort(string s) => s.Length > 8 ? s[..8] : s;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return ValueTask.CompletedTask;

            TTNetLogger.Info(TTNetTag.Facade, "[TTManualPeerConnector] Disposing…");
            // Each unsubscribe is guarded separately so a failure in one does not skip the other.
            try { _addedSub?.Dispose(); } catch { }
            try { _connectedSub?.Dispose(); } catch { }
            _addedSub = null;
            _connectedSub = null;
            // Clearing pending entries means later connection events no longer remove placeholders
            // already registered.
            lock (_pendingLock) { _pendingManualTtids.Clear(); }
            return ValueTask.CompletedTask;
        }
    }
}
