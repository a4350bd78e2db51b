/*
 * Drives VcIntentRouter through the shared IpcClient and checks what it sends: keyword hits become
 * vc_command payloads, unmatched text becomes user_voice_input, and a hit at middling confidence
 * first sends a vc_confirm_request whose answer decides the category. Each test tags its calls
 * with a fresh session id and filters the kit's Sent<T> record by that id, so messages left by
 * earlier tests never match. The TTS tests read private fields by reflection to reach the engine.
 * The settings tests drive ConfigurationManager and TtsConfigStore and restore the config in
 * finally blocks.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;
using BRINOTRO.TrayTool.Voice.Tts;
using Xunit;
using static BRINOTRO.Tests.Voice.VoiceTestKit;

namespace BRINOTRO.Tests.Voice;

[Collection("Voice")]
public sealed class VcIntentRouterTests
{
    [Fact]
    public async Task Builtin_keyword_rule_sends_vc_command()
    {
        using var router = new VcIntentRouter(IpcClient.Instance, new VcRouterConfig());
        // A fresh id keeps this test's commands apart from those other tests sent on the same
        // client.
        var sid = Guid.NewGuid().ToString("N");

        // At 0.95 the confidence is above the direct threshold, so a match is sent at once instead
        // of being confirmed.
        var r = await router.RouteAsync("我今天好开心", 0.95f, sid);

        Assert.Equal(VcRouteCategory.L1Command, r.Category);
        // Single checks that one keyword hit sends exactly one command for this session.
        var cmd = Assert.Single(Sent<VcCommandPayload>("vc_command"), c => c.SessionId == sid);
        Assert.Equal(("emotion", "happy", "builtin.emotion.happy"), (cmd.CmdType, cmd.CmdName, cmd.RuleId));

        // A phrase that holds another rule's keyword goes to its own rule: "不高兴" holds "高兴", "躲起来" holds "起来".
        Assert.Equal("builtin.emotion.angry", (await router.RouteAsync("我不高兴", 0.95f, sid)).Match?.RuleId);
        Assert.Equal("builtin.prop.hide", (await router.RouteAsync("快躲起来", 0.95f, sid)).Match?.RuleId);
    }

    [Fact]
    public async Task Custom_rule_outranks_builtins_and_unmatched_text_goes_to_dialogue()
    {
        // The test expects priority 250 to let this custom rule win over any built-in rule that
        // the same text also matches.
        var cfg = new VcRouterConfig
        {
            CustomRules = [new CustomVcRule { Id = "user.dance", CmdType = "action", CmdName = "dance", Keywords = ["跳个舞"], Priority = 250 }],
        };
        using var router = new VcIntentRouter(IpcClient.Instance, cfg);
        var sid = Guid.NewGuid().ToString("N");

        var hit = await router.RouteAsync("开心地跳个舞", 0.95f, sid);
        var miss = await router.RouteAsync("今天天气怎么样", 0.95f, sid);

        Assert.Equal("user.dance", hit.Match?.RuleId);
        Assert.Contains(Sent<VcCommandPayload>("vc_command"), c => c.SessionId == sid && c.CmdName == "dance");
        // No rule matched, so the text goes to dialogue as a user_voice_input carrying the same
        // session id and the unchanged text.
        Assert.Equal(VcRouteCategory.L2Inject, miss.Category);
        Assert.Contains(Sent<UserVoiceInputPayload>("user_voice_input"), p => p.SessionId == sid && p.Text == "今天天气怎么样");
    }

    private static async Task<(VcRouteResult result, string sid)> ConfirmAsync(string? answer)
    {
        // A one-second confirm timeout keeps the unanswered case short.
        using var router = new VcIntentRouter(IpcClient.Instance, new VcRouterConfig { ConfirmTimeoutSec = 1 });
        // Set on AppState only while the confirmation is pending, then cleared once the result is
        // in.
        AppState.Instance.VcRouter = router;
        var sid = Guid.NewGuid().ToString("N");
        // between ConfirmThreshold (0.6) and the direct threshold (0.85): a confirm bubble first
        var routing = router.RouteAsync("挥挥手", 0.7f, sid);
        Assert.True(await WaitFor(() => Sent<VcConfirmRequestPayload>("vc_confirm_request").Any(q => q.SessionId == sid)));
        var req = Sent<VcConfirmRequestPayload>("vc_confirm_request").Single(q => q.SessionId == sid);
        Assert.Equal(("action", "wave"), (req.CmdType, req.CmdName));
        // A null answer sends no response, so routing ends only when the one-second timeout runs
        // out.
        if (answer != null)
            FromUnity("vc_confirm_response", new VcConfirmResponsePayload { OrigMsgId = req.MsgId, Action = answer });
        var result = await routing;
        AppState.Instance.VcRouter = null;
        return (result, sid);
    }

    [Fact]
    public async Task Confirmation_runs_the_command_on_yes_only()
    {
        var (yes, yesSid) = await ConfirmAsync("confirm");
        Assert.Equal(VcRouteCategory.L1Command, yes.Category);
        Assert.Contains(Sent<VcCommandPayload>("vc_command"), c => c.SessionId == yesSid && c.CmdName == "wave");

        var (no, noSid) = await ConfirmAsync("cancel");
        var (silent, silentSid) = await ConfirmAsync(null);
        // A cancel and a timeout both fall back to dialogue injection and send no command.
        foreach (var (r, sid) in new[] { (no, noSid), (silent, silentSid) })
        {
            Assert.Equal(VcRouteCategory.L2Inject, r.Category);
            Assert.DoesNotContain(Sent<VcCommandPayload>("vc_command"), c => c.SessionId == sid);
        }
    }

    private static BaiduTtsEngine BaiduEngineOf(VcIntentRouter router)
    {
        // Reads a private instance field by name: the router's _tts holds an _engine, which must
        // be a BaiduTtsEngine.
        object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
        return Assert.IsType<BaiduTtsEngine>(Field(Field(router, "_tts"), "_engine"));
    }

    [Fact]
    public async Task Tts_engine_of_the_router_takes_the_users_tts_config()
    {
        // The speaker is stored before the router is built, so the engine should take it at
        // construction.
        await TtsConfigStore.Instance.UpdateAsync(c => c.BaiduTtsSpeaker = 4);
        using var router = new VcIntentRouter(IpcClient.Instance, new VcRouterConfig { TtsEngine = "baidu" });
        Assert.Equal(4, BaiduEngineOf(router).Speaker);
    }

    // The tray's router follows a change of its config section and a reload of tts_config.json.
    [Fact]
    public async Task Running_router_follows_a_settings_change_and_a_tts_config_reload()
    {
        var cfg = ConfigurationManager.Instance.Current;
        var before = cfg.VcRouter;
        using var router = new VcIntentRouter(IpcClient.Instance, cfg.VcRouter, cfg.Gateway);   // as the tray starts it
        // FollowSettings makes the router pick up config changes, which is what lets RuleCount
        // grow below.
        router.FollowSettings();
        try
        {
            var rules = router.RuleCount;
            await ConfigurationManager.Instance.UpdateAsync(c => c.VcRouter = new VcRouterConfig { TtsEngine = "baidu",
                CustomRules = [new CustomVcRule { Id = "user.spin", CmdType = "action", CmdName = "spin", Keywords = ["转个圈"] }] });
            // The new section adds exactly one custom rule to the count taken before it.
            Assert.Equal(rules + 1, router.RuleCount);

            await TtsConfigStore.Instance.LoadAsync();   // watches tts_config.json, as the tray's TTS start does
            // The JSON round trip builds a separate object, so bumping the speaker leaves the
            // store's current config untouched until the file is reloaded.
            var tts = JsonSerializer.Deserialize<TtsConfig>(JsonSerializer.Serialize(TtsConfigStore.Instance.Current))!;
            tts.BaiduTtsSpeaker++;
            var reloaded = new TaskCompletionSource();
            // Completes only for the reload that carries the new speaker and ignores any other
            // reload.
            EventHandler<TtsConfig> onReload = (_, c) => { if (c.BaiduTtsSpeaker == tts.BaiduTtsSpeaker) reloaded.TrySetResult(); };
            TtsConfigStore.Instance.ConfigReloaded += onReload;
            File.WriteAllText(Path.Combine(Constants.AppDataDir, "tts_config.json"), JsonSerializer.Serialize(tts));
            await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            TtsConfigStore.Instance.ConfigReloaded -= onReload;
            Assert.Equal(tts.BaiduTtsSpeaker, BaiduEngineOf(router).Speaker);
        }
        finally { await ConfigurationManager.Instance.UpdateAsync(c => c.VcRouter = before); }
    }

    // A config whose vcRouter is null is the defaults to the running router, so it and later changes still save.
    [Fact]
    public async Task A_null_router_section_does_not_stop_saving_the_config()
    {
        var cm = ConfigurationManager.Instance;
        var before = await cm.ExportJsonAsync();
        using var router = new VcIntentRouter(IpcClient.Instance, cm.Current.VcRouter, cm.Current.Gateway);
        router.FollowSettings();
        try
        {
            var json = JsonNode.Parse(before)!;
            // Nulling vcRouter in the imported JSON gives a config that has no router section.
            json["vcRouter"] = null;
            await cm.ImportJsonAsync(json.ToJsonString());
            await cm.UpdateAsync(c => c.General.Language = "en-US");   // what config.lang en-US does
            // Reads the file on disk, not memory, to show the later update was saved.
            Assert.Equal("en-US", JsonNode.Parse(File.ReadAllText(Constants.ConfigFile))!["general"]!["language"]!.GetValue<string>());
        }
        finally { await cm.ImportJsonAsync(before); }
    }
}
