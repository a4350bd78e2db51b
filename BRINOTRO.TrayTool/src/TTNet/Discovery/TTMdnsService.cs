// TTMdnsService.cs — mDNS/DNS-SD record announcement for TrayTool nodes.
//
// When mDNS is enabled, the node:
//   1. Announces its _brinotro-tt._tcp.local. PTR/TXT records on startup and periodically.
//   2. Sends PTR queries and listens for TXT records from other nodes on the same LAN.
//   3. Sends goodbye packets on shutdown.
//
// Multicast group: 224.0.0.251:5353 (zero config, same LAN).
//
// TXT record format (DNS-SD):
//   ttid=<hex>          (node identifier)
//   ver=1               (protocol version)
//   port=<port>         (listen port)
//   cap=<hex>           (capability flags)
//   ocid=<id>           (optional, omitted when not set)
//   hn=<hostname>       (human display only)

#nullable enable

using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using System.Text;

namespace BRINOTRO.TrayTool.TTNet.Discovery;

/// <summary>
/// mDNS service that announces TTNet node records on the local network.
/// </summary>
public sealed class TTMdnsService : IAsyncDisposable
{
    private const string Tag = "[TTMdnsService]";
    private const string ServiceType = "_brinotro-tt._tcp.local.";
    private const string ServiceDomain = "local.";
    private const int MdnsPort = 5353;
    private static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");

    private readonly string _localTtid;
    private readonly int _listenPort;
    private readonly string _displayName;
    private readonly long _capabilityFlags;
    private readonly string? _ocId;
    /// <summary>
    /// One socket per usable local IPv4 address, filled only by StartAsync; the receive loop, the
    /// broadcasts and DisposeAsync all iterate this list.
    /// </summary>
    private readonly List<UdpClient> _sockets = new();
    /// <summary>
    /// Maps a remote TTID to the Environment.TickCount64 value of its last accepted report;
    /// ProcessPacket uses it to drop repeat reports arriving within 30 seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _seen = new();
    /// <summary>
    /// Used as a set of this machine's address strings (the byte value is ignored); it is filled
    /// once, in StartAsync, and lets ProcessPacket drop packets sent by this host.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _localIps = new();

    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private Task? _probeTask;

    /// <summary>
    /// Raised from inside the receive task, not on the caller's context; an exception thrown by a
    /// handler is caught and logged by ProcessPacket, and the bus event for that record is not
    /// published.
    /// </summary>
    public event EventHandler<TtMdnsRecord>? RecordDiscovered;

    /// <summary>Probe interval for PTR queries — 5 minutes.</summary>
    private const int ProbeIntervalMin = 5;
    /// <summary>
    /// The startup burst sends three PTR queries with a 250 ms pause only between them, so the
    /// burst spans about 500 ms.
    /// </summary>
    private const int ProbeBurst = 3;
    private const int ProbeBurstDelayMs = 250;

    // mDNS RR type constants (per RFC 6762/6763)
    private const ushort DNS_TYPE_PTR = 12;
    private const ushort DNS_TYPE_TXT = 16;
    private const ushort DNS_TYPE_SRV = 33;
    private const ushort DNS_TYPE_A = 1;
    private const ushort DNS_CLASS_IN = 1;
    /// <summary>
    /// Setting the top bit of a question's class is the mDNS "QU" bit, which asks responders for a
    /// unicast reply.
    /// </summary>
    private const ushort DNS_UNICAST_FLAG = 0x8000;

    public TTMdnsService(string localTtid, int listenPort, string displayName, long capabilityFlags, string? ocId = null)
    {
        _localTtid = localTtid;
        _listenPort = listenPort;
        _displayName = displayName;
        _capabilityFlags = capabilityFlags;
        _ocId = ocId;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The linked source lets either the caller's token or DisposeAsync stop both background
        // loops.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var cancelToken = _cts.Token;

        // Local addresses are collected from every active interface, including loopback and IPv6,
        // so that echoes of this node's own packets are filtered out even on interfaces that get
        // no socket.
        CollectLocalIps();
        var mdnsActiveIfaces = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

            foreach (var ip in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses get a socket, because the group and the MulticastInterface
                // option used in TryAddSocket are IPv4.
                if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (TryAddSocket(ip.Address, out var socket))
                {
                    _sockets.Add(socket!);
                    mdnsActiveIfaces++;
                }
            }
        }

        TTNetLogger.Info(TTNetTag.Discovery, $"{Tag} Started on {mdnsActiveIfaces} socket(s). " +
            $"TTID={_localTtid[..Math.Min(8, _localTtid.Length)]}… Port={_listenPort}");
        SpryLogger.Instance.Info(Tag, $"Started on {mdnsActiveIfaces} sockets. " +
            $"TTID={_localTtid[..Math.Min(8, _localTtid.Length)]}… Port={_listenPort}");

        if (mdnsActiveIfaces == 0)
        {
            TTNetLogger.Warning(TTNetTag.Discovery, $"{Tag} No network interfaces available for mDNS — mDNS discovery will not function. Check NIC status and firewall.");
            SpryLogger.Warning(Tag, "No network interfaces available for mDNS.");
            // With no sockets the loops are never started, so QueryOnceAsync does nothing and
            // DisposeAsync has no tasks to await.
            return;
        }

        _receiveTask = Task.Run(() => ReceiveLoopAsync(cancelToken), cancelToken);
        _probeTask = Task.Run(() => ProbeLoopAsync(cancelToken), cancelToken);

        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loops from sending again. The goodbye must go out before the
        // sockets are closed, or it could not be sent at all.
        _cts?.Cancel();
        try { BroadcastGoodbye(); } catch { }

        foreach (var s in _sockets)
        {
            // Closing the sockets also ends any pending ReceiveAsync, which the receive loop
            // treats as a stop signal.
            try { s.Close(); s.Dispose(); } catch { }
        }
        _sockets.Clear();

        foreach (var task in new[] { _receiveTask, _probeTask })
        {
            if (task != null)
            {
                // Cancellation surfaces here as OperationCanceledException, for example from
                // Task.Delay or PeriodicTimer in the probe loop, and is expected during shutdown.
                try { await task.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { SpryLogger.Instance.Debug(Tag, $"Loop exit: {ex.Message}"); }
            }
        }

        _cts?.Dispose();
        SpryLogger.Instance.Info(Tag, "Stopped.");
    }

    /// <summary>Sends an announcement and a PTR query right away.</summary>
    public async Task QueryOnceAsync(CancellationToken ct = default)
    {
        // Before StartAsync, or when it found no usable interface, the call returns without
        // sending.
        if (_sockets.Count == 0) return;
        try
        {
            await AnnounceAsync(ct).ConfigureAwait(false);
            SendPtrQuery();
            SpryLogger.Instance.Debug(Tag, "Manual mDNS query sent.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { SpryLogger.Warning(Tag, $"Manual mDNS query error: {ex.Message}"); }
    }

    // ── Probe loop ─────────────────────────────────────────────────────

    private async Task ProbeLoopAsync(CancellationToken ct)
    {
        // The first announcement goes out before any query, so peers can learn about this node
        // even if nothing else queries.
        await AnnounceAsync(ct).ConfigureAwait(false);

        for (var i = 0; i < ProbeBurst && !ct.IsCancellationRequested; i++)
        {
            SendPtrQuery();
            if (i < ProbeBurst - 1)
                await Task.Delay(ProbeBurstDelayMs, ct).ConfigureAwait(false);
        }

        // After the burst, every five minutes the announcement is repeated and a query sent; with
        // a TTL of 4500 seconds (75 minutes) peers are refreshed many times before the record
        // would expire.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(ProbeIntervalMin));
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await AnnounceAsync(ct).ConfigureAwait(false);
                SendPtrQuery();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { SpryLogger.Instance.Error(Tag, $"Probe tick error: {ex.Message}"); }
        }
    }

    // ── Receive loop ───────────────────────────────────────────────────

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        SpryLogger.Instance.Debug(Tag, "Receive loop started.");

        // Each socket gets its own receive loop; WhenAll completes only after every socket loop
        // has ended.
        await Task.WhenAll(_sockets.Select(s => ReceiveOnSocketAsync(s, ct))).ConfigureAwait(false);
        SpryLogger.Instance.Debug(Tag, "Receive loop stopped.");
    }

    private async Task ReceiveOnSocketAsync(UdpClient socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await socket.ReceiveAsync(ct).ConfigureAwait(false);
                ProcessPacket(result.Buffer, result.RemoteEndPoint);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.Interrupted)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other receive or parse failure is logged and the loop keeps reading, so one
                // bad datagram does not stop discovery on that socket.
                SpryLogger.Instance.Debug(Tag, $"Recv error: {ex.Message}");
            }
        }
    }

    private void ProcessPacket(byte[] data, IPEndPoint remote)
    {
        // With MulticastLoopback off and this filter, packets from any local address, including
        // this node's own announcements, are ignored.
        if (_localIps.ContainsKey(remote.Address.ToString())) return;

        try
        {
            var answers = ParseDnsPacket(data);

            string? ttid = null;
            string? cap = null;
            string? ocId = null;
            string? hostname = null;
            int port = 0;
            int version = 0;

            // Every matching TXT record overwrites ttid, cap, ocid and hn, and TryGetValue sets
            // them to null when a key is absent, so the last matching record decides them; version
            // and port change only when present and parseable.
            foreach (var (type, name, payload) in answers)
            {
                if (type == DNS_TYPE_TXT && name.Contains("_brinotro-tt._tcp", StringComparison.OrdinalIgnoreCase))
                {
                    var props = ParseTxtPayload(payload);
                    props.TryGetValue("ttid", out ttid);
                    props.TryGetValue("cap", out cap);
                    props.TryGetValue("ocid", out ocId);
                    props.TryGetValue("hn", out hostname);
                    if (props.TryGetValue("ver", out var verStr) && int.TryParse(verStr, out var v)) version = v;
                    if (props.TryGetValue("port", out var portStr) && int.TryParse(portStr, out var p)) port = p;
                }
            }

            // A record without a TTID or a nonzero port cannot be used to connect, so it is
            // dropped.
            if (string.IsNullOrEmpty(ttid) || port == 0) return;
            if (ttid == _localTtid) return;

            var now = Environment.TickCount64;
            // Example: a TTID accepted at tick 100000 is ignored at 120000 (20000 ms < 30000) and
            // accepted again at 131000; dropped packets do not refresh the stored tick.
            if (_seen.TryGetValue(ttid, out var last) && now - last < 30_000) return;
            _seen[ttid] = now;

            var capabilityFlags = 0L;
            if (!string.IsNullOrEmpty(cap))
                long.TryParse(cap, NumberStyles.HexNumber, null, out capabilityFlags);

            // ProtocolVersion stays 0 when ver is missing, which overrides the record's default of
            // 1.
            var record = new TtMdnsRecord
            {
                Ttid = ttid,
                IpAddress = remote.Address.ToString(),
                Port = port,
                OcId = ocId,
                HostName = hostname ?? remote.Address.ToString(),
                CapabilityFlags = capabilityFlags,
                ProtocolVersion = version
            };

            TTNetLogger.Info(TTNetTag.Discovery, $"{Tag} Node discovered via mDNS: " +
                $"TTID={ttid[..Math.Min(8, ttid.Length)]}… " +
                $"IP={record.IpAddress} Port={port} Cap=0x{capabilityFlags:X}");
            SpryLogger.Instance.Debug(Tag, $"Discovered: TTID={ttid[..Math.Min(8, ttid.Length)]}… IP={record.IpAddress} Port={port} Cap=0x{capabilityFlags:X}");
            RecordDiscovered?.Invoke(this, record);
            TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(ttid, record.HostName, "mDNS", record.IpAddress, port));
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Debug(Tag, $"ProcessPacket error: {ex.Message}");
        }
    }

    // ── Announce ───────────────────────────────────────────────────────

    private async Task AnnounceAsync(CancellationToken ct)
    {
        // A TTL of 4500 seconds tells peers to keep the record for 75 minutes unless a goodbye
        // arrives.
        var packet = BuildAnnounceTxtPacket(ttl: 4500);
        await BroadcastPacketAsync(packet, ct).ConfigureAwait(false);
        SpryLogger.Instance.Debug(Tag, $"Announced TXT record (port={_listenPort}).");
    }

    /// <summary>
    /// Sends synchronously, so it works from DisposeAsync without awaiting sockets that are about
    /// to close.
    /// </summary>
    private void BroadcastGoodbye()
    {
        // TTL=0 TXT record = goodbye
        var packet = BuildAnnounceTxtPacket(ttl: 0);
        BroadcastPacketSync(packet);
    }

    private void SendPtrQuery()
    {
        var packet = BuildPtrQueryPacket();
        BroadcastPacketSync(packet);
        SpryLogger.Instance.Debug(Tag, "Sent PTR query.");
    }

    // ── Packet construction ─────────────────────────────────────────────

    /// <summary>
    /// Builds an mDNS response packet containing a PTR and a TXT answer
    /// for this node's _brinotro-tt._tcp.local. service.
    /// </summary>
    private byte[] BuildAnnounceTxtPacket(uint ttl)
    {
        // Instance name: first 8 chars of TTID + ._brinotro-tt._tcp.local.
        var instanceName = _localTtid[..8] + "._brinotro-tt._tcp.local.";
        // cap is written in uppercase hex with no prefix, matching the HexNumber parse in
        // ProcessPacket; hn carries the machine name.
        var txtProps = new Dictionary<string, string>
        {
            ["ttid"] = _localTtid,
            ["ver"] = "1",
            ["port"] = _listenPort.ToString(),
            ["cap"] = _capabilityFlags.ToString("X"),
            ["hn"] = System.Environment.MachineName
        };
        if (_ocId != null) txtProps["ocid"] = _ocId;

        var buf = new List<byte>(256);

        // ── Header ──
        AppendUInt16(buf, 0);            // ID
        // 0x8400 sets the response bit (0x8000) and the authoritative-answer bit (0x0400).
        AppendUInt16(buf, 0x8400);       // QR=1 (response), AA=1 (authoritative)
        AppendUInt16(buf, 0);             // QDCOUNT (0 — no questions, this is an unsolicited response)
        AppendUInt16(buf, 2);             // ANCOUNT (PTR + TXT)
        AppendUInt16(buf, 0);             // NSCOUNT
        AppendUInt16(buf, 0);             // ARCOUNT

        // ── PTR record: _brinotro-tt._tcp.local. → <instance>._brinotro-tt._tcp.local. ──
        AppendDnsName(buf, ServiceType);
        AppendUInt16(buf, DNS_TYPE_PTR);
        AppendUInt16(buf, DNS_CLASS_IN);
        AppendUInt32(buf, ttl);
        // Names are written in full, with no compression pointers, so the PTR data length is
        // simply the encoded instance name's length.
        var instanceEncoded = EncodeDnsName(instanceName);
        AppendUInt16(buf, (ushort)instanceEncoded.Length);
        buf.AddRange(instanceEncoded);

        // ── TXT record: <instance> → properties ──
        AppendDnsName(buf, instanceName);
        AppendUInt16(buf, DNS_TYPE_TXT);
        AppendUInt16(buf, DNS_CLASS_IN);
        AppendUInt32(buf, ttl);
        var txtData = EncodeTxtRecord(txtProps);
        AppendUInt16(buf, (ushort)txtData.Length);
        buf.AddRange(txtData);

        return buf.ToArray();
    }

    private byte[] BuildPtrQueryPacket()
    {
        var buf = new List<byte>(64);
        AppendUInt16(buf, 0);            // ID
        AppendUInt16(buf, 0x0000);        // QR=0 (query)
        AppendUInt16(buf, 1);             // QDCOUNT
        AppendUInt16(buf, 0);             // ANCOUNT
        AppendUInt16(buf, 0);             // NSCOUNT
        AppendUInt16(buf, 0);             // ARCOUNT
        AppendDnsName(buf, ServiceType);
        AppendUInt16(buf, DNS_TYPE_PTR);
        // The question asks for PTR records of the service type, with the unicast-response bit set
        // in the class field.
        AppendUInt16(buf, DNS_CLASS_IN | DNS_UNICAST_FLAG);
        return buf.ToArray();
    }

    // ── DNS packet parsing ─────────────────────────────────────────────

    /// <summary>
    /// Parses a minimal DNS packet body (after header) and returns the answer/authoritative/additional
    /// RRs with a nonzero TTL as (type, name, rdata) tuples. TTL-zero (goodbye) records are skipped.
    /// </summary>
    private static List<(ushort Type, string Name, byte[] RData)> ParseDnsPacket(byte[] data)
    {
        var records = new List<(ushort, string, byte[])>();
        // Fewer than 12 bytes cannot hold a DNS header, so no records are returned.
        if (data.Length < 12) return records;

        var offset = 12;

        // Header counts are big-endian 16-bit values at offsets 4, 6, 8 and 10, after the ID and
        // flags.
        var questions = ReadUInt16(data, 4);
        var answers = ReadUInt16(data, 6);
        var authorities = ReadUInt16(data, 8);
        var additionals = ReadUInt16(data, 10);

        // Skip questions
        for (var i = 0; i < questions && offset < data.Length; i++)
        {
            SkipName(data, ref offset);
            offset += 4; // QTYPE + QCLASS
        }

        var total = answers + authorities + additionals;
        // The loop also stops when the offset runs past the end, so a count larger than the packet
        // holds ends parsing instead of throwing.
        for (var i = 0; i < total && offset < data.Length; i++)
        {
            var name = ReadName(data, ref offset);
            // Each record needs 10 more bytes after its name: type (2), class (2), TTL (4) and
            // data length (2).
            if (offset + 10 > data.Length) break;

            var type = ReadUInt16(data, offset); offset += 2;
            var @class = ReadUInt16(data, offset); offset += 2;
            var ttl = ReadUInt32(data, offset); offset += 4;
            var rdLen = ReadUInt16(data, offset); offset += 2;
            if (offset + rdLen > data.Length) break;

            var rdata = data[offset..(offset + rdLen)];
            offset += rdLen;
            // The offset is advanced before a zero-TTL record is skipped, so the records after it
            // still parse correctly.
            if (ttl == 0) continue;

            records.Add((type, name, rdata));
        }

        return records;
    }

    private static Dictionary<string, string> ParseTxtPayload(byte[] payload)
    {
        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pos = 0;
        // TXT data is a series of length-prefixed strings; for example, byte 0x05 followed by
        // "ver=1" gives ver mapped to "1".
        while (pos < payload.Length)
        {
            var len = payload[pos++];
            // A length that runs past the payload ends parsing, and the pairs read so far are
            // kept.
            if (pos + len > payload.Length) break;
            var kv = Encoding.UTF8.GetString(payload, pos, len);
            pos += len;
            var eq = kv.IndexOf('=', StringComparison.Ordinal);
            // Entries without '=' or with an empty key are ignored; a repeated key keeps the last
            // value, compared case-insensitively.
            if (eq > 0) props[kv[..eq]] = kv[(eq + 1)..];
        }
        return props;
    }

    // ── DNS encoding helpers ──────────────────────────────────────────

    private static void AppendDnsName(List<byte> buf, string name)
    {
        buf.AddRange(EncodeDnsName(name));
    }

    private static byte[] EncodeDnsName(string name)
    {
        // Trimming the final dot and skipping empty labels means "local." encodes as 05 'l' 'o'
        // 'c' 'a' 'l' 00, and doubled dots add no empty label.
        var parts = name.TrimEnd('.').Split('.');
        var result = new List<byte>();
        foreach (var part in parts)
        {
            if (!string.IsNullOrEmpty(part))
            {
                var label = Encoding.UTF8.GetBytes(part);
                // A label length byte can only hold up to 63, since the top two bits mark a
                // compression pointer.
                if (label.Length > 63)
                {
                    SpryLogger.Warning(Tag, $"DNS label too long ({label.Length} bytes), truncating: '{part}'");
                    label = label[..63];
                }
                result.Add((byte)label.Length);
                result.AddRange(label);
            }
        }
        result.Add(0); // root termination
        return result.ToArray();
    }

    private static byte[] EncodeTxtRecord(Dictionary<string, string> pairs)
    {
        var buf = new List<byte>();
        foreach (var (key, value) in pairs)
        {
            var entry = Encoding.UTF8.GetBytes(key + "=" + value);
            // Each pair has a single length byte, so an entry longer than 255 bytes is cut to fit.
            if (entry.Length > 255)
            {
                SpryLogger.Warning(Tag, $"TXT pair '{key}' encoded length {entry.Length} exceeds 255, truncating.");
                entry = entry[..255];
            }
            buf.Add((byte)entry.Length);
            buf.AddRange(entry);
        }
        return buf.ToArray();
    }

    private static string ReadName(byte[] data, ref int offset)
    {
        var sb = new StringBuilder();
        var guard = 0;
        int? resumeOffset = null;
        // The guard caps the loop at 64 steps, so a pointer chain that loops back on itself cannot
        // spin forever.
        while (offset < data.Length && guard++ < 64)
        {
            var len = data[offset];
            if (len == 0) { offset++; break; }
            if ((len & 0xC0) == 0xC0)
            {
                if (offset + 1 >= data.Length) break;
                // A pointer is two bytes: the low six bits of the first and the whole second byte
                // form a 14-bit offset; for example, C0 0C points to offset 12, just after the
                // header.
                var ptr = ((len & 0x3F) << 8) | data[offset + 1];
                // Only the first pointer sets the resume point, so after any chain of jumps the
                // caller continues right after the two bytes of the first pointer.
                resumeOffset ??= offset + 2;
                offset = ptr;
            }
            else
            {
                offset++;
                // A label that runs past the packet ends the name early, keeping the labels read
                // so far.
                if (offset + len > data.Length) break;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.UTF8.GetString(data, offset, len));
                offset += len;
            }
        }
        if (resumeOffset.HasValue) offset = resumeOffset.Value;
        return sb.ToString();
    }

    private static void SkipName(byte[] data, ref int offset)
    {
        var guard = 0;
        while (offset < data.Length && guard++ < 64)
        {
            var len = data[offset];
            if (len == 0) { offset++; break; }
            // A compression pointer always ends a name, so skipping its two bytes is enough
            // without following it.
            if ((len & 0xC0) == 0xC0) { offset += 2; break; }
            offset += 1 + len;
        }
    }

    private static void AppendUInt16(List<byte> buf, ushort val)
    {
        // Values are written high byte first (network byte order); for example, 0x8400 becomes 84
        // 00.
        buf.Add((byte)(val >> 8));
        buf.Add((byte)val);
    }

    private static void AppendUInt32(List<byte> buf, uint val)
    {
        buf.Add((byte)(val >> 24));
        buf.Add((byte)(val >> 16));
        buf.Add((byte)(val >> 8));
        buf.Add((byte)val);
    }

    private static ushort ReadUInt16(byte[] data, int offset) =>
        (ushort)((data[offset] << 8) | data[offset + 1]);

    private static uint ReadUInt32(byte[] data, int offset) =>
        ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];

    // ── Socket helpers ─────────────────────────────────────────────────

    private static bool TryAddSocket(IPAddress localAddr, out UdpClient? socket)
    {
        socket = null;
        try
        {
            var client = new UdpClient();
            // ReuseAddress lets several sockets, and other mDNS responders on the host, bind the
            // same port 5353.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Binding to all addresses is needed to receive group traffic; the join below then
            // ties membership to one interface.
            client.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
            client.JoinMulticastGroup(MdnsGroup, localAddr);
            // Without this option, sends would leave on the system's default multicast interface
            // rather than the one this socket stands for.
            client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddr.GetAddressBytes());
            client.MulticastLoopback = false;
            // Multicast DNS requires a hop limit of 255 on the packets it sends.
            client.Ttl = 255;
            socket = client;
            return true;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Debug(Tag, $"Socket create failed on {localAddr}: {ex.Message}");
            socket?.Dispose();
            return false;
        }
    }

    private async Task BroadcastPacketAsync(byte[] packet, CancellationToken ct)
    {
        var ep = new IPEndPoint(MdnsGroup, MdnsPort);
        foreach (var s in _sockets)
        {
            // A send failure on one interface is swallowed so the packet still goes out on the
            // others.
            try { await s.SendAsync(packet, packet.Length, ep).ConfigureAwait(false); }
            catch { }
        }
    }

    private void BroadcastPacketSync(byte[] packet)
    {
        var ep = new IPEndPoint(MdnsGroup, MdnsPort);
        foreach (var s in _sockets)
        {
            try { s.Send(packet, packet.Length, ep); }
            catch { }
        }
    }

    private void CollectLocalIps()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                _localIps[ip.Address.ToString()] = 0;
        }
    }
}

/// <summary>
/// Carries one discovered node as reported to RecordDiscovered subscribers; ProcessPacket fills
/// every property, using the sender's address when no host name was sent.
/// </summary>
public sealed class TtMdnsRecord
{
    public string Ttid { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? OcId { get; set; }
    public string HostName { get; set; } = string.Empty;
    public long CapabilityFlags { get; set; }
    public int ProtocolVersion { get; set; } = 1;
}
