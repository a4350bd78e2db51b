using System.Collections.Concurrent;
using System.Reflection;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;
using Xunit;

namespace BRINOTRO.Tests.Voice;

/// <summary>
/// Voice 测试共用。IpcClient 只连 7890/7891 固定端口，测试不占用固定端口，因此 Unity 一侧在进程内扮演：
/// 读 IpcClient 的出站队列（即将发往 Unity 的帧），把 Unity 的帧交给 IpcClient 自己的解析入口 ProcessLine。
/// </summary>
internal static class VoiceTestKit
{
    private static readonly IpcClient Ipc = IpcClient.Instance;

    /// <summary>Messages of this type queued for Unity so far (a snapshot; the queue is not drained).</summary>
    public static List<T> Sent<T>(string type) where T : class
    {
        var q = (ConcurrentQueue<IpcMessage>)typeof(IpcClient).GetField("_outbound", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Ipc)!;
        return q.ToArray().Where(m => m.Type == type).Select(m => m.GetData<T>()!).ToList();
    }

    /// <summary>A frame from Unity, through the same parse-and-dispatch path the receive loop uses.</summary>
    public static void FromUnity<T>(string type, T payload) where T : class =>
        typeof(IpcClient).GetMethod("ProcessLine", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Ipc, [IpcMessage.Create(type, payload).Serialize()]);

    public static void SetConnected(bool connected) =>
        typeof(IpcClient).GetProperty(nameof(IpcClient.State))!.SetValue(Ipc, connected ? IpcConnectionState.Connected : IpcConnectionState.Disconnected);

    public static async Task<bool> WaitFor(Func<bool> cond, int ms = 5000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; await Task.Delay(50))
            if (cond()) return true;
        return cond();
    }
}

/// <summary>The device's part of the engine chain: returns the text and confidence it is given, for the samples it hears
/// (once <paramref name="gate"/>, if given, completes).</summary>
internal sealed class ScriptedStt(string text, float confidence, Task? gate = null) : ISttEngine
{
    public int HeardSamples;
    public string EngineName => "test-stt";
    public bool IsAvailable => true;
    public string[] SupportedLanguages => ["zh-CN"];
    public Task InitializeAsync(string language, string modelPath = "", CancellationToken ct = default) => Task.CompletedTask;
    public async Task<SttResult> RecognizeAsync(float[] pcm, int sampleRate, CancellationToken ct = default)
    {
        HeardSamples = pcm.Length;
        if (gate != null) await gate;
        return new SttResult { Text = text, Confidence = confidence, EngineName = EngineName };
    }
    public Task<SttResult> RecognizeStreamAsync(Func<CancellationToken, Task<float[]>> frameSource, Action<SttInterimResult> onInterim, CancellationToken ct = default)
        => throw new NotSupportedException();
    public void Dispose() { }
}

[CollectionDefinition("Voice", DisableParallelization = true)]
public sealed class VoiceCollection;
