using System.Reflection;
using System.Text;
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
    private static readonly string TtsConfigPath = Path.Combine(Constants.AppDataDir, "tts_config.json");

    /// <summary>The process's one TtsOutputService (a singleton), started once as the app starts it.
    /// tts_config.json names the engine; noop renders no audio, so a text-only request goes back.</summary>
    private static readonly Lazy<Task<TtsOutputService>> Tts = new(async () =>
    {
        Directory.CreateDirectory(Constants.AppDataDir);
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

            // with the cache on (set as the setup assistant sets it), the same text at another speed or format is
            // rendered anew, and a repeat gets the cached clip under the format the engine gave it
            await TtsConfigStore.Instance.UpdateAsync(c => c.CacheSize = 8);
            tts.Reconfigure(TtsConfigStore.Instance.Current);
            var echo = UseEngine(tts, new EchoTtsEngine());
            (string Id, float Speed, string Format)[] asks = [("tts-cache-1", 1.0f, Mp3), ("tts-cache-2", 1.5f, Mp3), ("tts-cache-3", 1.5f, Pcm), ("tts-cache-4", 1.5f, Pcm)];
            foreach (var a in asks)
                await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = a.Id, Text = "缓存这一句", Speed = a.Speed, OutputFormat = a.Format });
            Assert.True(await WaitFor(() => Sent<VcTtsAudioPayload>("vc_tts_audio").Any(p => p.SessionId == "tts-cache-4")));
            var clips = Sent<VcTtsAudioPayload>("vc_tts_audio").Where(p => p.SessionId.StartsWith("tts-cache-")).ToDictionary(p => p.SessionId);
            Assert.Equal(3, echo.Calls);
            foreach (var a in asks)
            {
                Assert.Equal($"{a.Format}|{a.Speed}|缓存这一句", Encoding.UTF8.GetString(Convert.FromBase64String(clips[a.Id].AudioBase64)));
                Assert.Equal("wav", clips[a.Id].AudioFormat);
            }
        }
        finally { tts.Reconfigure(TtsConfigStore.Instance.Current); SetConnected(false); }

        // hot reload: a change to tts_config.json on disk is seen by the store and reconfigures the service;
        // a session still rendering on the old engine finishes on it, and that engine is released after it
        var held = UseEngine(tts, new EchoTtsEngine(hold: true));
        var reloaded = new TaskCompletionSource<TtsConfig>();
        TtsConfigStore.Instance.ConfigReloaded += (_, c) => reloaded.TrySetResult(c);
        SetConnected(true);
        try
        {
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-reload-1", Text = "重载时还在合成" });
            Assert.True(await WaitFor(() => held.Calls == 1));
            File.WriteAllText(TtsConfigPath, JsonSerializer.Serialize(new TtsConfig { PrimaryEngine = "noop", DefaultVoiceId = "zh-CN-YunxiNeural", CacheSize = 0 }));
            var seen = await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("zh-CN-YunxiNeural", seen.DefaultVoiceId);
            Assert.Equal("zh-CN-YunxiNeural", TtsConfigStore.Instance.Current.DefaultVoiceId);
            Assert.Equal("noop", tts.ActiveEngineName);
            Assert.False(held.Disposed);
            held.Release();
            Assert.True(await WaitFor(() => Sent<VcTtsAudioPayload>("vc_tts_audio").Any(p => p.SessionId == "tts-reload-1")));
            Assert.True(await WaitFor(() => held.Disposed));
        }
        finally { held.Release(); SetConnected(false); }
    }

    private const string Mp3 = "audio-24khz-48kbitrate-mono-mp3", Pcm = "raw-16khz-16bit-mono-pcm";

    /// <summary>Puts the engine in the service's engine slot, as Reconfigure would after building it.</summary>
    private static EchoTtsEngine UseEngine(TtsOutputService tts, EchoTtsEngine engine)
    {
        typeof(TtsOutputService).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(tts, engine);
        return engine;
    }

    [Fact]
    public async Task Tts_cancel_stops_a_queued_session_and_the_next_one_still_speaks()
    {
        var tts = await Tts.Value;
        // The session loop runs one session at a time: holding the first one's completion keeps the next queued.
        using var hold = new ManualResetEventSlim();
        var completed = new List<string>();
        EventHandler<TtsSessionCompletedArgs> onDone = (_, e) => { lock (completed) completed.Add(e.Session.SessionId); if (e.Session.SessionId == "tts-hold-01") hold.Wait(5000); };
        tts.SessionCompleted += onDone;
        SetConnected(true);
        try
        {
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-hold-01", Text = "先说这一句" });
            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-hold-01", TtsLifecycleState.Completed)));
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-drop-01", Text = "这一句被取消了" });
            tts.HandleTtsCancel(new TtsCancelPayload { SessionId = "tts-drop-01", Reason = "user_interrupt" });
            await tts.HandleTtsRequestAsync(new TtsRequestPayload { SessionId = "tts-next-01", Text = "再说这一句" });
            hold.Set();

            Assert.True(await WaitFor(() => tts.CurrentSessionStatus == new TtsSessionStatus("tts-next-01", TtsLifecycleState.Completed)));
            Assert.DoesNotContain(Sent<VcTtsRequestPayload>("vc_tts_request"), r => r.Text == "这一句被取消了");
            Assert.Contains(Sent<VcTtsRequestPayload>("vc_tts_request"), r => r.Text == "再说这一句");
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

/// <summary>The speech server's part: renders "format|rate|text" as its clip, labelled wav (as SAPI labels its own).
/// A held engine waits for <see cref="Release"/>; once disposed it renders nothing, as the HTTP engines then fail.</summary>
internal sealed class EchoTtsEngine(bool hold = false) : ITtsEngine
{
    private readonly TaskCompletionSource _gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public int Calls;
    public volatile bool Disposed;
    public string Name => "echo";
    public string DisplayName => "echo";
    public bool IsAvailable => !Disposed;
    public bool SupportsStreaming => false;
    public bool CanGeneratePhonemes => false;
    public void Release() => _gate.TrySetResult();

    public async Task<TtsSynthesisResult> SynthesizeAsync(string text, TtsSynthesisOptions opts, CancellationToken ct = default)
    {
        Interlocked.Increment(ref Calls);
        if (hold) await _gate.Task.WaitAsync(ct);
        return Disposed ? TtsSynthesisResult.Failure("engine disposed")
            : new TtsSynthesisResult { Audio = Encoding.UTF8.GetBytes($"{opts.OutputFormat}|{opts.Rate}|{text}"), AudioFormat = "wav", EngineUsed = Name };
    }

    public IAsyncEnumerable<TtsAudioFrame> StreamAsync(string text, TtsSynthesisOptions opts, CancellationToken ct = default) =>
        throw new NotSupportedException();

    public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
}
