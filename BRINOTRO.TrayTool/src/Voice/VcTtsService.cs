using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Voice.Tts;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 语音控制 TTS 反馈：VcRouterConfig.TtsEngine≠none 时在本地合成并播放确认短语
/// （sapi / edge 等按名称建引擎；无对应引擎时交给 TtsLocalPlayer 的 SAPI 兜底），本地播放失败时降级为 vc_tts_request。
/// </summary>
public sealed class VcTtsService : IDisposable
{
    private readonly IpcClient _ipc;
    private volatile VcRouterConfig _config;
    private ITtsEngine? _engine;
    private bool _disposed;

    public VcTtsService(IpcClient ipc, VcRouterConfig config)
    {
        _ipc = ipc;
        _config = config;
        _engine = BuildEngine(config);
    }

    public string EngineName => _engine?.Name ?? _config.TtsEngine;

    public async Task SpeakAsync(string text, string style = "confirm", string? voice = null, CancellationToken ct = default)
    {
        if (_disposed || string.IsNullOrWhiteSpace(text)) return;
        var cfg = _config;
        var opts = new TtsSynthesisOptions
        {
            VoiceName = voice ?? cfg.TtsVoiceName,
            Rate = cfg.TtsRate,
            Volume = cfg.TtsVolume,
            EmotionStyle = style,
        };
        if (await TtsLocalPlayer.Instance.PlayAsync(text, _engine, opts, ct).ConfigureAwait(false)) return;
        // 本地合成/播放失败：降级为文本请求，由 Unity 播报
        Logger.Debug($"[VcTts] 本地播放失败，降级 vc_tts_request  engine={EngineName}  text_len={text.Length}");
        if (!ct.IsCancellationRequested)
            _ipc.Send("vc_tts_request", new VcTtsRequestPayload { Text = text, Style = style });
    }

    public void Reconfigure(VcRouterConfig config)
    {
        var old = _engine;
        _config = config;
        _engine = BuildEngine(config);
        _ = old?.DisposeAsync();
    }

    private static ITtsEngine? BuildEngine(VcRouterConfig cfg) =>
        cfg.TtsEngine is "none" or "" ? null : TtsOutputService.CreateEngineFromConfig(cfg.TtsEngine, TtsConfigStore.Instance.Current);

    public void Dispose()
    {
        _disposed = true;
        _ = _engine?.DisposeAsync();
    }
}
