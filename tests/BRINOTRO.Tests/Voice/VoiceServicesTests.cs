using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;
using BRINOTRO.TrayTool.Voice.Tts;
using Xunit;
using static BRINOTRO.Tests.Voice.VoiceTestKit;

namespace BRINOTRO.Tests.Voice;

/// <summary>
/// Every test here shares IpcClient.Instance, its connected flag and the sent-message log, so the
/// "Voice" collection keeps them from running in parallel.
/// </summary>
[Collection("Voice")]
public sealed class VoiceServicesTests
{
    private static readonly string TtsConfigPath = Path.Combine(Constants.AppDataDir, "tts_config.json");

    /// <summary>The process's one TtsOutputService (a singleton), started once as the app starts it.
    /// tts_config.json names the engine; noop renders no audio, so a text-only request goes back.</summary>
    private static readonly Lazy<Task<TtsOutputService>> Tts = new(async () =>
    {
        Directory.CreateDirectory(Constants.AppDataDir);
        // The config is written before LoadAsync and Create so the service starts with the noop
        // engine.
        File.WriteAllText(TtsConfigPath, JsonSerializer.Serialize(new TtsConfig { PrimaryEngine = "noop", CacheSize = 0 }));
        await TtsConfigStore.Instance.LoadAsync();
        var tts = TtsOutputService.Create(IpcClient.Instance, TtsConfigStore.Instance);
        await tts.StartAsync();
        return tts;
    });

    [Fact]
    public async Task HealthMonitor_goes_online_on_a_pong_and_offline_after_the_timeout()
    {
        var cfg = new VoiceConfig { HealthPingIntervalSecs = 1, UnityOfflineTimeoutSecs = 1 };
        using var health = new HealthMonitor(IpcClient.Instance, cfg, new VoiceIpcPublisher(IpcClient.Instance, cfg));
        int online = 0, offline = 0;
        health.OnUnityOnline += () => online++;
        health.OnUnityOffline += () => offline++;
        // The sent log is shared, so count the earlier pings first. Index before is then this
        // monitor's first ping.
        var before = Sent<ServiceHealthPingPayload>("service_health_ping").Count;
        SetConnected(true);
        try
        {
            health.Start();
            Assert.True(await WaitFor(() => Sent<ServiceHealthPingPayload>("service_health_ping").Count > before));
            var ping = Sent<ServiceHealthPingPayload>("service_health_ping")[before];
            FromUnity("service_health_pong", new ServiceHealthPongPayload { PingId = ping.PingId, OriginalSentMs = ping.SentAtMs });

            Assert.True(health.IsUnityOnline);
            Assert.Equal(1, online);
            Assert.Equal(1, health.Stats.SampleCount);
            // no further pongs: the next pings find the last pong older than the timeout
            Assert.True(await WaitFor(() => offline == 1, 6000));
            Assert.False(health.IsUnityOnline);

            // back online on a pong; a dropped connection goes offline once the timeout passes
            FromUnity("service_health_pong", new ServiceHealthPongPayload { PingId = ping.PingId, OriginalSentMs = ping.SentAtMs });
            // A pong echoing the old ping id and timestamp is still accepted and raises
            // OnUnityOnline again.
            Assert.Equal(2, online);
            SetConnected(false);
            Assert.True(await WaitFor(() => offline == 2, 6000));
            Assert.False(health.IsUnityOnline);
        }
        finally { SetConnected(false); }
    }

    [Fact]
    public async Task Tts_request_is_rendered_by_the_configured_engine_and_answered_to_unity()
    {
        var tts = await Tts.Value;
        Assert.Equal("noop", tts.ActiveEngineName);

        SetConnected(true);
        try
        {
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-test-1", Text = "今天也请多指教" });
            Assert.True(await WaitFor(() => Sent<VcTtsRequestPayload>("vc_tts_request").Any(r => r.Text == "今天也请多指教")));
            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-test-1", TtsLifecycleState.Completed)));

            // a session id shorter than eight characters is spoken the same way
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-2", Text = "短会话号" });
            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-2", TtsLifecycleState.Completed)));
        }
        finally { SetConnected(false); }

        // hot reload: a change to tts_config.json on disk is seen by the store and reconfigures the service
        var reloaded = new TaskCompletionSource<TtsConfig>();
        // Subscribe before writing the file so the reload cannot be missed. TrySetResult tolerates
        // the event firing more than once for one write.
        TtsConfigStore.Instance.ConfigReloaded += (_, c) => reloaded.TrySetResult(c);
        File.WriteAllText(TtsConfigPath, JsonSerializer.Serialize(new TtsConfig { PrimaryEngine = "noop", DefaultVoiceId = "zh-CN-YunxiNeural", CacheSize = 0 }));
        var seen = await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("zh-CN-YunxiNeural", seen.DefaultVoiceId);
        Assert.Equal("zh-CN-YunxiNeural", TtsConfigStore.Instance.Current.DefaultVoiceId);
    }

    [Fact]
    public async Task Tts_cancel_stops_a_queued_session_and_the_next_one_still_speaks()
    {
        var tts = await Tts.Value;
        // The session loop runs one session at a time: holding the first one's completion keeps the next queued.
        using var hold = new ManualResetEventSlim();
        var completed = new List<string>();
        // This handler runs on the session loop, so blocking it for the first session keeps later
        // requests queued. The five-second cap bounds the stall if the test fails before releasing
        // it.
        EventHandler<TtsSessionCompletedArgs> onDone = (_, e) => { lock (completed) completed.Add(e.Session.SessionId); if (e.Session.SessionId == "tts-hold-01") hold.Wait(5000); };
        tts.SessionCompleted += onDone;
        SetConnected(true);
        try
        {
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-hold-01", Text = "先说这一句" });
            // Waiting for Completed puts the loop inside the held handler, so the next two
            // requests are queued rather than started.
            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-hold-01", TtsLifecycleState.Completed)));
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-drop-01", Text = "这一句被取消了" });
            // The cancel arrives while tts-drop-01 is still queued, so it should never reach
            // vc_tts_request or SessionCompleted.
            tts.HandleTtsCancel(new TtsCancelPayload { SessionId = "tts-drop-01", Reason = "user_interrupt" });
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-next-01", Text = "再说这一句" });
            hold.Set();

            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-next-01", TtsLifecycleState.Completed)));
            Assert.DoesNotContain(Sent<VcTtsRequestPayload>("vc_tts_request"), r => r.Text == "这一句被取消了");
            Assert.Contains(Sent<VcTtsRequestPayload>("vc_tts_request"), r => r.Text == "再说这一句");
            // Only the held and the next session complete, in that order, which shows the
            // cancelled one was skipped.
            lock (completed) Assert.Equal(["tts-hold-01", "tts-next-01"], completed);
        }
        finally { hold.Set(); tts.SessionCompleted -= onDone; SetConnected(false); }
    }

    [Fact]
    public void ModelManager_lists_install_state_and_uninstalls()
    {
        var dir = ModelManager.GetModelDir("en-US");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "model.int8.onnx"), "m");
        File.WriteAllText(Path.Combine(dir, "tokens.txt"), "t");
        Directory.CreateDirectory(ModelManager.GetModelDir("ja-JP"));
        // A directory holding only tokens.txt must still count as not installed.
        File.WriteAllText(Path.Combine(ModelManager.GetModelDir("ja-JP"), "tokens.txt"), "t");   // model file missing

        var list = ModelManager.Instance.GetLanguageInfoList();
        Assert.True(list.Single(i => i.Language == "en-US").IsInstalled);
        Assert.False(list.Single(i => i.Language == "ja-JP").IsInstalled);

        Assert.True(ModelManager.Instance.UninstallModel("en-US"));
        Assert.False(Directory.Exists(dir));
        Assert.False(ModelManager.Instance.GetLanguageInfoList().Single(i => i.Language == "en-US").IsInstalled);
        // Removes the ja-JP directory so it does not leak into other tests. The result is not
        // checked.
        ModelManager.Instance.UninstallModel("ja-JP");
    }
}
