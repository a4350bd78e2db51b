using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 画布文档与运行时状态的同步：桥接规则（OcSessionBridge）→ BridgeRule 节点，
/// 已加到画布的远程 OC 实例（MultiOcManager）→ RemoteOcInstance 节点。
/// </summary>
public sealed class CanvasDocumentSyncService
{
    private const string Tag = "[CanvasDocumentSync]";
    private static readonly Lazy<CanvasDocumentSyncService> _instance = new(() => new CanvasDocumentSyncService());
    public static CanvasDocumentSyncService Instance => _instance.Value;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _running;

    private CanvasDocumentSyncService() { }

    public static string BuildBridgeNodeId(string ruleId) => $"bridge-rule:{ruleId}";

    public void Start() => _running = true;
    public void Stop() => _running = false;

    public Task RequestFullSyncAsync() => _running ? Task.Run(FullSyncAsync) : Task.CompletedTask;

    /// <summary>把远程实例放到画布 (x, y) 处；已在画布上则只刷新。</summary>
    public async Task ForceAddRemoteNodeAsync(string instanceId, double x, double y)
    {
        var conn = MultiOcManager.Instance.Get(instanceId);
        if (conn is null) return;
        var node = await OcCanvasNodeFactory.CreateRemoteOcNodeAsync(conn, x, y).ConfigureAwait(false);
        OcCanvasViewModel.Instance.AddNode(node);
    }

    private async Task FullSyncAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var vm = OcCanvasViewModel.Instance;
            var remotes = vm.GetNodes().Where(n => n.NodeType == CanvasNodeType.RemoteOcInstance).ToList();
            var refreshed = new List<CanvasNodeVm>();
            foreach (var old in remotes)
            {
                // 配置已被删除的实例随之离开画布
                if (MultiOcManager.Instance.Get(old.GetRemoteInstanceId()) is not { } conn) continue;
                vm.PresetNodePosition(old.NodeId, old.PositionX, old.PositionY);
                refreshed.Add(OcCanvasNodeFactory.BuildRemoteOcNode(conn, old.PositionX, old.PositionY));
            }
            vm.SyncSpecialNodes(refreshed, CanvasNodeType.RemoteOcInstance);
            vm.SyncSpecialNodes(OcSessionBridge.Instance.GetRules().Select(OcCanvasNodeFactory.BuildBridgeRuleNode).ToList(),
                CanvasNodeType.BridgeRule);
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"同步失败: {ex.Message}");
        }
        finally { _gate.Release(); }
    }
}

/// <summary>远程 OC / 桥接规则节点的构建。</summary>
public static class OcCanvasNodeFactory
{
    public static Task<CanvasNodeVm> CreateRemoteOcNodeAsync(OcInstanceConnector conn, double x, double y)
        => Task.FromResult(BuildRemoteOcNode(conn, x, y));

    public static CanvasNodeVm BuildRemoteOcNode(OcInstanceConnector conn, double x, double y)
    {
        var cfg = conn.Config;
        bool tunneled = cfg.SshConfig != null && cfg.ConnectionMode == OcConnectionMode.ActiveTunneled;
        var node = new CanvasNodeVm
        {
            NodeId = $"remote-oc:{cfg.InstanceId}",
            NodeType = CanvasNodeType.RemoteOcInstance,
            ChannelType = "remote-oc",
            AccountId = cfg.InstanceId,
            DisplayName = cfg.Label,
            PositionX = x,
            PositionY = y,
            State = conn.Status switch
            {
                OcConnectionStatus.Connected => CanvasNodeState.Connected,
                OcConnectionStatus.Connecting => CanvasNodeState.Connecting,
                OcConnectionStatus.Error when conn.LastSshError != null => CanvasNodeState.SshFailed,
                OcConnectionStatus.Error => CanvasNodeState.Error,
                _ => CanvasNodeState.Disconnected,
            },
            ErrorMessage = conn.Status == OcConnectionStatus.Error ? conn.LastErrorMessage : null,
        };
        node.SetRemoteInstanceId(cfg.InstanceId);
        node.SetRemoteWsUrl(cfg.WsUrl);
        node.SetRemoteColorTag(cfg.ColorTag);
        node.SetRemoteIsTunneled(tunneled);
        node.SetRemoteSshHost(cfg.SshConfig?.SshHost ?? string.Empty);
        node.SetRemoteLocalFwdPort(cfg.SshConfig?.LocalBindPort ?? 0);
        node.SetRemotePhase(conn.Status switch
        {
            OcConnectionStatus.Connected => RemoteOcPhase.Connected,
            OcConnectionStatus.Connecting => tunneled ? RemoteOcPhase.SshHandshake : RemoteOcPhase.WsConnecting,
            OcConnectionStatus.Error => RemoteOcPhase.RetryBackoff,
            _ => RemoteOcPhase.Idle,
        });
        node.SetRemoteLatencyMs(conn.LatencyMs);
        node.SetRemoteChannelCount(conn.ChannelCount);
        if (conn.LastSeenAt is { } seen) node.SetRemoteLastSeen(seen);
        node.SetRemoteErrorReason(conn.LastSshError ?? conn.LastErrorMessage ?? string.Empty);
        return node;
    }

    public static CanvasNodeVm BuildBridgeRuleNode(BridgeRule rule)
    {
        var node = new CanvasNodeVm
        {
            NodeId = CanvasDocumentSyncService.BuildBridgeNodeId(rule.RuleId),
            NodeType = CanvasNodeType.BridgeRule,
            ChannelType = "bridge",
            AccountId = rule.RuleId,
            DisplayName = string.IsNullOrEmpty(rule.Label) ? rule.RuleId : rule.Label,
            State = rule.IsEnabled ? CanvasNodeState.Connected : CanvasNodeState.Disconnected,
        };
        node.SetBridgeRuleId(rule.RuleId);
        node.SetBridgeSourceInstanceId(rule.SourceInstanceId ?? "*");
        node.SetBridgeTargetInstanceId(rule.TargetInstanceId);
        node.SetBridgeFilterPattern(rule.SessionKeyPattern ?? string.Empty);
        node.SetBridgeIsEnabled(rule.IsEnabled);
        node.SetBridgeForwardedCount(rule.RelayedCount);
        node.SetBridgeDroppedCount(rule.ErrorCount);
        node.SetBridgeDirection(rule.Direction);
        if (rule.LastRelayedAt is { } ms) node.SetBridgeLastRelayAt(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime);
        return node;
    }

    /// <summary>把一个特殊类型节点（远程 OC、桥接规则…）加到画布指定位置，同类节点保持不变。</summary>
    public static void AddNode(this OcCanvasViewModel vm, CanvasNodeVm node)
    {
        vm.PresetNodePosition(node.NodeId, node.PositionX, node.PositionY);
        foreach (var n in vm.GetNodes().Where(n => n.NodeType == node.NodeType))
            vm.PresetNodePosition(n.NodeId, n.PositionX, n.PositionY);
        vm.SyncSpecialNodes(vm.GetNodes().Where(n => n.NodeType == node.NodeType && n.NodeId != node.NodeId)
            .Append(node).ToList(), node.NodeType);
    }
}
