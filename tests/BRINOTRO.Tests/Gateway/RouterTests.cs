using BRINOTRO.Stubs;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using Xunit;

namespace BRINOTRO.Tests.Gateway;

public class RouterTests
{
    private static CustomSlotConfig Slot(string id, int priority, ModelServer s) => new()
    {
        Id = id, DisplayName = id, Type = "openai-compat", BaseUrl = s.BaseUrl, Model = s.Model,
        Priority = priority, ProbeTimeoutMs = 2000, Enabled = true, EnabledForAgent = true,
    };

    private static RouterSection Section(params CustomSlotConfig[] slots) => new()
    {
        Mode = "auto", AutoFailover = true, ProbeIntervalSec = 0,
        OcWs = new OcWsSlotConfig { Enabled = false },
        OcHttpApi = new OcHttpApiSlotConfig { Enabled = false },
        Ollama = new OllamaSlotConfig { Enabled = false },
        CustomSlots = [.. slots],
    };

    private static async Task Until(Func<bool> cond)
    {
        for (int i = 0; i < 100 && !cond(); i++) await Task.Delay(100);
        Assert.True(cond());
    }

    // The router is a process-wide singleton, so its whole job runs in one test: routing, 429
    // cooldown, failover when a server stops, and ApplyNewConfig.
    [Fact]
    public async Task Router_routes_cools_down_fails_over_and_applies_new_config()
    {
        using var first = new ModelServer();
        using var second = new ModelServer();
        var router = UnifiedAiRouter.Instance;
        var cfg = new TrayConfig { Router = Section(Slot("first", 40, first), Slot("second", 45, second)) };
        await router.InitializeAsync(cfg);
        await router.ApplyNewConfigAsync(cfg.Router); // an earlier test may have initialised the singleton already
        await router.ProbeAllAsync();

        var chat = router.GetEndpointForChat();
        Assert.Equal("first", chat.SlotId);
        Assert.Equal(first.BaseUrl + "/v1/chat/completions", chat.Url);
        Assert.Equal("first", router.GetEndpointForAgent().SlotId);

        // 429: the slot cools down and the route moves to the next ready slot.
        router.NotifyCallFailure("first", "rate limited", 429);
        Assert.Equal("second", router.GetEndpointForChat().SlotId);
        var cooled = router.GetCurrentStatus().Slots.Single(s => s.SlotId == "first");
        Assert.True(cooled.IsInRateLimitCooldown);

        // The second server stops mid-test: a reported failure re-probes it and the route falls back.
        second.Stop();
        router.NotifyCallFailure("second", "connection refused");
        await Until(() => router.ActiveChatSlotId == "offline");
        Assert.True(router.GetEndpointForChat().IsOffline);

        // New config: a third slot on a live server replaces both.
        using var third = new ModelServer();
        await router.ApplyNewConfigAsync(Section(Slot("third", 41, third)));
        Assert.Equal("third", router.GetEndpointForChat().SlotId);
        Assert.DoesNotContain(router.GetCurrentStatus().Slots, s => s.SlotId == "first");

        // Saved again with the same slot, now chat-only: the agent path leaves it.
        var chatOnly = Slot("third", 41, third);
        chatOnly.EnabledForAgent = false;
        await router.ApplyNewConfigAsync(Section(chatOnly));
        Assert.Equal("third", router.GetEndpointForChat().SlotId);
        Assert.True(router.GetEndpointForAgent().IsOffline);

        // The OC HTTP API slot saved and tested from Settings (the first save builds it and hands it the
        // gateway probe's last result, if any), then saved with another URL and tested: the new URL is used.
        using var fourth = new ModelServer();
        BackendSlotSnapshot? oc = null;
        foreach (var url in new[] { third.BaseUrl, third.BaseUrl, fourth.BaseUrl })
        {
            var withOcHttp = Section(chatOnly);
            withOcHttp.OcHttpApi = new OcHttpApiSlotConfig { Enabled = true, BaseUrl = url, ProbeTimeoutMs = 2000 };
            await router.ApplyNewConfigAsync(withOcHttp);
            oc = await router.ProbeSlotAsync("oc-http-api");
        }
        Assert.Equal((BackendStatus.Ready, fourth.BaseUrl), (oc!.Status, oc.BaseUrl));
        await router.ApplyNewConfigAsync(Section(chatOnly)); // the slot is switched off again
    }

    [Fact]
    public void Presets_enable_a_slot_only_with_a_key()
    {
        var withKey = ChinaApiPresets.DeepSeek("sk-test");
        Assert.True(withKey.Enabled);
        Assert.Equal("sk-test", withKey.ApiKey);
        Assert.False(GlobalApiPresets.OpenAI("").Enabled);
        var auto = RouterPresets.All["auto-all"]();
        Assert.True(auto.AutoFailover && auto.Ollama.Enabled);
        Assert.Equal("manual", RouterPresets.All["developer"]().Mode);
    }
}
