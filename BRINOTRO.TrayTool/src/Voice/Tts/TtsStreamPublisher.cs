/*
 * Sends synthesized speech to another process as named IpcClient messages. PublishStreamAsync
 * forwards each PCM frame as it arrives and then sends a closing frame.
 * PublishCompleteAsStreamAsync splits a finished buffer into fixed-size frames. The other methods
 * send a whole-audio packet with phoneme timings, an end signal, or a text-only request. Each
 * public method checks that the connection is Connected and sends nothing if it is not at that
 * point. The payload classes fix the JSON field names the receiver reads.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// TTS 音频流 IPC 发布器。
///
/// 职责：
///   - 将 TtsAudioFrame 流逐帧经 IPC 发送
///   - 支持伪流式降级（完整音频 → 分块 PCM）
///   - 发送最后一帧标记
///
/// IPC 消息：
///   tts_audio_frame   { sessionId, seq, sampleRate, channels, pcmBase64, isLast }
///   tts_audio_end     { sessionId }          — 流结束信号
///   vc_tts_audio      { audioBase64, audioFormat, phonemes }  — 完整音频包
///   vc_tts_request    { text, style }        — 文本降级模式（无音频）
/// </summary>
public sealed class TtsStreamPublisher
{
    private const string Tag = "[TtsPublisher]";
    /// <summary>
    /// Chunk size for PublishCompleteAsStreamAsync. The last chunk holds whatever remains.
    /// </summary>
    private const int ChunkBytes = 4096;
    /// <summary>
    /// PublishCompleteAsStreamAsync does not split buffers shorter than this.
    /// </summary>
    private const int DirectPackThreshold = 8192;

    private readonly IpcClient _ipc;

    public TtsStreamPublisher(IpcClient ipc)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
    }

    // ═══════════════════ 真流式发布 ═══════════════════

    /// <summary>
    /// 逐帧发布音频流。每帧独立 IPC 消息。
    /// </summary>
    public async Task PublishStreamAsync(
        TtsSession session,
        IAsyncEnumerable<TtsAudioFrame> frames,
        List<byte[]> allFrames,
        CancellationToken ct = default)
    {
        // Each audio frame overwrites these values, so the closing frame repeats the format of the
        // last frame that carried audio.
        int sampleRate = 24000;
        int channels = 1;
        // Counts only frames that carry audio, and becomes the closing frame's Seq. For example,
        // after three audio frames the closing frame has Seq 3.
        int frameCount = 0;

        await foreach (var frame in frames.WithCancellation(ct))
        {
            // A source frame flagged IsLast ends the loop without being forwarded, even if it
            // carries PCM. The closing frame below is sent instead.
            if (frame.IsLast) break;
            if (frame.PcmData.Length == 0) continue;

            sampleRate = frame.SampleRate;
            channels = frame.Channels;
            // Frames are collected into the caller's list even when the link is down, so allFrames
            // always holds every non-empty frame read.
            allFrames.Add(frame.PcmData);
            frameCount++;

            // 发送此帧
            if (_ipc.State == IpcConnectionState.Connected)
            {
                _ipc.Send("tts_audio_frame", new TtsAudioFramePayload
                {
                    SessionId = session.SessionId,
                    Seq = frame.Seq,
                    SampleRate = frame.SampleRate,
                    Channels = frame.Channels,
                    PcmBase64 = Convert.ToBase64String(frame.PcmData),
                    IsLast = false
                });

                // 首帧日志
                if (frame.Seq == 0)
                {
                    // FirstFrameAt and the latency log rely on the source numbering its first
                    // frame 0. They are set only when that frame is actually sent.
                    session.FirstFrameAt = DateTimeOffset.UtcNow;
                    Logger.Info($"{Tag} 首帧已发送  sessionId={session.SessionId[..Math.Min(8, session.SessionId.Length)]}  latency={session.ElapsedMs}ms");
                }
            }
        }

        // 发送最后一帧标记
        if (frameCount > 0 && _ipc.State == IpcConnectionState.Connected)
        {
            // Sent only if at least one audio frame was seen and the link is still up. It carries
            // empty PCM and IsLast true.
            _ipc.Send("tts_audio_frame", new TtsAudioFramePayload
            {
                SessionId = session.SessionId,
                Seq = frameCount,
                SampleRate = sampleRate,
                Channels = channels,
                PcmBase64 = string.Empty,
                IsLast = true
            });
        }

        Logger.Debug($"{Tag} 流式发布完成  sessionId={session.SessionId[..Math.Min(8, session.SessionId.Length)]}  frames={frameCount}");
    }

    // ═══════════════════ 伪流式降级 ═══════════════════

    /// <summary>伪流式发布：完整音频按 4KB 分块发送（降级用）。</summary>
    public async Task PublishCompleteAsStreamAsync(
        TtsSession session,
        byte[] audioBytes,
        string audioFormat,
        CancellationToken ct = default)
    {
        if (audioBytes.Length == 0) return;
        if (_ipc.State != IpcConnectionState.Connected) return;

        // 短音频（<8KB）不分块
        if (audioBytes.Length < DirectPackThreshold)
        {
            // Audio under 8192 bytes returns here without any message. For example, a 5000-byte
            // buffer sends nothing from this method.
            Logger.Debug($"{Tag} 短音频直接单包  {audioBytes.Length}B");
            return;
        }

        int seq = 0;
        int offset = 0;
        int total = audioBytes.Length;

        // Cancellation is checked only between chunks. A cancelled loop stops without sending a
        // frame marked IsLast.
        while (offset < total && !ct.IsCancellationRequested)
        {
            // For example, with 10000 bytes, offsets 0, 4096 and 8192 give chunks of 4096, 4096
            // and 1808 bytes, and only the third has IsLast true.
            int chunkLen = Math.Min(ChunkBytes, total - offset);
            var chunk = new byte[chunkLen];
            Array.Copy(audioBytes, offset, chunk, 0, chunkLen);
            offset += chunkLen;
            bool isLast = offset >= total;

            // These chunks carry a fixed 24000 Hz mono format regardless of audioFormat. No
            // separate closing frame follows; the last chunk is flagged IsLast instead.
            _ipc.Send("tts_audio_frame", new TtsAudioFramePayload
            {
                SessionId = session.SessionId,
                Seq = seq++,
                SampleRate = 24000,
                Channels = 1,
                PcmBase64 = Convert.ToBase64String(chunk),
                IsLast = isLast
            });

            // seq has already been incremented, so 1 here means the first chunk was just sent.
            if (seq == 1)
            {
                session.FirstFrameAt = DateTimeOffset.UtcNow;
                Logger.Info($"{Tag} 伪流式首帧  sessionId={session.SessionId[..Math.Min(8, session.SessionId.Length)]}  latency={session.ElapsedMs}ms");
            }

            // Yields after each chunk so the loop does not hold the thread for the whole buffer.
            await Task.Yield();
        }

        Logger.Debug($"{Tag} 伪流式发布完成  sessionId={session.SessionId[..Math.Min(8, session.SessionId.Length)]}  chunks={seq}  total={total}B");
    }

    // ═══════════════════ 降级包 ═══════════════════

    /// <summary>
    /// 发送 vc_tts_audio（最终完整音频包，含嘴型音素事件）。
    /// </summary>
    public void SendFinalPacket(TtsSession session, TtsSynthesisResult result, string emotionStyle)
    {
        if (_ipc.State != IpcConnectionState.Connected) return;
        if (result.Audio.Length == 0) return;

        // Phoneme timings are copied into the IPC payload type unchanged.
        var phonemeEvents = result.Phonemes.Select(p => new VcPhonemeEventPayload
        {
            Phoneme = p.Phoneme,
            StartMs = p.StartMs,
            EndMs = p.EndMs
        }).ToArray();

        _ipc.Send("vc_tts_audio", new VcTtsAudioPayload
        {
            SessionId = session.SessionId,
            Text = session.Text,
            Style = emotionStyle,
            RefMsgId = session.RefMsgId,
            AudioBase64 = Convert.ToBase64String(result.Audio),
            AudioFormat = result.AudioFormat,
            DurationMs = result.DurationMs,
            EngineUsed = result.EngineUsed,
            Phonemes = phonemeEvents
        });

        // Size is logged in whole kilobytes by integer division. For example, 5000 bytes shows as
        // 4KB.
        Logger.Debug($"{Tag} vc_tts_audio 已发送  sessionId={session.SessionId[..Math.Min(8, session.SessionId.Length)]}  {result.Audio.Length / 1024}KB  phonemes={result.Phonemes.Length}");
    }

    /// <summary>
    /// 发送 tts_audio_end 信号（流结束通知）。
    /// </summary>
    public void SendAudioEnd(TtsSession session)
    {
        if (_ipc.State != IpcConnectionState.Connected) return;
        _ipc.Send("tts_audio_end", new TtsAudioEndPayload
        {
            SessionId = session.SessionId
        });
    }

    /// <summary>
    /// 发送 vc_tts_request（仅文本降级，无音频）。
    /// 用于 TTS 引擎完全不可用时的最后手段。
    /// </summary>
    public void SendTtsRequest(TtsSession session, string emotionStyle)
    {
        if (_ipc.State != IpcConnectionState.Connected) return;
        // This message carries only text, style and RefMsgId, with no session id and no audio.
        _ipc.Send("vc_tts_request", new VcTtsRequestPayload
        {
            Text = session.Text,
            Style = emotionStyle,
            RefMsgId = session.RefMsgId
        });

        Logger.Debug($"{Tag} vc_tts_request 已发送（降级模式，无音频）  sessionId={session.SessionId[..Math.Min(8, session.SessionId.Length)]}");
    }
}

// ═══════════════════ IPC 消息类型 ═══════════════════

/// <summary>tts_audio_frame 消息载荷。</summary>
public sealed class TtsAudioFramePayload
{
    /// <summary>
    /// JsonPropertyName fixes the camelCase names the receiver parses, independent of the
    /// serializer's naming policy.
    /// </summary>
    [JsonPropertyName("sessionId")]  public string SessionId { get; set; } = string.Empty;
    [JsonPropertyName("seq")]         public int Seq { get; set; }
    /// <summary>
    /// The 24000 Hz mono defaults apply only when a sender leaves these properties unset.
    /// </summary>
    [JsonPropertyName("sampleRate")]  public int SampleRate { get; set; } = 24000;
    [JsonPropertyName("channels")]    public int Channels { get; set; } = 1;
    [JsonPropertyName("pcmBase64")]   public string PcmBase64 { get; set; } = string.Empty;
    [JsonPropertyName("isLast")]      public bool IsLast { get; set; }
}

/// <summary>tts_audio_end 消息载荷。</summary>
public sealed class TtsAudioEndPayload
{
    [JsonPropertyName("sessionId")]  public string SessionId { get; set; } = string.Empty;
}
