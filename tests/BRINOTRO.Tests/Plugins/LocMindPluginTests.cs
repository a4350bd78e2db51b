using System.Net;
using System.Net.Sockets;
using BRINOTRO.LocMind.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Integrations;
using BRINOTRO.TrayTool.Plugins.LocMind;
using Xunit;

namespace BRINOTRO.Tests.Plugins;

/// <summary>
/// The plug-in's own ActivateAsync/DeactivateAsync, as PluginRegistry runs them. The plug-in is not registered
/// (Register dispatches through WPF), so its status writes find no entry and stop there; nothing here reaches WPF.
/// </summary>
[Collection("LocMind")]
public sealed class LocMindPluginTests
{
    [Fact]
    public async Task Activation_initialises_the_host_claims_the_locmind_slot_and_reports_no_model()
    {
        // An empty models folder and a free port: LocMindService is a process-wide singleton that another
        // test may have initialised with models, so its config is set in memory and on disk, then restored.
        var svc = LocMindService.Instance;
        var (root, port) = (svc.Config.ModelsRoot, svc.Config.Port);
        svc.Config.Port = Loopback.FreePort();
        svc.Config.ModelsRoot = Directory.CreateTempSubdirectory("locmind-empty-").FullName;
        await LocMindConfigStore.SaveAsync(svc.Config);
        if (svc.IsInitialized) await svc.RefreshLibraryAsync(force: true);
        var plugin = LocMindPluginAdapter.Instance;
        try
        {
            await plugin.ActivateAsync();
            Assert.True(plugin.IsActivated);
            Assert.True(LocMindHost.Instance.IsAvailable);

            // The slot exists while the local server is down; the router's probe decides readiness.
            var slot = Assert.Single(ConfigurationManager.Instance.Current.Router!.CustomSlots, s => s.Id == "locmind");
            Assert.True(slot.Enabled);
            Assert.Equal($"http://127.0.0.1:{svc.Config.Port}/v1", slot.BaseUrl);
            Assert.Equal(svc.Config.RouterPriority, slot.Priority);

            Assert.EndsWith("未加载模型", plugin.GetStatusSummary());
            Assert.Contains("模型库：0 个", plugin.GetStatusDetails());
            Assert.False(await LocMindHost.Instance.StartBestModelAsync());
            Assert.False(svc.Server.IsRunning);

            await plugin.DeactivateAsync();
            Assert.False(plugin.IsActivated);
            Assert.DoesNotContain(ConfigurationManager.Instance.Current.Router!.CustomSlots, s => s.Id == "locmind");
        }
        finally
        {
            await plugin.DeactivateAsync();
            (svc.Config.ModelsRoot, svc.Config.Port) = (root, port);
            await LocMindConfigStore.SaveAsync(svc.Config);
            await svc.RefreshLibraryAsync(force: true);
        }
    }
}
