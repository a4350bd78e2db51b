using System.Reflection;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;
using Xunit;
using static BRINOTRO.Tests.Voice.VoiceTestKit;

namespace BRINOTRO.Tests.Voice;

/// <summary>
/// Voice input without a microphone: the test's PCM frames enter where the microphone's frames enter
/// (HardStart listening), go through VadProcessor into one utterance, the engine is asked for text,
/// and the result goes through the voice-control router out to Unity (or to the WT hook, or is dropped).
/// </summary>
[Collection("Voice")]
public sealed class VoiceInputPipelineTests
{
    private static async Task<VoiceInputService> StartHardStartAsync(ISttEngine engine)
    {
        var svc = new VoiceInputService(IpcClient.Instance,
            new VoiceConfig { HardStartEnabled = true, PreferredEngine = PreferredSttEngine.Sapi });
        await svc.InitializeAsync();
        svc.RegisterVcRouter(new VcIntentRouter(IpcClient.Instance, new VcRouterConfig()));   // as the tray joins them
        svc.Start();   // the microphone cannot open here; HardStart keeps listening for frames
        typeof(VoiceInputService).GetField("_activeEngine", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(svc, engine);
        return svc;
    }

    /// <summary>1 s silence, 0.5 s of a 440 Hz tone, 1.2 s silence, in 100 ms frames at 16 kHz.</summary>
    private static void SpeakInto(VoiceInputService svc)
    {
        var feed = typeof(VoiceInputService).GetMethod("OnMicAudioFrame", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var pcm = new float[16000 * 27 / 10];
        for (int i = 16000; i < 24000; i++) pcm[i] = 0.3f * MathF.Sin(2 * MathF.PI * 440 * i / 16000f);
        for (int off = 0; off < pcm.Length; off += 1600) feed.Invoke(svc, [pcm[off..(off + 1600)]]);
    }

    [Fact]
    public async Task Utterance_reaches_unity_as_user_voice_input()
    {
        var stt = new ScriptedStt("把窗口移到左边", 0.9f);
        using var svc = await StartHardStartAsync(stt);
        SpeakInto(svc);

        Assert.True(await WaitFor(() => Sent<UserVoiceInputPayload>("user_voice_input").Any(p => p.Text == "把窗口移到左边")));
        var msg = Sent<UserVoiceInputPayload>("user_voice_input").Last(p => p.Text == "把窗口移到左边");
        Assert.Equal("vc_router", msg.SttEngine);   // no voice-control rule matched: handed to the dialogue (L2)
        // the segment holds the tone and the trailing silence up to the VAD cut, not the leading silence
        Assert.InRange(stt.HeardSamples, 8000, 8000 + 16000);
        Assert.True(await WaitFor(() => Sent<VoiceInputEndPayload>("voice_input_end").Any(e => e.SessionId == msg.SessionId && e.Recognized)));
    }

    [Fact]
    public async Task Wt_hook_takes_a_recognised_command_instead_of_the_dialogue()
    {
        string? hooked = null;
        using var svc = await StartHardStartAsync(new ScriptedStt("打开终端窗口", 0.9f));
        svc.RegisterWtCommandHook((text, conf, sid) => { hooked = text; return Task.FromResult(true); });
        SpeakInto(svc);

        Assert.True(await WaitFor(() => hooked != null));
        Assert.Equal("打开终端窗口", hooked);
        await Task.Delay(300);
        Assert.DoesNotContain(Sent<UserVoiceInputPayload>("user_voice_input"), p => p.Text == "打开终端窗口");
    }

    [Fact]
    public async Task Result_below_RejectBelowConfidence_is_dropped()
    {
        using var svc = await StartHardStartAsync(new ScriptedStt("听不清的一句话", 0.1f));
        SpeakInto(svc);

        Assert.True(await WaitFor(() => Sent<VoiceInputErrorPayload>("voice_input_error").Any(e => e.ErrorCode == "LOW_CONFIDENCE")));
        Assert.DoesNotContain(Sent<UserVoiceInputPayload>("user_voice_input"), p => p.Text == "听不清的一句话");
    }

    [Fact]
    public async Task Stop_request_for_a_stale_session_leaves_the_live_ptt_session_recording()
    {
        using var svc = await StartHardStartAsync(new ScriptedStt("不会被识别", 0.9f));   // HardStart holds the microphone
        FromUnity("mic_start_request", new MicStartRequestPayload { MaxSecs = 30 });
        Assert.True(svc.IsRecording);
        var sid = AppState.Instance.ActiveVoiceSessionId;

        FromUnity("mic_stop_request", new MicStopRequestPayload { SessionId = "stale-" + sid });
        await Task.Delay(300);
        Assert.True(svc.IsRecording);
        Assert.DoesNotContain(Sent<VoiceInputEndPayload>("voice_input_end"), e => e.SessionId == sid);

        FromUnity("mic_stop_request", new MicStopRequestPayload { SessionId = sid, Cancel = true });
        Assert.False(svc.IsRecording);
    }

    [Fact]
    public async Task Ptt_pressed_again_while_the_last_segment_is_recognised_keeps_the_new_session()
    {
        var stt = new TaskCompletionSource();
        using var svc = await StartHardStartAsync(new ScriptedStt("上一段话", 0.9f, stt.Task));
        FromUnity("mic_start_request", new MicStartRequestPayload { MaxSecs = 30 });
        var first = AppState.Instance.ActiveVoiceSessionId;
        SpeakInto(svc);
        FromUnity("mic_stop_request", new MicStopRequestPayload { SessionId = first });
        FromUnity("mic_start_request", new MicStartRequestPayload { MaxSecs = 30 });
        var second = AppState.Instance.ActiveVoiceSessionId;
        Assert.NotEqual(first, second);

        stt.SetResult();   // the first segment's text arrives while the second session records
        await Task.Delay(300);
        Assert.True(svc.IsRecording);
        Assert.False(svc.IsHardStartActive);   // HardStart stays paused for the PTT session
        Assert.DoesNotContain(Sent<VoiceInputEndPayload>("voice_input_end"), e => e.SessionId == second);

        FromUnity("mic_stop_request", new MicStopRequestPayload { SessionId = second, Cancel = true });
    }
}
