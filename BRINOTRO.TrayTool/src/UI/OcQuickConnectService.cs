using System.Diagnostics;
using System.Net.Sockets;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.UI;

/// <summary>快速接入的连接方案（顺序即对话框下拉顺序：0 = LocalLan，1 = PublicTls）。</summary>
public enum ConnectionTemplateId { LocalLan, PublicTls, SelfSignedTls, SshTunnel, FrpProxy }

public sealed record ConnectionTemplate(ConnectionTemplateId Id, string Icon, string Name, string Description, string DefaultUrl)
{
    public static readonly IReadOnlyList<ConnectionTemplate> All =
    [
        new(ConnectionTemplateId.LocalLan, "🏠", "局域网 / 本机", "同一网络内的 OC，明文 ws://", "ws://127.0.0.1:18789"),
        new(ConnectionTemplateId.PublicTls, "🔒", "远程 TLS", "公网 OC，受信证书 wss://", "wss://"),
        new(ConnectionTemplateId.SelfSignedTls, "🛡", "内网自签名 TLS", "自签名证书的 wss://（宽松校验）", "wss://"),
        new(ConnectionTemplateId.SshTunnel, "🔑", "SSH 隧道", "经 SSH 本地转发到远端 OC", "ws://127.0.0.1:19789"),
        new(ConnectionTemplateId.FrpProxy, "🌐", "内网穿透", "frp 等穿透代理暴露的 OC", "ws://"),
    ];
}

public sealed class AutoDetectResult
{
    public bool Found { get; init; }
    public string? WsUrl { get; init; }
    public int LatencyMs { get; init; }
}

public sealed class QuickConnectRequest
{
    public string WsUrl { get; init; } = string.Empty;
    public string? Token { get; init; }
    public string? Label { get; init; }
    public ConnectionTemplateId TemplateId { get; init; }
    public bool ConnectImmediately { get; init; } = true;
    public bool SkipTest { get; init; }
    public int TimeoutSec { get; init; } = 15;
}

public sealed record QuickConnectResult(bool Success, string? InstanceId, string Label, string? ErrorMessage);

/// <summary>
/// 快速接入：按模板建 OcInstanceConfig，测试连接，写入配置并交给 MultiOcManager 连接。
/// </summary>
public sealed class OcQuickConnectService
{
    private const string Tag = "[OcQuickConnect]";
    public static OcQuickConnectService Instance { get; } = new();
    private OcQuickConnectService() { }

    /// <summary>探测配置中的本机 OC 网关地址（默认 ws://127.0.0.1:18789）是否在监听。</summary>
    public async Task<AutoDetectResult> AutoDetectLocalAsync(CancellationToken ct)
    {
        var url = ConfigurationManager.Instance.Current?.SpryClawX?.OcWsUrl;
        if (string.IsNullOrWhiteSpace(url)) url = "ws://127.0.0.1:18789";
        var uri = new Uri(url);
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(uri.Host, uri.Port, ct).ConfigureAwait(false);
            return new AutoDetectResult { Found = true, WsUrl = url, LatencyMs = (int)sw.ElapsedMilliseconds };
        }
        catch (SocketException)
        {
            return new AutoDetectResult { Found = false };
        }
    }

    public async Task<QuickConnectResult> QuickConnectAsync(QuickConnectRequest req, CancellationToken ct)
    {
        var cfg = req.TemplateId switch
        {
            ConnectionTemplateId.PublicTls => OcInstanceConfig.TemplateTls(req.WsUrl),
            ConnectionTemplateId.SelfSignedTls => OcInstanceConfig.TemplateSelfSigned(req.WsUrl),
            ConnectionTemplateId.SshTunnel => OcInstanceConfig.TemplateSshTunnel(),
            ConnectionTemplateId.FrpProxy => OcInstanceConfig.TemplateTunneledProxy(req.WsUrl),
            _ => OcInstanceConfig.TemplateLan(req.WsUrl),
        };
        cfg.WsUrl = req.WsUrl;
        cfg.ConnectTimeoutSec = req.TimeoutSec;
        cfg.Label = req.Label ?? $"OC-{DateTime.Now:MMddHHmm}";
        if (!string.IsNullOrEmpty(req.Token))
        {
            cfg.TokenPlaintext = req.Token;
            cfg.EncryptAndClearToken();
        }

        QuickConnectResult result;
        try
        {
            var test = req.SkipTest ? (Ok: true, RttMs: 0, Message: "") : await MultiOcManager.Instance.TestConnectionAsync(cfg, ct).ConfigureAwait(false);
            if (!test.Ok)
                result = new(false, null, cfg.Label, test.Message);
            else
            {
                await ConfigurationManager.Instance.UpdateAsync(c =>
                {
                    c.SpryClawX ??= new SpryClaw.Config.SpryClawXConfig();
                    c.SpryClawX.OcInstances ??= new List<OcInstanceConfig>();
                    c.SpryClawX.OcInstances.RemoveAll(i => i.InstanceId == cfg.InstanceId);
                    c.SpryClawX.OcInstances.Add(cfg);
                }).ConfigureAwait(false);
                if (req.ConnectImmediately)
                    await MultiOcManager.Instance.GetOrCreateAsync(cfg, ct).ConfigureAwait(false);
                result = new(true, cfg.InstanceId, cfg.Label, null);
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"快速接入失败: {ex.Message}");
            result = new(false, null, cfg.Label, ex is OperationCanceledException ? "连接超时" : ex.Message);
        }
        EventBus.Instance.Publish(new QuickConnectCompletedEvent(result.InstanceId ?? cfg.InstanceId, cfg.Label, result.Success, result.ErrorMessage));
        return result;
    }
}
