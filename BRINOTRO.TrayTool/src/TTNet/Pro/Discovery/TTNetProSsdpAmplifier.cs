/*
 * Runs a process-wide singleton that finds other instances over the SSDP multicast group and
 * announces this one. StartAsync binds UDP 1900 with address reuse and joins the group on each
 * qualifying IPv4 interface. It then sends one alive NOTIFY and starts a receive loop and a
 * broadcast loop; both share one UdpClient and one linked cancellation source. The broadcast loop
 * sends M-SEARCH and alive NOTIFY on a high-then-low frequency schedule, then byebye on exit. The
 * receive loop passes sender addresses to an IP hint callback, filters datagrams by URN and TTID
 * header, and reports peers through the discovery callback. DisposeAsync cancels, waits with
 * timeouts, then releases the socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;

namespace BRINOTRO.TrayTool.TTNet.Pro.Discovery
{
    /// <summary>
    /// SSDP 剑鱼雷达放大器（多播入职确认协议）。
    ///
    /// 职责：
    /// 1. 监听/发送 UDP 多播（239.255.255.250:1900）
    /// 2. 发送 M-SEARCH，接收其他 TT 的 NOTIFY alive/alive-ack
    /// 3. 高频→低频节奏：先高频后低频（时长与间隔由配置决定）
    /// 4. 基于多播组特征自动过滤非 TT 设备（与端口号无关）
    /// 5. 发现 TT 后仅缓存入职状态快照，由 TTNet 串行入职流程统一发起 IntroduceAsync，避免并发竞争
    /// </summary>
    public sealed class TTNetProSsdpAmplifier : IAsyncDisposable
    {
        // ── 单例防护 ─────────────────────────────────────────────────
        private const string Tag = "[TTNetProSsdp]";

        /// <summary>
        /// ExecutionAndPublication runs the private constructor at most once, even when several
        /// threads read Instance at the same time for the first time.
        /// </summary>
        private static readonly Lazy<TTNetProSsdpAmplifier> _instance =
            new(() => new TTNetProSsdpAmplifier(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static TTNetProSsdpAmplifier Instance => _instance.Value;

        // ── 常量 ─────────────────────────────────────────────────────
        private const string SsdpGroup = "239.255.255.250";
        private const int SsdpPort = 1900;
        /// <summary>SSDP 服务类型（TT 在此自动过滤非 TT 的 UPnP 设备）</summary>
        private const string ServiceType = "urn:brinotro:device:TTNet:1";

        /// <summary>
        /// MX is the SSDP maximum response delay in seconds. The request carries the service URN
        /// but no BRINOTRO-TTID header, so another instance running ProcessSsdpMessage drops it at
        /// the TTID check rather than reporting it.
        /// </summary>
        private static readonly string MSearchTemplate =
            $"M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: {SsdpGroup}:{SsdpPort}\r\n" +
            $"MAN: \"ssdp:discover\"\r\n" +
            $"MX: 3\r\n" +
            $"ST: {ServiceType}\r\n" +
            $"\r\n";

        /// <summary>
        /// Doubled braces inside the interpolated string leave literal {0}, {1} and {2} in the
        /// result, so string.Format can fill them later while SsdpGroup, SsdpPort and ServiceType
        /// are fixed now.
        /// </summary>
        private static readonly string NotifyAliveTemplate =
            $"NOTIFY * HTTP/1.1\r\n" +
            $"HOST: {SsdpGroup}:{SsdpPort}\r\n" +
            $"CACHE-CONTROL: max-age={{2}}\r\n" +
            $"NT: {ServiceType}\r\n" +
            $"NTS: ssdp:alive\r\n" +
            $"USN: uuid:{{1}}::urn:brinotro:device:TTNet:1\r\n" +
            $"BRINOTRO-TTID: {{1}}\r\n" +
            $"BRINOTRO-IP: {{0}}\r\n" +
            $"\r\n";

        /// <summary>
        /// Takes only {0}, the local TTID. It has NT and USN lines but no BRINOTRO-TTID header, so
        /// ProcessSsdpMessage on a receiver returns at the TTID check and raises no callback for
        /// it.
        /// </summary>
        private static readonly string NotifyByebyeTemplate =
            $"NOTIFY * HTTP/1.1\r\n" +
            $"HOST: {SsdpGroup}:{SsdpPort}\r\n" +
            $"NT: {ServiceType}\r\n" +
            $"NTS: ssdp:byebye\r\n" +
            $"USN: uuid:{{0}}::urn:brinotro:device:TTNet:1\r\n" +
            $"\r\n";

        // ── 状态 ─────────────────────────────────────────────────────
        private int _started;
        /// <summary>
        /// Ints rather than bools so Interlocked can flip and read them atomically. Once set to 1,
        /// _disposed is never cleared.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Grows by one per accepted datagram, so a peer that repeats its alive NOTIFY is counted
        /// again each time. It is not a count of distinct peers.
        /// </summary>
        private int _discoveredCount;

        /// <summary>
        /// Linked to the token given to StartAsync, so cancelling either that token or this source
        /// stops both loops.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _receiveTask;
        private Task? _broadcastTask;
        /// <summary>
        /// Shared by both loops and the send helpers. Each of them checks it for null before use,
        /// and it is set to null again if binding fails or on dispose.
        /// </summary>
        private UdpClient? _udpClient;

        /// <summary>
        /// Both callbacks are invoked on the receive loop's thread. A datagram that arrives while a
        /// callback is still unset is not reported to it.
        /// </summary>
        private Action<SsdpNodeDiscoveredEvent>? _discoveryCallback;
        private Action<string>? _ipHintCallback;

        // ── 本地参数 ──────────────────────────────────────────────────
        private string _localTtid = string.Empty;
        private string _localIp = string.Empty;
        private int _ttNetPort;
        /// <summary>
        /// Keeps these defaults until StartAsync succeeds past its config check.
        /// </summary>
        private TTNetProDiscoveryConfig _cfg = new();

        private TTNetProSsdpAmplifier() { }

        // ─────────────────────────────────────────────────────────────
        // 公开属性
        // ─────────────────────────────────────────────────────────────

        public bool IsRunning =>
            Interlocked.CompareExchange(ref _started, 0, 0) == 1 &&
            Interlocked.CompareExchange(ref _disposed, 0, 0) == 0;

        public int DiscoveredCount => Volatile.Read(ref _discoveredCount);

        /// <summary>
        /// 设置发现回调（由 TTNetCoordinator 注册，用于驱动 DynamicRoutePool 补位）。
        /// </summary>
        public void SetDiscoveryCallback(Action<SsdpNodeDiscoveredEvent> callback)
        {
            // Replaces any earlier callback. The receive loop reads the field on each matching
            // message, so a change applies to the next datagram.
            _discoveryCallback = callback;
        }

        /// <summary>
        /// 立即发送一次 SSDP alive NOTIFY（手动触发多播宣告）。
        /// 由 TTNetCoordinator.NotifyAliveNowAsync 调用，避免字段为 null 无法设置。
        /// </summary>
        public async Task SendAliveNowAsync(CancellationToken ct = default)
        {
            // Skips the send before StartAsync, after a disabled-config or failed-bind start, and
            // after DisposeAsync.
            if (!IsRunning)
            {
                TTNetLogger.Debug(TTNetTag.Pro, "[TTNetProSsdp] SendAliveNow: not running, skip.");
                return;
            }
            TTNetLogger.Info(TTNetTag.Pro, "[TTNetProSsdp] SendAliveNow: manual alive broadcast triggered.");
            await SendAliveNotificationAsync(ct).ConfigureAwait(false);
        }

        // ─────────────────────────────────────────────────────────────
        // 启动 / 停止
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 启动 SSDP 放大器（绑定 UDP 1900 + 发起高频多播）。
        /// 端口被其他 UPnP 服务占用时降级，不抛出异常。
        /// </summary>
        public async Task StartAsync(
            string localTtid,
            int ttNetPort,
            TTNetProDiscoveryConfig cfg,
            CancellationToken ct = default)
        {
            // Exchange returns the old value, so only the first caller sees 0 and continues. The
            // early-exit paths below write 0 back so a later StartAsync can try again.
            if (Interlocked.Exchange(ref _started, 1) == 1)
            {
                TTNetLogger.Warning(TTNetTag.Pro, $"[TTNetProSsdp] Already started, skip.");
                return;
            }

            // Returns before any field is assigned, so the amplifier stays with its defaults.
            if (!cfg.SsdpEnabled)
            {
                TTNetLogger.Info(TTNetTag.Pro, "[TTNetProSsdp] SSDP disabled by config, skip.");
                Volatile.Write(ref _started, 0);
                return;
            }

            // Assigned before binding because the first alive NOTIFY and ProcessSsdpMessage read
            // these values.
            _localTtid = localTtid;
            _ttNetPort = ttNetPort;
            _cfg = cfg;
            _localIp = GetBestLocalIp();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Starting. LocalIp={_localIp} Port={_ttNetPort} " +
                $"HighFreq={cfg.SsdpHighFreqDurationSec}s/{cfg.SsdpHighFreqIntervalSec}s " +
                $"LowFreq={cfg.SsdpLowFreqIntervalSec}s");

            // On failure the linked source is disposed and the start flag is cleared;
            // TryBindSocket has already disposed and nulled the client.
            if (!TryBindSocket())
            {
                TTNetLogger.Warning(TTNetTag.Pro,
                    "[TTNetProSsdp] Cannot bind UDP 1900 (port occupied by another UPnP service). " +
                    "SSDP discovery disabled gracefully. Will allow retry on next start.");
                _cts.Dispose();
                _cts = null;
                Volatile.Write(ref _started, 0);
                return;
            }

            // 立即发送一次 alive 宣告
            await SendAliveNotificationAsync(_cts.Token).ConfigureAwait(false);

            // Both loops are started but not awaited, so StartAsync returns once the first alive
            // is sent. The tasks are kept so DisposeAsync can wait for them.
            _receiveTask = ReceiveLoopAsync(_cts.Token);
            _broadcastTask = BroadcastLoopAsync(_cts.Token);

            TTNetLogger.Info(TTNetTag.Pro, $"{Tag} === SSDP Amplifier started ===");
        }

        // ─────────────────────────────────────────────────────────────
        // 接收循环
        // ─────────────────────────────────────────────────────────────

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Receive loop started.");

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_udpClient == null) break;

                    // Cancelling the token ends the wait with OperationCanceledException.
                    // Disposing the client during the wait gives ObjectDisposedException. Both end
                    // the loop.
                    var result = await _udpClient.ReceiveAsync(ct).ConfigureAwait(false);
                    // The whole datagram is decoded as one UTF-8 string. Headers are found later
                    // by text search, not by a protocol parser.
                    var msg = Encoding.UTF8.GetString(result.Buffer);
                    ProcessSsdpMessage(msg, result.RemoteEndPoint.Address.ToString());
                }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Receive error: {ex.Message}");
                    // Pauses 500 ms so a repeating socket error does not spin. If cancellation
                    // arrives during this delay, the exception leaves through the catch block and
                    // ends the task, which DisposeAsync tolerates.
                    await Task.Delay(500, ct).ConfigureAwait(false);
                }
            }

            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Receive loop stopped.");
        }

        /// <summary>
        /// 处理收到的 SSDP 消息。
        /// 无论是 NOTIFY 还是 M-SEARCH 回复，只有含我们自定义 USN/TTID 的才处理。
        /// 非 TT 的 UPnP 设备（打印机、路由器等）USN 不含我们的 URN，自动跳过。
        /// </summary>
        private void ProcessSsdpMessage(string message, string senderIp)
        {
            // 通知 senderIp → TTNetCoordinator，用于 UDP 广播地址推断
            if (!string.IsNullOrEmpty(senderIp) && senderIp != _localIp && senderIp != "127.0.0.1" &&
                !senderIp.StartsWith("0.", StringComparison.Ordinal))
            {
                // Fires for every datagram from another address, before the URN filter. This
                // includes unrelated UPnP devices, and it repeats for each datagram with no
                // de-duplication.
                _ipHintCallback?.Invoke(senderIp);
            }

            // 自动过滤：报文不含我们的服务类型 URN 则是非 TT 设备，直接跳过
            if (!message.Contains(ServiceType, StringComparison.OrdinalIgnoreCase))
            {
                // Matches the URN anywhere in the text and ignores case, not only in an NT or ST
                // line.
                return;
            }

            // 过滤自身 NOTIFY 回环
            if (message.Contains(_localTtid, StringComparison.OrdinalIgnoreCase))
            {
                // Multicast loopback returns our own alive NOTIFY, which contains our TTID. Any
                // message containing that TTID anywhere is also dropped here.
                return;
            }

            // 提取 TTID（来自我们自定义的 BRINOTRO-TTID 头）
            var ttid = ExtractHeader(message, "BRINOTRO-TTID");
            // Our own M-SEARCH and byebye formats end here, because neither carries this header.
            if (string.IsNullOrEmpty(ttid))
            {
                // 含业务 URN 但没有 BRINOTRO-TTID 头，不是合法 TT 报文，跳过
                return;
            }

            // 提取 IP（优先从 BRINOTRO-IP 头，其次 senderIp）
            var ip = ExtractHeader(message, "BRINOTRO-IP") ?? senderIp;

            // 提取 TTNet 端口（BRINOTRO-PORT 头；回退到 _ttNetPort）
            var ttNetPort = _ttNetPort > 0 ? _ttNetPort : TTNetFacade.DefaultListenPort;
            // Port choice, traced: "BRINOTRO-PORT: 5000" gives 5000. A value of "0", "-3" or "abc"
            // keeps the fallback: _ttNetPort when positive, otherwise
            // TTNetFacade.DefaultListenPort.
            var portHeader = ExtractHeader(message, "BRINOTRO-PORT");
            if (!string.IsNullOrEmpty(portHeader) && int.TryParse(portHeader, out var parsedPort) && parsedPort > 0)
            {
                ttNetPort = parsedPort;
            }

            // Safe shortens the TTID for the log only; the callback below gets the full value.
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} SSDP discovered: {Safe(ttid)} at {ip}:{ttNetPort}");

            // Counted before the callback runs, so an exception thrown by the callback does not
            // undo it. That exception is caught by the receive loop's general handler.
            Interlocked.Increment(ref _discoveredCount);

            // 注意：此处只向 DynamicRoutePool 回传路由信息，
            // 不再提前写 PeerRegistry 或触发 IntroductionService。
            // TTNet.cs 的 SsdpNodeDiscoveredEvent 入口会鉴权后写 Registry（SSOT），
            // 再由 TTNetCoordinator 串行调用 IntroduceAsync，避免并发竞争问题
            _discoveryCallback?.Invoke(new SsdpNodeDiscoveredEvent(ttid, ip, ttNetPort, "SSDP"));
        }

        /// <summary>注册回调：SSDP 接收时若发现新 IP，通知 TTNetCoordinator 记录为广播基址提示</summary>
        public void SetIpHintCallback(Action<string> callback) => _ipHintCallback = callback;

        // ─────────────────────────────────────────────────────────────
        // 多播广播循环（高频 → 低频持续）
        // ─────────────────────────────────────────────────────────────

        private async Task BroadcastLoopAsync(CancellationToken ct)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Broadcast loop started.");

            // The high-frequency window is measured from when this loop starts, which is just
            // after the first alive NOTIFY in StartAsync.
            var highFreqEnd = DateTime.UtcNow.AddSeconds(_cfg.SsdpHighFreqDurationSec);
            int aliveCountdown = 0;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The phase is re-evaluated on every tick, so the switch to the low interval
                    // happens on the first tick after highFreqEnd.
                    var isHighFreq = DateTime.UtcNow < highFreqEnd;
                    var intervalSec = isHighFreq
                        ? _cfg.SsdpHighFreqIntervalSec
                        : _cfg.SsdpLowFreqIntervalSec;

                    // 发送 M-SEARCH
                    await SendMSearchAsync(ct).ConfigureAwait(false);

                    // 定期发送 alive NOTIFY
                    var sendAlive = isHighFreq || (--aliveCountdown <= 0);
                    // Trace: in the high phase every tick sends alive and sets the countdown to 3.
                    // In the low phase the countdown drops to 2, then 1, with no alive, and on the
                    // third tick it reaches 0 and alive is sent. With a 30-second low interval,
                    // that means M-SEARCH every 30 seconds and alive every 90.
                    if (sendAlive)
                    {
                        await SendAliveNotificationAsync(ct).ConfigureAwait(false);
                        aliveCountdown = 3; // 低频阶段每3次广播发一次 alive
                    }

                    TTNetLogger.Debug(TTNetTag.Pro,
                        $"{Tag} SSDP broadcast (highFreq={isHighFreq} alive={sendAlive} next={intervalSec}s)");

                    // An interval of 0 gives back-to-back ticks with no pause. Cancellation during
                    // the wait ends the loop through the OperationCanceledException catch.
                    await Task.Delay(TimeSpan.FromSeconds(intervalSec), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Broadcast error: {ex.Message}");
                    // Waits 2 seconds after an unexpected error. If cancellation hits during this
                    // delay, the exception escapes the loop, the byebye below is not sent, and the
                    // task ends as cancelled.
                    await Task.Delay(2000, ct).ConfigureAwait(false);
                }
            }

            // 优雅下线：发送 byebye
            try
            {
                // Uses CancellationToken.None because the loop's own token is already cancelled
                // here. DisposeAsync waits for this task before disposing the socket, so the send
                // can still go out.
                await SendByebyeNotificationAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* 忽略 */ }

            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Broadcast loop stopped.");
        }

        // ─────────────────────────────────────────────────────────────
        // 发送辅助
        // ─────────────────────────────────────────────────────────────

        private async Task SendMSearchAsync(CancellationToken ct)
        {
            if (_udpClient == null) return;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(MSearchTemplate);
                var ep = new IPEndPoint(IPAddress.Parse(SsdpGroup), SsdpPort);
                // WaitAsync stops waiting when ct is cancelled but does not abort the send. Every
                // exception, cancellation included, is logged at Debug and swallowed, so the loops
                // never see send failures.
                await _udpClient.SendAsync(bytes, bytes.Length, ep).WaitAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} M-SEARCH send error: {ex.Message}");
            }
        }

        /// <summary>
        /// Same send pattern as SendMSearchAsync. Errors and cancellation are swallowed, so
        /// StartAsync continues to the loops even if the first alive fails.
        /// </summary>
        private async Task SendAliveNotificationAsync(CancellationToken ct)
        {
            if (_udpClient == null) return;
            try
            {
                // The alive template ends in a blank line, yet BRINOTRO-PORT is appended after it,
                // so the port line sits after the header block; ExtractHeader still finds it
                // because it scans every line regardless of position. Placeholders: {0} local IP,
                // {1} TTID (used in both USN and BRINOTRO-TTID), {2} max-age of 1800 seconds.
                var message = string.Format(
                    NotifyAliveTemplate, _localIp, _localTtid, 1800
                ) + $"BRINOTRO-PORT: {_ttNetPort}\r\n\r\n";
                var bytes = Encoding.UTF8.GetBytes(message);
                var ep = new IPEndPoint(IPAddress.Parse(SsdpGroup), SsdpPort);
                await _udpClient.SendAsync(bytes, bytes.Length, ep).WaitAsync(ct).ConfigureAwait(false);
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} NOTIFY alive sent ({_localIp}:{_ttNetPort})");
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Alive notify send error: {ex.Message}");
            }
        }

        private async Task SendByebyeNotificationAsync(CancellationToken ct)
        {
            if (_udpClient == null) return;
            try
            {
                // Only the TTID is substituted. The message has no IP, port or max-age line.
                var message = string.Format(NotifyByebyeTemplate, _localTtid);
                var bytes = Encoding.UTF8.GetBytes(message);
                var ep = new IPEndPoint(IPAddress.Parse(SsdpGroup), SsdpPort);
                await _udpClient.SendAsync(bytes, bytes.Length, ep).WaitAsync(ct).ConfigureAwait(false);
                TTNetLogger.Info(TTNetTag.Pro, $"{Tag} NOTIFY byebye sent.");
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Byebye send error: {ex.Message}");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // Socket 初始化
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 绑定 UDP 1900 并加入多播组。
        /// 端口被占用时降级返回 false，不抛出异常。
        /// </summary>
        private bool TryBindSocket()
        {
            try
            {
                // A parameterless UdpClient creates an IPv4 socket that is not yet bound, so the
                // reuse option below can be set before Bind.
                _udpClient = new UdpClient();
                // ReuseAddress must be set before Bind. It lets this socket share 1900 with other
                // listeners where the operating system allows it; otherwise Bind throws
                // SocketException.
                _udpClient.Client.SetSocketOption(
                    SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // Binding to IPAddress.Any on 1900 receives group traffic from every interface
                // that joins below.
                _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, SsdpPort));

                var multicastAddr = IPAddress.Parse(SsdpGroup);
                // When no interface qualifies, the list is just IPAddress.Any, so the join uses
                // the system's default interface.
                var nicList = GetPhysicalNics();
                int joinedCount = 0;
                foreach (var ip in nicList)
                {
                    try
                    {
                        // Each interface joins separately, and a failure only skips that
                        // interface. The method still returns true when joinedCount stays 0.
                        _udpClient.Client.SetSocketOption(
                            SocketOptionLevel.IP,
                            SocketOptionName.AddMembership,
                            new MulticastOption(multicastAddr, ip));
                        joinedCount++;
                    }
                    catch (Exception ex)
                    {
                        TTNetLogger.Debug(TTNetTag.Pro,
                            $"{Tag} Multicast join failed for NIC {ip}: {ex.Message}");
                    }
                }

                TTNetLogger.Info(TTNetTag.Pro,
                    $"{Tag} Bound UDP {SsdpPort}, joined multicast on {joinedCount} NIC(s).");
                return true;
            }
            catch (SocketException ex)
            {
                // Typically AddressAlreadyInUse when another process holds 1900 without reuse. The
                // half-built client is disposed so the send helpers see null.
                TTNetLogger.Warning(TTNetTag.Pro,
                    $"{Tag} Bind UDP {SsdpPort} failed ({ex.SocketErrorCode}): {ex.Message}");
                _udpClient?.Dispose();
                _udpClient = null;
                return false;
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro,
                    $"{Tag} Socket init error: {ex.Message}");
                _udpClient?.Dispose();
                _udpClient = null;
                return false;
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 平台工具
        // ─────────────────────────────────────────────────────────────

        /// <summary>从 SSDP 消息中提取自定义头</summary>
        private static string? ExtractHeader(string message, string headerName)
        {
            // Splitting on '\n' leaves a trailing '\r' on CRLF lines; the Trim below removes it.
            var lines = message.Split('\n');
            var prefix = headerName + ":";
            foreach (var line in lines)
            {
                var trimmed = line.TrimStart();
                // The first line wins, and case is ignored. For example, "brinotro-ttid: abc\r"
                // yields "abc". The colon in the prefix keeps "BRINOTRO-TTIDX:" from matching. A
                // header with an empty value returns "" rather than null.
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return trimmed[prefix.Length..].Trim().TrimEnd('\r');
                }
            }
            return null;
        }

        /// <summary>
        /// 枚举所有启用且 Up 的物理网卡 IP（用于多播加入）。
        /// 排除 loopback、tunnel、虚拟网卡（docker/wsl/hyper-v 等）。
        /// </summary>
        private static List<IPAddress> GetPhysicalNics()
        {
            var result = new List<IPAddress>();
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var nic in interfaces)
                {
                    // Only interfaces that are Up, not loopback or tunnel, and not matched by
                    // IsVirtual contribute addresses.
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    // Description and name are joined, so a keyword found in either one excludes
                    // the interface.
                    if (IsVirtual(nic.Description + nic.Name)) continue;

                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses are kept, because MulticastOption here joins an IPv4
                        // group.
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        result.Add(addr.Address);
                    }
                }
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} GetPhysicalNics error: {ex.Message}");
            }

            // Never returns an empty list. IPAddress.Any stands in when enumeration found nothing
            // or threw.
            return result.Count > 0 ? result : [IPAddress.Any];
        }

        /// <summary>
        /// Case-insensitive substring test against the listed keywords. The array is rebuilt on
        /// every call.
        /// </summary>
        private static bool IsVirtual(string name) =>
            new[] { "docker", "wsl", "hyper-v", "vmware", "virtualbox",
                    "vpn", "wireguard", "loopback", "pseudo", "teredo",
                    "isatap", "6to4", "tap-" }
            .Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));

        private static string GetBestLocalIp()
        {
            var nicList = GetPhysicalNics();
            return nicList.FirstOrDefault(ip => !IPAddress.IsLoopback(ip))?.ToString() ?? "127.0.0.1";
        }

        /// <summary>
        /// "abcdefgh12" becomes "abcdefgh…". A TTID of exactly 8 characters also gets the ellipsis;
        /// shorter ones are returned unchanged.
        /// </summary>
        private static string Safe(string ttid) =>
            ttid.Length >= 8 ? ttid[..8] + "…" : ttid;

        // ─────────────────────────────────────────────────────────────
        // IAsyncDisposable
        // ─────────────────────────────────────────────────────────────

        public async ValueTask DisposeAsync()
        {
            // Only the first call proceeds, so repeated or concurrent disposal is harmless.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Disposing…");

            // Cancelling first lets both loops exit. The broadcast loop gets up to 3 seconds to
            // send byebye, and the receive loop 2 seconds; timeouts and faults are swallowed.
            _cts?.Cancel();

            try { await (_broadcastTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
            try { await (_receiveTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }

            // Disposed only after the waits so byebye can still be sent. If the receive loop is
            // still inside ReceiveAsync, disposal ends it with ObjectDisposedException.
            _udpClient?.Dispose();
            _udpClient = null;

            // The source is disposed but the field keeps its reference, and _started stays 1. A
            // later StartAsync therefore returns at the "Already started" check.
            _cts?.Dispose();
            TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Disposed.");
        }
    }
}
