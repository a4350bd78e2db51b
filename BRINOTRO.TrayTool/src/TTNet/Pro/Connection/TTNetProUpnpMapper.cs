using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Pro.Connection;

/// <summary>
/// UPnP IGD port mapping: finds the gateway by SSDP M-SEARCH, reads its description, maps the TTNet
/// WebSocket port (TCP) and the beacon port (UDP) with AddPortMapping, asks GetExternalIPAddress and
/// renews the lease before it expires. Any failure degrades to direct LAN connections.
/// </summary>
public sealed class TTNetProUpnpMapper
{
    private static readonly Lazy<TTNetProUpnpMapper> _inst = new(() => new());
    public static TTNetProUpnpMapper Instance => _inst.Value;
    private TTNetProUpnpMapper() { }

    private static readonly string[] ServiceTypes =
        { "urn:schemas-upnp-org:service:WANIPConnection:1", "urn:schemas-upnp-org:service:WANPPPConnection:1" };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public UPnPMappingStatus LastStatus { get; private set; } = UPnPMappingStatus.Disabled;
    public int[] MappedPorts { get; private set; } = Array.Empty<int>();
    public string ExternalIp { get; private set; } = string.Empty;

    /// <summary>Maps the ports, then keeps renewing them until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(int tcpPort, int udpPort, TTNetProConnectionConfig cfg, CancellationToken ct)
    {
        if (!cfg.UpnpMappingEnabled) { Publish(UPnPMappingStatus.Disabled, "", Array.Empty<int>()); return; }
        while (!ct.IsCancellationRequested)
        {
            string gateway = "";
            try
            {
                var (location, serviceType) = await DiscoverAsync(ct).ConfigureAwait(false);
                if (location == null) { Publish(UPnPMappingStatus.Unsupported, "", Array.Empty<int>()); return; }
                gateway = location.Host;
                var control = await GetControlUrlAsync(location, serviceType!, ct).ConfigureAwait(false);
                if (control == null) { Publish(UPnPMappingStatus.Unsupported, gateway, Array.Empty<int>()); return; }
                var localIp = LocalIpToward(gateway);
                var mapped = new List<int>();
                foreach (var (port, proto) in new[] { (tcpPort, "TCP"), (udpPort, "UDP") })
                    if (await SoapAsync(control, serviceType!, "AddPortMapping",
                            $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>{proto}</NewProtocol>" +
                            $"<NewInternalPort>{port}</NewInternalPort><NewInternalClient>{localIp}</NewInternalClient><NewEnabled>1</NewEnabled>" +
                            $"<NewPortMappingDescription>{SecurityElement.Escape("BRINOTRO TTNet " + proto)}</NewPortMappingDescription>" +
                            $"<NewLeaseDuration>{cfg.UpnpLeaseSeconds}</NewLeaseDuration>", ct).ConfigureAwait(false) != null)
                        mapped.Add(port);
                var ext = await SoapAsync(control, serviceType!, "GetExternalIPAddress", "", ct).ConfigureAwait(false);
                ExternalIp = ext?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value ?? "";
                Publish(mapped.Count == 2 ? UPnPMappingStatus.OK : mapped.Count == 1 ? UPnPMappingStatus.Partial : UPnPMappingStatus.Failed,
                    gateway, mapped.ToArray());
                if (mapped.Count == 0) return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro, $"[UPnP] Mapping failed: {ex.Message}");
                Publish(UPnPMappingStatus.Failed, gateway, Array.Empty<int>());
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(cfg.UpnpLeaseSeconds - cfg.UpnpRenewBeforeExpirySeconds), ct)
                .ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    private void Publish(UPnPMappingStatus status, string gateway, int[] ports)
    {
        LastStatus = status;
        MappedPorts = ports;
        TTNetLogger.Info(TTNetTag.Pro, $"[UPnP] {status} gateway={gateway} ports=[{string.Join(",", ports)}] ext={ExternalIp}");
        TTNetEventBus.Instance.Publish(new UPnPMappingStatusEvent(status, gateway, ports, ExternalIp));
    }

    /// <summary>SSDP M-SEARCH for an IGD connection service; returns its description URL.</summary>
    private static async Task<(Uri? Location, string? ServiceType)> DiscoverAsync(CancellationToken ct)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        foreach (var st in ServiceTypes)
        {
            var req = $"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {st}\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(req);
            await udp.SendAsync(bytes, bytes.Length, group).ConfigureAwait(false);
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(3000);
        try
        {
            while (true)
            {
                var r = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                var lines = Encoding.ASCII.GetString(r.Buffer).Split("\r\n");
                string? Header(string name) => lines.FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim();
                var st = Header("ST");
                var loc = Header("LOCATION");
                if (st != null && ServiceTypes.Contains(st) && Uri.TryCreate(loc, UriKind.Absolute, out var uri)) return (uri, st);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return (null, null); }
    }

    private static async Task<Uri?> GetControlUrlAsync(Uri location, string serviceType, CancellationToken ct)
    {
        var doc = XDocument.Parse(await Http.GetStringAsync(location, ct).ConfigureAwait(false));
        var svc = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "service"
            && e.Elements().Any(c => c.Name.LocalName == "serviceType" && c.Value.Trim() == serviceType));
        var control = svc?.Elements().FirstOrDefault(c => c.Name.LocalName == "controlURL")?.Value.Trim();
        if (string.IsNullOrEmpty(control)) return null;
        var baseUrl = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
        return new Uri(string.IsNullOrEmpty(baseUrl) ? location : new Uri(baseUrl), control);
    }

    /// <summary>One SOAP action; returns the response document, or null when the gateway refuses it.</summary>
    private static async Task<XDocument?> SoapAsync(Uri control, string serviceType, string action, string args, CancellationToken ct)
    {
        var envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                       "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
                       $"<u:{action} xmlns:u=\"{serviceType}\">{args}</u:{action}></s:Body></s:Envelope>";
        using var req = new HttpRequestMessage(HttpMethod.Post, control) { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#{action}\"");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"[UPnP] {action} refused: HTTP {(int)resp.StatusCode}");
            return null;
        }
        return XDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>The local address the OS routes toward the gateway (a UDP connect sends nothing).</summary>
    private static string LocalIpToward(string gateway)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Connect(gateway, 1900);
        return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
    }
}
