/*
 * Speaks user-supplied text through a text-to-speech service looked up from the static
 * VcTtsServiceProxy registry. ExecuteAsync takes the text from the intent arguments or the raw
 * "/tts" input, caps its length, and obtains the service. It then holds a one-slot lock while it
 * sends an acknowledgement card and speaks. The proxy must be registered before requests arrive,
 * or every request that has text reports the service as unavailable.
 */
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// 语音播报适配器（主实现）。
/// 通过 /tts 指令将文本送到现有 VcTtsService；
/// 加锁（MaxDegreeOfParallelism=1）保证串行播出。
/// </summary>
public sealed class VoiceCapabilityAdapter : ISpryCapabilityAdapter
{
    /// <summary>
    /// One slot, so speech never overlaps. A waiting request gives up after TtsLockTimeoutMs, which
    /// is 30 seconds.
    /// </summary>
    private readonly SemaphoreSlim _ttsLock = new(1, 1);
    private const int TtsLockTimeoutMs = 30_000;
    private const int MaxTtsLength = 500;
    private const string Tag = "[VoiceAdapter]";

    public string Name => "VoiceAdapter";
    public int Priority => 15;

    public bool CanHandle(IntentResult intent)
    {
        // Besides Voice intents, this also claims the builtin "tts" command in any letter case.
        return intent.Category == IntentCategory.Voice
            || (intent.Category == IntentCategory.BuiltinCommand
                && string.Equals(intent.CommandOrSkillName, "tts", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        var sessionKey = request.Session.Key;

        // 提取 TTS 文本
        var ttsText = ExtractTtsText(request);
        if (string.IsNullOrWhiteSpace(ttsText))
        {
            await SendChunkAsync(onChunk, sessionKey, "请提供要播报的文本，格式：`/tts 你好世界`", isFinal: true, ct);
            return CapabilityResult.Err("请提供要播报的文本，格式：`/tts 你好世界`");
        }

        // 文本长度限制
        if (ttsText.Length > MaxTtsLength)
        {
            // The result can be 501 characters long: the 500 kept characters plus the ellipsis.
            ttsText = ttsText[..MaxTtsLength] + "…";
            SpryLogger.Instance.Debug(Tag, $"TTS 文本截断至 {MaxTtsLength} 字: session={sessionKey}");
        }

        SpryLogger.Instance.Debug(Tag, $"TTS 请求: session={sessionKey} len={ttsText.Length}");

        var ttsService = TryGetTtsService();
        if (ttsService is null)
        {
            await SendChunkAsync(onChunk, sessionKey,
                "🔇 语音服务当前不可用（TTS 引擎未初始化）。",
                isFinal: true, ct);
            return CapabilityResult.Err("🔇 语音服务当前不可用（TTS 引擎未初始化）。",
                "VcTtsService 未初始化");
        }

        // 串行播出锁（MaxDegreeOfParallelism=1）
        if (!await _ttsLock.WaitAsync(TtsLockTimeoutMs, ct).ConfigureAwait(false))
        {
            // This is reached when the lock wait times out. Cancellation during the wait throws
            // instead, before the try, so Release is not called.
            var busy = OcCardTemplates.BusyCard("语音播报队列繁忙");
            await SendChunkAsync(onChunk, sessionKey, busy, isFinal: true, ct);
            return CapabilityResult.Err(busy);
        }

        try
        {
            // 推送识别到的文本（表示已接收）
            var recognized = OcCardTemplates.TtsAck(ttsText, success: true, ttsService.EngineName);
            // The acknowledgement is sent as the final chunk before speech starts, not after
            // playback finishes.
            await SendChunkAsync(onChunk, sessionKey, recognized, isFinal: true, ct);

            // 实际播报
            await ttsService.SpeakAsync(ttsText, "neutral", null, ct).ConfigureAwait(false);
            
            SpryLogger.Instance.Info(Tag, $"TTS 播报完成: session={sessionKey} len={ttsText.Length}");
            return CapabilityResult.Ok(recognized);
        }
        catch (OperationCanceledException)
        {
            SpryLogger.Instance.Info(Tag, $"TTS 播报已取消: session={sessionKey}");
            // Cancellation returns Abort without sending any chunk, unlike the other failure
            // paths.
            return CapabilityResult.Abort();
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"TTS 播报异常: session={sessionKey}", ex);
            var err = OcCardTemplates.TtsAck(ttsText, success: false, null);
            await SendChunkAsync(onChunk, sessionKey, err, isFinal: true, ct);
            return CapabilityResult.Err(err, ex.Message);
        }
        finally
        {
            // This runs only after the lock was acquired, so the semaphore count never exceeds
            // one.
            _ttsLock.Release();
        }
    }

    private static string ExtractTtsText(CapabilityRequest request)
    {
        // Parsed arguments take priority, and the raw text is used only when they are blank.
        if (!string.IsNullOrWhiteSpace(request.Intent.Args))
            return request.Intent.Args.Trim();

        // 从 UserText 中提取 /tts 后的内容
        var text = request.UserText?.Trim() ?? string.Empty;
        // The prefix check does not require a following space, so "/ttshello" yields "hello". A
        // null UserText gives an empty string.
        if (text.StartsWith("/tts", StringComparison.OrdinalIgnoreCase))
            text = text[4..].TrimStart();

        return text;
    }

    /// <summary>
    /// Any exception from the proxy lookup is treated as no service being available.
    /// </summary>
    private static ITtsServiceProxy? TryGetTtsService()
    {
        // 通过代理访问 VcTtsService
        try { return VcTtsServiceProxy.TryGet(); }
        catch { return null; }
    }

    private static async Task SendChunkAsync(
        StreamChunkCallback? onChunk,
        string sessionKey,
        string text,
        bool isFinal,
        CancellationToken ct)
    {
        if (onChunk is null) return;
        try { await onChunk(sessionKey, text, isFinal).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}

/// <summary>
/// VcTtsService 访问代理：静态注册 / 获取实例。
/// </summary>
public static class VcTtsServiceProxy
{
    /// <summary>
    /// The field is volatile, so a registration made on one thread is visible to request threads
    /// without a lock. The last Register call wins.
    /// </summary>
    private static volatile ITtsServiceProxy? _instance;
    public static void Register(ITtsServiceProxy proxy) => _instance = proxy ?? throw new ArgumentNullException(nameof(proxy));
    public static ITtsServiceProxy? TryGet() => _instance;
    /// <summary>
    /// After Unregister, TryGet returns null and voice requests report the service as unavailable.
    /// </summary>
    public static void Unregister() => _instance = null;
}
