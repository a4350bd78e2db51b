using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;

namespace BRINOTRO.TrayTool.TTNet.Pro.Discovery;

/// <summary>
/// Adaptive subnet scan (manual trigger): TCP-probes the TTNet port on every host of the local /24
/// subnets, and of the /24 of each IP hint the SSDP amplifier reports, and hands each open port to the
/// discovery engine as <c>scan-{ip}-{port}</c>.
/// </summary>
public sealed class TTNetProAdaptiveScan
{
    private static readonly Lazy<TTNetProAdaptiveScan> _inst = new(() => new());
    public static TTNetProAdaptiveScan Instance => _inst.Value;
    private TTNetProAdaptiveScan() { }

    private readonly ConcurrentDictionary<string, byte> _ipHints = new();
    private readonly SemaphoreSlim _running = new(1, 1);
    private Action<SsdpNodeDiscoveredEvent>? _onDiscovered;
    private int _scansCompleted, _totalFound;

    public int ScansCompleted => Volatile.Read(ref _scansCompleted);
    public int TotalFound => Volatile.Read(ref _totalFound);

    public void SetDiscoveryCallback(Action<SsdpNodeDiscoveredEvent> callback) => _onDiscovered = callback;

    /// <summary>Adds the /24 of <paramref name="ip"/> to the next scan.</summary>
    public void EnqueueIpHint(string ip)
    {
        if (IPAddress.TryParse(ip, out var a) && a.AddressFamily == AddressFamily.InterNetwork) _ipHints[Prefix24(a)] = 0;
    }

    /// <summary>Runs one full scan now; a scan already running is not started twice.</summary>
    public async Task TriggerNowAsync(CancellationToken ct = default)
    {
        var cfg = await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false);
        var d = cfg.Pro.Discovery;
        if (!cfg.Pro.Enabled || !d.AdaptiveScanEnabled) return;
        if (!await _running.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            int port = TTNetFacade.Instance.ListenPort > 0 ? TTNetFacade.Instance.ListenPort : TTNetFacade.DefaultListenPort;
            var own = LocalIPv4().Select(a => a.ToString()).ToHashSet();
            var prefixes = LocalIPv4().Select(Prefix24).Concat(_ipHints.Keys).Distinct().ToList();
            _ipHints.Clear();
            var targets = prefixes.SelectMany(p => Enumerable.Range(1, 254).Select(h => p + h)).Where(ip => !own.Contains(ip)).ToList();
            TTNetEventBus.Instance.Publish(new AdaptiveScanStartedEvent("Subnet24", string.Join(",", prefixes.Select(p => p + "0/24")), targets.Count));

            var sw = Stopwatch.StartNew();
            int found = 0;
            await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = d.AdaptiveScanConcurrency, CancellationToken = ct },
                async (ip, token) =>
                {
                    if (!await ProbeAsync(ip, port, d.AdaptiveScanPortTimeoutMs, token).ConfigureAwait(false)) return;
                    Interlocked.Increment(ref found);
                    _onDiscovered?.Invoke(new SsdpNodeDiscoveredEvent($"scan-{ip}-{port}", ip, port, "AdaptiveScan"));
                }).ConfigureAwait(false);

            Interlocked.Add(ref _totalFound, found);
            Interlocked.Increment(ref _scansCompleted);
            TTNetLogger.Info(TTNetTag.Pro, $"[AdaptiveScan] {targets.Count} hosts, {found} open on :{port}, {sw.ElapsedMilliseconds}ms");
            TTNetEventBus.Instance.Publish(new AdaptiveScanCompletedEvent(found, sw.ElapsedMilliseconds, "Subnet24"));
        }
        finally { _running.Release(); }
    }

    private static async Task<bool> ProbeAsync(string ip, int port, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        using var c = new TcpClient();
        try { await c.ConnectAsync(ip, port, cts.Token).ConfigureAwait(false); return true; }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }

    private static string Prefix24(IPAddress a) { var b = a.GetAddressBytes(); return $"{b[0]}.{b[1]}.{b[2]}."; }

    private static IEnumerable<IPAddress> LocalIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
            .Select(u => u.Address);
}
