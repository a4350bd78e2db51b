using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 从 MultiOcManager 的实时连接器构建 OC 实例节点（与骨架节点同 NodeId，数据取运行时值）。
/// </summary>
public static class OcInstanceNodeVmFactory
{
    public static List<CanvasNodeVm> BuildAll()
    {
        var list = new List<CanvasNodeVm>();
        foreach (var conn in MultiOcManager.Instance.GetAll())
        {
            var vm = new CanvasNodeVm();
            UpdateVm(vm, conn);
            list.Add(vm);
        }
        return list;
    }

    /// <summary>用连接器的当前状态刷新节点（原地修改，供状态变化事件使用）。</summary>
    public static void UpdateVm(CanvasNodeVm vm, OcInstanceConnector conn)
    {
        var cfg = conn.Config;
        vm.NodeId       = "oc-instance-" + cfg.InstanceId;
        vm.NodeType     = CanvasNodeType.OcInstance;
        vm.ChannelType  = "oc-instance";
        vm.AccountId    = cfg.InstanceId;
        vm.DisplayName  = cfg.Label;
        vm.State = conn.Status switch
        {
            OcConnectionStatus.Connected  => CanvasNodeState.Connected,
            OcConnectionStatus.Connecting => CanvasNodeState.Connecting,
            OcConnectionStatus.Error      => CanvasNodeState.Error,
            _                             => CanvasNodeState.Disconnected,
        };
        vm.ErrorMessage = conn.Status == OcConnectionStatus.Error ? conn.LastErrorMessage : null;
        vm.SetOcInstanceId(cfg.InstanceId);
        vm.SetOcWsUrl(cfg.WsUrl);
        vm.SetOcColorTag(cfg.ColorTag);
        vm.SetOcConnectionMode(cfg.ConnectionMode);
        vm.SetOcStatus(conn.Status);
        vm.SetOcIsPrimary(conn.IsPrimary);
        vm.SetOcIsSkeleton(false);
        vm.SetOcIsDegraded(false);
        vm.SetOcChannelCount(conn.ChannelCount);
        if (conn.LastSeenAt.HasValue) vm.SetOcLastSeen(conn.LastSeenAt);
    }
}
