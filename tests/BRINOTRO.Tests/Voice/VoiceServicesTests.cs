using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;
using BRINOTRO.TrayTool.Voice.Tts;
using Xunit;
using static BRINOTRO.Tests.Voice.VoiceTestKit;

namespace BRINOTRO.Tests.Voice;

[Collection("Voice")]
public sealed class VoiceServicesTests
{
    [Fact]
    public async Task HealthMonitor_goes_online_on_a_pong_and_offline_after_the_timeout()
    {
        var cfg = new VoiceConfig { HealthPingIntervalSecs = 1, UnityOfflineTimeoutSecs = 1 };
        using var health = new HealthMonitor(IpcClient.Instance, cfg, new VoiceIpcPublisher(IpcClient.Instance, cfg));
        int online = 0, offline = 0;
        health.OnUnityOnline += () => online++;
        health.OnUnityOffline += () => offline++;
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
        }
        finally { SetConnected(false); }
    }

    [Fact]
    public async Task Tts_request_is_rendered_by_the_configured_engine_and_answered_to_unity()
    {
        // tts_config.json names the engine; noop renders no audio, so the text-only request goes back
        var path = Path.Combine(Constants.AppDataDir, "tts_config.json");
        Directory.CreateDirectory(Constants.AppDataDir);
        File.WriteAllText(path, JsonSerializer.Serialize(new TtsConfig { PrimaryEngine = "noop", CacheSize = 0 }));
        await TtsConfigStore.Instance.LoadAsync();
        var tts = TtsOutputService.Create(IpcClient.Instance, TtsConfigStore.Instance);
        await tts.StartAsync();
        Assert.Equal("noop", tts.ActiveEngineName);

        SetConnected(true);
        try
        {
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-test-1", Text = "今天也请多指教" });
            Assert.True(await WaitFor(() => Sent<VcTtsRequestPayload>("vc_tts_request").Any(r => r.Text == "今天也请多指教")));
            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-test-1", TtsLifecycleState.Completed)));
        }
        finally { SetConnected(false); }

        // hot reload: a change to tts_config.json on disk is seen by the store and reconfigures the service
        var reloaded = new TaskCompletionSource<TtsConfig>();
        TtsConfigStore.Instance.ConfigReloaded += (_, c) => reloaded.TrySetResult(c);
        File.WriteAllText(path, JsonSerializer.Serialize(new TtsConfig { PrimaryEngine = "noop", DefaultVoiceId = "zh-CN-YunxiNeural", CacheSize = 0 }));
        var seen = await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("zh-CN-YunxiNeural", seen.DefaultVoiceId);
        Assert.Equal("zh-CN-YunxiNeural", TtsConfigStore.Instance.Current.DefaultVoiceId);
    }

    [Fact]
    public void ModelManager_lists_install_state_and_uninstalls()
    {
        var dir = ModelManager.GetModelDir("en-US");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "model.int8.onnx"), "m");
        File.WriteAllText(Path.Combine(dir, "tokens.txt"), "t");
        Directory.CreateDirectory(ModelManager.GetModelDir("ja-JP"));
        File.WriteAllText(Path.Combine(ModelManager.GetModelDir("ja-JP"), "tokens.txt"), "t");   // model file missing

        var list = ModelManager.Instance.GetLanguageInfoList();
        Assert.True(list.Single(i => i.Language == "en-US").IsInstalled);
        Assert.False(list.Single(i => i.Language == "ja-JP").IsInstalled);

        Assert.True(ModelManager.Instance.UninstallModel("en-US"));
        Assert.False(Directory.Exists(dir));
        Assert.False(ModelManager.Instance.GetLanguageInfoList().Single(i => i.Language == "en-US").IsInstalled);
        ModelManager.Instance.UninstallModel("ja-JP");
    }
}
