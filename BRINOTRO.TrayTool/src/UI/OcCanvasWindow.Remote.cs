/*
 * Carries out two remote-node actions for the canvas window: disconnecting a TTNet link and
 * force-adding a remote node at a canvas position. Each method first awaits its service call with
 * ConfigureAwait(false), then updates the status bar and picker on the UI thread.
 */
using System.Windows;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.UI.Canvas;

namespace BRINOTRO.TrayTool.UI;

public partial class OcCanvasWindow : Window
{
    private async Task DisconnectTtNetAsync(string ttid, string displayName)
    {
        // A failed disconnect is only logged as a warning, so the status bar still updates.
        try
        {
            await TTNetFacade.Instance.DisconnectAsync(ttid).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logs at most the first 8 characters of ttid; Math.Min keeps shorter ids from
            // throwing.
            SpryLogger.Instance.Warn(Tag,
                $"DisconnectAsync failed for {ttid.Substring(0, Math.Min(8, ttid.Length))}: {ex.Message}");
        }

        // The awaited call may resume off the UI thread, so UI updates go through the Dispatcher.
        await Dispatcher.InvokeAsync(() =>
        {
            TxtStatusBar.Text = $"[{displayName}] TTNet 已断开，等待下次同步刷新节点状态";
        });
    }

    private async Task ForceAddRemoteNodeAsync(OcInstanceConnector connector, string instanceId, double cx, double cy)
    {
        // Negative coordinates are clamped to zero, e.g. cx = -40 becomes 0.
        await CanvasDocumentSyncService.Instance
            .ForceAddRemoteNodeAsync(instanceId, Math.Max(0d, cx), Math.Max(0d, cy))
            .ConfigureAwait(false);

        await Dispatcher.InvokeAsync(() =>
        {
            TxtStatusBar.Text = $"已添加节点 [{connector.Config.Label}]";
            // The picker is refreshed before the scroll to the newly added node.
            RefreshRemotePickerList();
            ScrollToRemoteNode(instanceId);
        });
    }

    private enum LayoutTemplate
    {
        QuickStart = 0,
        MultiChannel = 1,
        AiRouterHub = 2,
        Monitor = 3,
    }
}
